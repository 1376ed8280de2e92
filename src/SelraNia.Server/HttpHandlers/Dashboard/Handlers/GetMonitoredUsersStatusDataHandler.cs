/*
 * Serves the status of monitored users as JSON. It reads no request parameters: the list of
 * MonitoredUserStatus items comes straight from DashboardModal.Modal.GetMonitoredUsersStatusData.
 */
using System;
using System.Collections.Generic;
using System.Web;
using DateTime = System.DateTime;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Reports;
using SelraNia.Shared.Web.Common.Helpers;
using nupoco = global::NPoco;
using DashboardModal = SelraNia.Server.Data.Dashboard.DashboardModal;
namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    public class GetMonitoredUsersStatusDataHandler : HandlerBase
    {
        /// <summary>
        /// Method for getting monitored users status
        /// </summary>
        /// <param name="context"></param>
        public override void HandleRequest(HttpContext context)
        {

            List<MonitoredUserStatus> items = DashboardModal.Modal.GetMonitoredUsersStatusData();


            // This uses plain ToJSON, not the read-only variants that the dashboard tile handlers
            // use.
            var str = items.ToJSON();
            context.Write(str);
        }
    }
}
