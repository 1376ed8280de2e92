/*
 * Saves a statistic object posted as JSON for a delegate and stage and returns the version that
 * SaveStatistic gives back.
 */
using System.Web;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using static SelraNia.Server.Data.Dashboard.DashboardModal;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Helpers;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    public class SaveStatisticHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            PrincipalItem principal = PrincipalInfo.GetPrincipal();
            // An absent Statistic parameter defaults to an empty JSON object, and DelegateID and
            // StageID default to -1. All three are passed to SaveStatistic as they are.
            string statisticStr = context.GetValue("Statistic", "{}");
            Statistic statistic = JSONHelper.ToObject<Statistic>(statisticStr);
            long delegateID = context.GetValue("DelegateID", -1L);
            long stageID = context.GetValue("StageID", -1L);
            statistic = Modal.SaveStatistic(statistic, delegateID, stageID);

            var result = JSONHelper.ToJSON(statistic);
            context.Write(result);
        }
    }
}
