/*
 * Builds the data for several dashboard tiles in one request. Delegate, solution and team IDs
 * (each -1 when absent) and a JSON array of screens are read from the request and passed to
 * GetMultiDashboardData. The resulting TileData list is written as read-only JSON.
 */
using System.Collections.Generic;
using System.Web;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Helpers;
using DashboardModal = SelraNia.Server.Data.Dashboard.DashboardModal;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    public class GetMultiDashboardDataHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            
            var delegateID = context.GetValue<long>("DelegateID", -1);
            var solutionID = context.GetValue<long>("SolutionID", -1);
            var teamID = context.GetValue<long>("TeamID", -1);
            var screensJson = context.GetValue("Screens", "[]");
            // An absent Screens parameter falls back to "[]", which deserializes to an empty
            // screen list.
            var screens = screensJson.ToObject<List<ScreenItem>>();

            List<TileData> tilesData = DashboardModal.Modal.GetMultiDashboardData(delegateID, screens, solutionID, teamID);

            // write result
            var str = tilesData.ToJSONReadOnly(true);
            
            context.Response.Headers.Add("Content-type", "text/json");
            context.Response.Headers.Add("Content-type", "application/json");
            context.Write(str);
        }
    }
}
