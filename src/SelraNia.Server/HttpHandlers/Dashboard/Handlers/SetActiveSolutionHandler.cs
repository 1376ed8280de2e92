using SelraNia.Server.AdminConsole.Security;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Server.Utilities;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Helpers;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    /// <summary>
    /// Sets one solution active or inactive, and only for a caller who passes the administrator
    /// check. The check runs before the parameters are read. A successful change is answered with
    /// {ActionResult: true}, while any exception from the check or from SetActiveSolution
    /// propagates instead of being answered.
    /// </summary>
    public class SetActiveSolutionHandler : HandlerBase
    {
        public override void HandleRequest(System.Web.HttpContext context)
        {
            SecurityHelper.RestrictAccessToAdministratorOnly();
            // A missing SolutionID passes -1 through, and a missing IsActive means deactivate.
            long solutionId = context.GetValue("SolutionID", -1L);
            bool isActive = context.GetValue("IsActive", false);
            DashboardModal.Modal.SetActiveSolution(solutionId, isActive);
            var result = new
            {
                ActionResult = true
            };
            context.Write(JSONHelper.ToJSONReadOnly(result, true));
        }
    }
}
