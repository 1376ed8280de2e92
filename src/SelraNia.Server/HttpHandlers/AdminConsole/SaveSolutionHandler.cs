/*
 * Reads a solution as JSON from the Solution request value and saves it through
 * DashboardModal.Modal.SaveSolution. The object that call returns replaces the parsed one and is
 * written back as JSON.
 */
using System.Security.Permissions;
using System.Web;
using SelraNia.Server.AdminConsole.Security;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Server.HttpHandlers.Dashboard;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Helpers;

namespace SelraNia.Server.HttpHandlers.AdminConsole
{
    public class SaveSolutionHandler : HandlerBase
    {
        [RestrictAccessToAdministratorOnly(SecurityAction.PermitOnly)]
        public override void HandleRequest(HttpContext context)
        {
            string solutionJSON = context.GetValue("Solution", "");
            SolutionItem solution = JSONHelper.ToObject<SolutionItem>(solutionJSON);
            solution = DashboardModal.Modal.SaveSolution(solution);

            context.Write(JSONHelper.ToJSONReadOnly(solution, true));
        }
    }
}
