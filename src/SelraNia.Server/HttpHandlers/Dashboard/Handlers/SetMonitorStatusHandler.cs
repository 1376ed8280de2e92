/*
 * Sets the monitor status of the logged-in principal, taken from PrincipalInfo rather than from
 * the request. It writes back, as plain text, the value that SetMonitorStatus returns. Status
 * defaults to 2 when the parameter is absent.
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
    public class SetMonitorStatusHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            // determine user from logged in user
            PrincipalItem principal = PrincipalInfo.GetPrincipal(false, false);
            int status = context.GetValue("Status", 2);
            status = DashboardModal.Modal.SetMonitorStatus(principal.PrincipalID, status);

            context.Write(status.ToString());
        }
    }
}
