/*
 * Saves a list of statistic rights, posted as JSON in StatisticRights, for a principal through
 * DashboardModal and returns its result as JSON.
 */
using SelraNia.Shared.Web.Common.Entities.Views;
using SelraNia.Shared.Web.Common.Helpers;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using static SelraNia.Server.Data.Dashboard.DashboardModal;
using System.Collections.Generic;
using System.Web;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    public class SaveStatisticRightsHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            long delegateId = context.GetValue("DelegateID", -1);
            var statisticRights = JSONHelper.ToObject<List<StatisticRight>>(context.GetValue("StatisticRights", ""));
            // A missing or -1 DelegateID falls back to the current principal, so users save their
            // own rights by default.
            if (delegateId == -1) { delegateId = PrincipalInfo.GetPrincipal(false).PrincipalID; }
            var result = Modal.SaveStatisticRights(delegateId, statisticRights);

            string finalResponse = JSONHelper.ToJSON(result);
            context.Write(finalResponse);          
        }
    }
}
