/*
 * Returns the delegate's statistics as JSON, and each call to the dashboard data layer passes true
 * as the second argument.
 */
using SelraNia.Common.Logging;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Shared.Resources;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Helpers;
using System.Collections.Generic;
using System.Web;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    public class GetStatisticsHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            // The -1 default is passed on as is; this handler does not replace it with the current
            // principal.
            long delegateID = context.GetValue("DelegateID", (int)-1);
            
            List<Statistic> statistics = DashboardModal.Modal.GetStatistics(delegateID, true);
            string json = JSONHelper.ToJSON(statistics);
            
            context.Write(json);    
        }
    }
}
