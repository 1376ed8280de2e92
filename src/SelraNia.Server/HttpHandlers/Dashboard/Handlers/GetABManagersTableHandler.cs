/*
 * Returns one employee table for a delegate, as seen by a viewer within a view. The optional query
 * string is passed through to GetEmployeeTable and the ABTable is written as JSON.
 */
using System.Web;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Shared.Web.Common.Entities.Tables;
using SelraNia.Shared.Web.Common.Helpers;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    public class GetABManagersTableHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            long delegateId = context.GetValue("DelegateID", -1L);
            long viewerId = context.GetValue("ViewerID", -1L);
            long viewId = context.GetValue("ViewID", -1L);
            // The cast selects the string overload of GetValue, with null as the fallback.
            string query = context.GetValue("Query", (string)null);

           
            ABTable result = DashboardModal.Modal.GetEmployeeTable(viewerId, delegateId, viewId, query);
            string json = JSONHelper.ToJSON(result);

            context.Write(json);
        }
    }
}
