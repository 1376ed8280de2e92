/*
 * Returns every active view and statistic as JSON. The request supplies no parameters, so the
 * result does not depend on the caller's input. Serialization goes through ToJSONReadOnly with its
 * flag set to false.
 */
using SelraNia.Server.Data.Dashboard;
using SelraNia.Server.Utilities;
using SelraNia.Shared.Web.Common.Helpers;
using System.Collections.Generic;
using System.Web;
using SelraNia.Shared.Web.Common.Entities;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    public class GetAllActiveViewsAndStatisticsHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            List<ViewOrStatisticItem> views = DashboardModal.Modal.GetAllActiveViewsAndStatistics();
            string strJSON = JSONHelper.ToJSONReadOnly(views, false);
            context.Write(strJSON);
        }
    }
}
