/*
 * Returns ReportsModal's export templates as JSON, serialized through ToJSONEnumInt rather than
 * plain ToJSON.
 */
using System.Web;
using SelraNia.Shared.Web.Common.Helpers;
using static SelraNia.Server.Data.Dashboard.WebModal;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
	public class GetExportTemplatesHandler : HandlerBase
	{
		public override void HandleRequest(HttpContext context)
		{
			var templates = ReportsModal.GetExportTemplates();

			context.Write(JSONHelper.ToJSONEnumInt(templates, true));
		}
	}
}
