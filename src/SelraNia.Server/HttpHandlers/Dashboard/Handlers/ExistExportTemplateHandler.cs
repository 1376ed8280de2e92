using System.Web;
using SelraNia.Shared.Web.Common.Helpers;
using static SelraNia.Server.Data.Dashboard.WebModal;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
	// Whether the view has a print template in the user's language (what PrintPreviewExport prints with).
	public class ExistExportTemplateHandler : HandlerBase
	{
		public override void HandleRequest(HttpContext context)
		{
			long delegateID = context.GetValue("DelegateID", -1L);
			long viewID = context.GetValue("ViewID", -1L);

			bool exists = viewID > 0 && ReportsModal.GetPrintPreviewExportTemplate(viewID, delegateID) != null;

			context.Write(exists.ToJSON());
		}
	}
}
