using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Templates;

namespace SelraNia.Server.Data.Dashboard
{
	public partial class ServerWebModal
	{
		/// <summary>
		/// Saves an external form's item (its template has a FormID). SaveItem has already made the form's principal the
		/// delegate; the item is saved with that principal's templates through the item save that the other items use.
		/// </summary>
		private Item form_SaveItemAsHTML(long delegateID, Item item, out string errorMsg)
		{
			errorMsg = "";
			bool createPdf;
			TemplatesFields templatesFields = TemplateModal.Modal.GetTemplates(delegateID, false, false);
			return SaveItem(delegateID, delegateID, item, templatesFields, out createPdf);
		}
	}
}
