/*
 * Releases the locks held by the current user through the dispatcher data layer and answers with
 * the JSON string "OK"; no request values are read.
 */
using SelraNia.Common.Logging;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Shared.Resources;
using SelraNia.Shared.Web.Common.Helpers;
using System.Web;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    public class RemoveUserLocksHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            SelraNia.Server.Data.Dashboard.WebModal.DispatcherModal.ReleaseCurrentUserLocks();
            string json = JSONHelper.ToJSON("OK");
            context.Write(json);
        }
    }
}
