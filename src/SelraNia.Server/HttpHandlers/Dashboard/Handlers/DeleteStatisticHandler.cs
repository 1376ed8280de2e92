/*
 * Deletes a statistic for a delegate and replies with the long that DeleteStatistic returns,
 * serialized as bare JSON.
 */
using System.Web;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Shared.Web.Common.Helpers;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    public class DeleteStatisticHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            long statisticId = context.GetValue("StatisticID", -1L);
            long delegateID = context.GetValue("DelegateID", -1L);

            // statisticId is overwritten with the return value, so the reply carries what the data
            // layer returned rather than the ID that was requested.
            statisticId = DashboardModal.Modal.DeleteStatistic(statisticId, delegateID);
            string json = JSONHelper.ToJSON(statisticId);

            context.Write(json);
        }
    }
}
