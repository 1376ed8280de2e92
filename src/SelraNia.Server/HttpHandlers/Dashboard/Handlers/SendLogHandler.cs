/*
 * Triggers the dashboard modal's SendLog and answers with a JSON DataItem holding Done. The reply
 * is the same whatever SendLog did, unless it throws.
 */
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Helpers;
using System.Web;
using DashboardModal = SelraNia.Server.Data.Dashboard.DashboardModal;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    public class SendLogHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            DashboardModal.Modal.SendLog();
            DataItem<string> result = new DataItem<string>("Done");
            string json = JSONHelper.ToJSON(result);
            context.Write(json);
        }
    }
}
