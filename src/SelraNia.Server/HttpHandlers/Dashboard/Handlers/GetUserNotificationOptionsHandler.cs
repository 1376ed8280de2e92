/*
 * Returns the notification options for principals identified by email address, which arrive as a
 * JSON array. When the list is null or empty, nothing is written and the response body stays
 * empty.
 */
using System.Collections.Generic;
using System.Web;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using static SelraNia.Server.Data.Dashboard.UserModal;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Helpers;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    public class GetUserNotificationOptionsHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {

            var emailsObj = context.GetValue("Emails", "[]");

            var principalEmails = emailsObj.ToObject<List<string>>();

            // An absent Emails parameter defaults to "[]", which reaches this check as an empty
            // list and so produces no output.
            if (principalEmails != null && principalEmails.Count > 0)
            {

                List<DelegateNotificationOptionsItems> usersNotifications = Modal.GetUsersNotificationOptions(principalEmails);

                var str = usersNotifications.ToJSON();
                context.Write(str);
            }

        }
    }
}
