/*
 * Deletes a dashboard view by ID and echoes that ID back, wrapped in a NumberJson.
 */
using System.Web;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Helpers;


namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    public class DeleteViewHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            int viewId = context.GetValue("ViewID", -1);

            DashboardModal.Modal.DeleteView(viewId);

            // The reply holds the requested ID and carries no result from DeleteView.
            var result = new NumberJson<int>(viewId);
            string json = JSONHelper.ToJSON(result);

            context.Write(json);
       }
    }
}
