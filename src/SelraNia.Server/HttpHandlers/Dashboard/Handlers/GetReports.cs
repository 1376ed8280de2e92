/*
 * Returns the report list for a principal and solution as JSON, passing both flags straight
 * through to the dashboard data layer.
 */
using SelraNia.Server.Data.Dashboard;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Shared.Resources;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Helpers;
using System.Collections.Generic;
using System.Web;
using ReportItem = SelraNia.Shared.Web.Common.Entities.Reports.ReportItem;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    public class GetReportsHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            int principalID = context.GetValue("PrincipalID", (int)-1);
            int solutionID = context.GetValue("SolutionID", (int)-1);
            // Both flags default to true, so a bare request asks for favorites only and a refresh;
            // the data call takes refresh before onlyFavorites, the reverse of the order they are
            // read in.
            bool onlyFavorites = context.GetValue("OnlyFavorites", true);
            bool refresh = context.GetValue("Refresh", true);

            List<ReportItem> reports = DashboardModal.Modal.GetReports(principalID, solutionID, refresh, onlyFavorites);
            string json = JSONHelper.ToJSON(reports);

            context.Write(json);
        }
    }
}
