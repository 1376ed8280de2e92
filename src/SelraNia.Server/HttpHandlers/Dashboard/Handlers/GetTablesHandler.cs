/*
 * Returns the tables of a dashboard as JSON. It resolves the caller and the delegate, loads the
 * stored view, recalculates the date range of the view's query, and passes that query with the
 * solution, dashboard type and group to DashboardModal.Modal.GetTables.
 */
using System.Collections.Generic;
using System.Web;
using SelraNia.Server.AdminConsole.Security;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Entities.Tables;
using SelraNia.Shared.Web.Common.Entities.Views;
using SelraNia.Shared.Web.Common.Helpers;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    public class GetTablesHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            var principal = PrincipalInfo.GetPrincipal(false, false);
            var delegateID = context.GetValue("DelegateID", -1L);
            var solutionID = context.GetValue("SolutionID", -1);
            var viewID = context.GetValue("viewID", -1);
            var groupID = context.GetValue("groupID", -1);
            var dashboardType = context.GetValue<ModuleTypeEnum>("DashboardType", ModuleTypeEnum.ClaimDashboard);
            // A missing DelegateID falls back to the PrincipalID from PrincipalInfo.GetPrincipal,
            // so the view and the tables are loaded for that principal.
            if (delegateID == -1) delegateID = principal.PrincipalID;
            var view = DashboardModal.Modal.GetView(delegateID, viewID, false);
            view.Query.DateRange.RecalcDates();

            // The tables come from the stored view's query, not from a query in the request.
            List<ABTable> tables = DashboardModal.Modal.GetTables(principal.PrincipalID, delegateID, solutionID, view.Query, false, dashboardType, groupID, -1L);
            var json = JSONHelper.ToJSON(tables);
            context.Write(json);
        }
    }
}
