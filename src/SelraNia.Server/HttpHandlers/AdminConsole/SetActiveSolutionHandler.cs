/*
 * Sets a solution's active flag from the SolutionID and IsActive request values, which default to
 * -1 and false when missing. It then writes a ResultWrapper holding true whenever
 * SetActiveSolution returns without throwing.
 */
using System.Security.Permissions;
using System.Web;
using SelraNia.Server.AdminConsole.Security;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Server.HttpHandlers.Dashboard;
using SelraNia.Shared.Web.Common.Helpers;

namespace SelraNia.Server.HttpHandlers.AdminConsole
{
    public class SetActiveSolutionHandler : HandlerBase
    {
        [RestrictAccessToAdministratorOnly(SecurityAction.PermitOnly)]
        public override void HandleRequest(HttpContext context)
        {
            long solutionID = context.GetValue("SolutionID", -1L);
            bool isActive = context.GetValue("IsActive", false);
            DashboardModal.Modal.SetActiveSolution(solutionID, isActive);

            var response = new ResultWrapper<bool>(true);

            context.Write(JSONHelper.ToJSONReadOnly(response, true));
        }
    }
}
