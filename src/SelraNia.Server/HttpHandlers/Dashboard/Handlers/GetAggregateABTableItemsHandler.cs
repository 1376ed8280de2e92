/*
 * Returns the grid rows of the managers' tables for a solution and delegate, filtered by a
 * QueryItem the client sends as JSON. Only the GridData part of the resulting ABTable is
 * serialized, not the whole table.
 */
using System.Web;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Entities.Tables;
using SelraNia.Shared.Web.Common.Entities.Views;
using SelraNia.Shared.Web.Common.Helpers;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    public class GetAggregateABTableItemsHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            TableTypeEnum type = (TableTypeEnum)context.GetValue("Type", 1);
            int solutionID = context.GetValue("SolutionID", -1);
            int delegateId = context.GetValue("DelegateID", -1);
            int viewId = context.GetValue("ViewID", -1);
            string query = context.GetValue("Query", "");
            // Query must be a JSON object carrying a DateRange, because RecalcDates runs on it
            // before the lookup.
            QueryItem queryItem = JSONHelper.ToObject<QueryItem>(query);
            queryItem.DateRange.RecalcDates();

            var principal = PrincipalInfo.GetPrincipal();
            
            // The caller's own principal ID is passed alongside the delegate. The values true,
            // null and -1 are fixed arguments for this handler.
            ABTable abTable = DashboardModal.Modal.GetGridItemsByManagersTables(principal.PrincipalID, delegateId, solutionID, queryItem,
                true, null, -1, viewId);


            string json = JSONHelper.ToJSON(abTable.GridData);

            context.Write(json);
        }
    }
}
