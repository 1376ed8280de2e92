using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Templates;

namespace SelraNia.Server.Data.Dashboard
{
	public partial class TemplateModal
	{
		/// <summary>The templates and fields the delegate sees, from the cache (PrintPreview).</summary>
		public TemplatesFields GetTemplates(long delegateID)
		{
			return GetTemplates(delegateID, false);
		}

		/// <summary>The templates and fields the principal himself sees, from the cache (ServerWebModal, the system principal).</summary>
		public TemplatesFields GetTemplates(PrincipalItem principal)
		{
			return GetTemplates(principal, principal.PrincipalID, false);
		}
	}
}
