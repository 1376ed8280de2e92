/*
 * Lets administrators apply one set of email notification options to a batch of principals given
 * as comma-separated IDs, then replies with a true BoolAndMessage.
 */
using SelraNia.Common.Entities.Objects;
using static SelraNia.Server.AdminConsole.AdminModal;
using SelraNia.Server.AdminConsole.Security;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Server.HttpHandlers.Dashboard;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Helpers;
using System.Linq;
using System.Web;

namespace SelraNia.Server.HttpHandlers.AdminConsole
{
    public class SaveNotificationsOptionsHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            SecurityHelper.RestrictAccessToAllAdministrators();
            var principal = PrincipalInfo.GetPrincipal(false, false);


            var principalIDs = context.GetValue("PrincipalIDs", "");
            // Empty entries are dropped, so "4,,9" gives [4, 9]; a non-numeric entry makes
            // long.Parse throw before anything is saved.
            var lst = principalIDs.Split(new[] { ","}, System.StringSplitOptions.RemoveEmptyEntries).ToList().ConvertAll(long.Parse);
            var emailNotificationOptions = context.GetValue("EmailNotificationOptions", 0);
            var documentsEmailNotificationOptions = context.GetValue("DocumentsEmailNotificationOptions", 0);
            // EmailAddress is null when absent, and both option values default to 0.
            var emailAddress = context.GetValue<string>("EmailAddress", null);

            var notificationOptions = new NotificationOptions() { 
                EmailNotificationOptions = emailNotificationOptions, 
                DocumentsEmailNotificationOptions = documentsEmailNotificationOptions,
                EmailAddress = emailAddress 
            };
            // Every listed principal receives the same NotificationOptions instance.
            UsersLogic.SaveNotificationsOptions( lst, notificationOptions);
            var ret = new BoolAndMessage(true);
           
            string jSONReadOnly = JSONHelper.ToJSONReadOnly(ret, true);
            context.Write(jSONReadOnly);
        }
    }
}
