using SelraNia.Server.AdminConsole.Security;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Server.Utilities;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Helpers;
using System.Web;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    /// <summary>
    /// Saves a solution posted as JSON and returns it as it is saved. Only a new solution, one
    /// whose SolutionID is zero or negative, has to pass the all-administrators check first. A
    /// solution with a positive ID goes straight to SaveSolution.
    /// </summary>
    public class SaveSolutionHandler : HandlerBase
    {

        public override void HandleRequest(HttpContext context)
        {
            string solutionStr = context.GetValue("Solution", "");
            SolutionItem item = JSONHelper.ToObject<SolutionItem>(solutionStr);
            if (item.SolutionID <= 0)
                SecurityHelper.RestrictAccessToAllAdministrators();
            // The returned item replaces the posted one, so the response carries what SaveSolution
            // returned.
            item = DashboardModal.Modal.SaveSolution(item);
            context.Write(JSONHelper.ToJSON(item));
        }
    }
}
