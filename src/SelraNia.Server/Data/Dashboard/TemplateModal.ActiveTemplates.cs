using System.Collections.Generic;
using System.Linq;
using SelraNia.Shared.Web.Common.Entities;

namespace SelraNia.Server.Data.Dashboard
{
	public partial class TemplateModal
	{
		/// <summary>The templates that are not disabled (admin console's GetAllActiveTemplates).</summary>
		public List<TemplateItem> GetAllActiveTemplates()
		{
			return GetTemplates().Where(t => t.IsActive).ToList();
		}
	}
}
