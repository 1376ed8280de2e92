/*
 * Releases a document's lock through DispatcherModal.AdminReleaseLock when the current principal
 * may use the admin console, then reports whether the lock is still held.
 */
using SelraNia.Server.Common.Resources;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using static SelraNia.Server.Data.Dashboard.WebModal;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Helpers;
using SelraNia.Shared.Web.Resources;
using System.Web;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    public class AdminRemoveLockHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            int docId = context.GetValue("DocID", -1);
            var principalItem = PrincipalInfo.GetPrincipal();

            // IsLocked starts true and drops to false only once the release call runs, so a
            // principal without admin-console rights gets true and nothing is released.
            var result = true;

            if (principalItem.IsAdminConsoleAllowed)
            {
                result = false;
                DispatcherModal.AdminReleaseLock(docId);
            }

            var boolResult = new { IsLocked = result };

            string finalResponse = JSONHelper.ToJSON(boolResult);
            context.Write(finalResponse);
        }
    }
}
