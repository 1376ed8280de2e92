/*
 * Passes the request's GUID to DisableDocPublish and returns its result as JSON; an absent GUID is
 * sent as an empty string.
 */
using System.Web;
using SelraNia.Shared.Web.Common.Helpers;
using static SelraNia.Server.Data.Dashboard.WebModal;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
	public class DisableDocPublishHandler : HandlerBase
	{
		public override void HandleRequest(HttpContext context)
		{
			string guid = context.GetValue("GUID", "");

			string disabledGuid = Modal.DisableDocPublish(guid);

			context.Write(disabledGuid.ToJSON());
		}
	}
}
