/*
 * Returns as JSON what GetAllPendingDocPublishes gives. This handler reads no request values, not
 * even a delegate.
 */
using System.Web;
using SelraNia.Shared.Web.Common.Helpers;
using static SelraNia.Server.Data.Dashboard.WebModal;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
	public class GetAllPendingDocPublishesHandler : HandlerBase
	{
		public override void HandleRequest(HttpContext context)
		{
			var publishItems = Modal.GetAllPendingDocPublishes();

			context.Write(publishItems.ToJSON());
		}
	}
}
