/*
 * Builds one employee table for each delegate in a comma-separated list, all with the same viewer,
 * view and query. They are returned as a JSON array in the list's order.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Shared.Web.Common.Entities.Tables;
using SelraNia.Shared.Web.Common.Helpers;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    public class GetAllABManagersTablesHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            string delegateIds = context.GetValue("DelegateIDs", "");
            long viewerId = context.GetValue("ViewerID", -1L);
            long viewId = context.GetValue("ViewID", -1L);
            string query = context.GetValue("Query", (string)null);

            // Empty entries are dropped, so "3,,8" yields tables for 3 and 8, and an empty value
            // yields an empty list. Each remaining entry must parse as a long, or long.Parse
            // throws.
            List<string> del = delegateIds.ToString().Split(new[] { "," }, System.StringSplitOptions.RemoveEmptyEntries).ToList<string>();
            List<ABTable> abTables = new List<ABTable>();
            foreach (var d in del)
            {
                abTables.Add(DashboardModal.Modal.GetEmployeeTable(viewerId, long.Parse(d), viewId, query));
            }

            string json = JSONHelper.ToJSON(abTables);

            context.Write(json);
        }
    }
}
