/*
 * Writes the solutions returned by DashboardModal.Modal.GetAllSolutions to the response as JSON,
 * serialized with JSONHelper.ToJSON rather than the ToJSONReadOnly call the other admin handlers
 * use.
 */
using System.Collections.Generic;
using System.Security.Permissions;
using System.Web;
using SelraNia.Server.AdminConsole.Security;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Server.HttpHandlers.Dashboard;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Helpers;

namespace SelraNia.Server.HttpHandlers.AdminConsole
{
    public class GetSolutionsHandler : HandlerBase
    {
        [RestrictAccessToAdministratorOnly(SecurityAction.PermitOnly)]
        public override void HandleRequest(HttpContext context)
        {
            List<SolutionItem> solutions = DashboardModal.Modal.GetAllSolutions(0L, true, false);

            context.Write(JSONHelper.ToJSON(solutions));
        }
    }
}
