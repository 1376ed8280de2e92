/*
 * Lists the monitored principals as JSON ID/name pairs, for administrators. The administrator
 * check runs before any data is read, and the false argument is passed to GetMonitoredPrincipals
 * unchanged.
 */
using System.Collections.Generic;
using System.Web;
using SelraNia.Server.AdminConsole.Security;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Helpers;
using nupoco = global::NPoco;
using DashboardModal = SelraNia.Server.Data.Dashboard.DashboardModal;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    public class GetMonitoredPrincipalsHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {

            SecurityHelper.RestrictAccessToAdministratorOnly();

            List<IDNameItem> items = DashboardModal.Modal.GetMonitoredPrincipals(false);


            var str = items.ToJSON();
            context.Write(str);
        }
    }
}
