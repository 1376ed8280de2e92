/*
 * Returns the monitor status of the logged-in principal as plain text, not JSON. The principal
 * comes from PrincipalInfo rather than from a request parameter, so this handler only ever reports
 * the caller's own status.
 */
using System.Linq;
using System.Web;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Helpers;
using SelraNia.Server.Data.Dashboard;
using DashboardModal = SelraNia.Server.Data.Dashboard.DashboardModal;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    public class GetMonitorStatusHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            // determine user from logged in user
            PrincipalItem principal = PrincipalInfo.GetPrincipal(false, false);
            int status = DashboardModal.Modal.GetMonitorStatus(principal.PrincipalID);

            context.Write(status.ToString());
        }
    }
}
