/*
 * Saves a delegate's notification choices through the dashboard data layer and writes no response
 * body.
 */
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Shared.Resources;
using SelraNia.Shared.Web.Common.Entities;
using System.Web;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    public class SaveDelegateSettingsHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            PrincipalItem principalItem = PrincipalInfo.GetPrincipal(false, false);
            int delegateID = context.GetValue("DelegateID", -1);
            // When absent, the notification option defaults to Always and the documents option to
            // IsDocument, both sent as their int values. A DelegateID of -1 is passed on
            // unchanged.
            int notificationOption = context.GetValue("NotificationOptions", (int)PrincipalItem.notificationOptions.Always);
            int documentsNotificationOption = context.GetValue("DocumentsNotificationOptions", (int)PrincipalItem.documentsNotificationOptions.IsDocument);

            SelraNia.Server.Data.Dashboard.DashboardModal.Modal.SaveDelegateSettings(delegateID, notificationOption, documentsNotificationOption);
        }
    }
}
