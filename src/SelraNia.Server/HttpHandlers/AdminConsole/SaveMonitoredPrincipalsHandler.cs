/*
 * Saves the monitored principals posted by an administrator. The Users JSON array is filtered,
 * passed to the dashboard modal's SaveMonitoredPrincipals, and the list it returns is written back
 * as JSON.
 */
using SelraNia.Server.AdminConsole.Security;
using SelraNia.Server.HttpHandlers.Dashboard;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Helpers;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using DashboardModal = SelraNia.Server.Data.Dashboard.DashboardModal;

namespace SelraNia.Server.HttpHandlers.AdminConsole
{
    public class SaveMonitoredPrincipalsHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            SecurityHelper.RestrictAccessToAllAdministrators();
            List<IDNameItem> usersToSave = JSONHelper.ToObject<List<IDNameItem>>(context.GetValue("Users", "[]"));
            usersToSave = DashboardModal.Modal.SaveMonitoredPrincipals(
                usersToSave.Where(u => u.ID > 0).ToList());
            string resultJson = JSONHelper.ToJSON(usersToSave);
            context.Write(resultJson);
        }
    }
}
