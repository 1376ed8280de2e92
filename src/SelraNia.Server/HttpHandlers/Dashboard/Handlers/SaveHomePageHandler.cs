/*
 * Saves a dashboard layout as a delegate's home page and writes the result back as JSON. When
 * DelegateID is missing (-1), the logged-in principal's ID is used, so a client can save its own
 * home page without sending an ID.
 */
using System;
using System.Web;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Helpers;
using SelraNia.Server.Data.Dashboard;
using DashboardModal = SelraNia.Server.Data.Dashboard.DashboardModal;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    public class SaveHomePageHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            long delegateID = context.GetValue("DelegateID", -1L);
            string dashboardJSON = context.GetValue<String>("Dashboard", "");

            if (delegateID == -1)
            {
                delegateID = PrincipalInfo.GetPrincipal(false, false).PrincipalID;
            }
            var dashboard = dashboardJSON.ToObject<DashboardItem>();
            
            // The string returned by SaveHomePage replaces the incoming JSON and is serialized
            // again, so the response is that string encoded as JSON.
            dashboardJSON = DashboardModal.Modal.SaveHomePage(delegateID, dashboard);
            var str = dashboardJSON.ToJSON();
            context.Write(str);
        }
    }
}
