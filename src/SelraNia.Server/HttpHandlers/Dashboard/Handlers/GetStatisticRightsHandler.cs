/*
 * Returns as JSON the statistic rights DashboardModal reports for a principal, passing false as
 * the second argument of GetStatisticRights.
 */
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using static SelraNia.Server.Data.Dashboard.DashboardModal;
using SelraNia.Shared.Web.Common.Entities.Views;
using SelraNia.Shared.Web.Common.Helpers;
using System.Web;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    public class GetStatisticRightsHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            long delegateId = context.GetValue("DelegateID", -1);
            // A missing or -1 DelegateID falls back to the current principal taken from
            // PrincipalInfo.GetPrincipal(false).
            if (delegateId == -1) { delegateId = PrincipalInfo.GetPrincipal(false).PrincipalID; }
            var result = Modal.GetStatisticRights(delegateId, false);

            string finalResponse = JSONHelper.ToJSON(result);
            context.Write(finalResponse);         
        }
    }
}
