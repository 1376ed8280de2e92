/*
 * Saves a delegate's notification and user settings, then returns the saved settings as JSON. The
 * notification options are written first through SaveDelegateSettings and again as part of the
 * full SettingsItem. Request values fill the SettingsItem, with defaults for anything missing. The
 * signature is HTML-decoded before saving. After SaveSettings, the principal is removed from
 * PrincipalInfo's cache so that the copy cached before the save is not served again.
 */
using SelraNia.Common.Logging;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Server.Utilities;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    public class SaveVirtualUserSettingsHandler : HandlerBase
    {

        public override void HandleRequest(HttpContext context)
        {
            int delegateID = context.GetValue("DelegateID", -1);
            var notificationOptions = context.GetValue("NotificationOptions", 0);
            var documentsNotificationOptions = context.GetValue("DocumentsNotificationOptions", 0);
            DashboardModal.Modal.SaveDelegateSettings(delegateID, notificationOptions, documentsNotificationOptions);

            string myDelegatesStr = context.GetValue("MyDelegates", "");
            // MyDelegates is a comma-separated list of IDs. "4,,9" gives [4, 9] because empty
            // entries are dropped, and "" gives an empty list. Any non-numeric entry makes
            // long.Parse throw before anything further is saved.
            List<long> myDelegatesIDs = myDelegatesStr.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries).Select(long.Parse).ToList();
            List<DelegateItem> myDelegates = new List<DelegateItem>();
            // Every listed delegate is marked as direct.
            myDelegatesIDs.ForEach(i => myDelegates.Add(new DelegateItem { ID = i, IsDirect = true }));
            string workWeekStr = context.GetValue("WorkWeek", "");
            SettingsItem settings = new SettingsItem
            {
                PrincipalID = delegateID,
                RightTableJSON = context.GetValue("RightTable", ""),
                LeftTableJSON = context.GetValue("LeftTable", ""),
                DefaultOptionFlags = context.GetValue("OptionsFlags", 0),
                NotificationOptions = notificationOptions,
                DocumentsNotificationOptions = documentsNotificationOptions,
                PrivateReminderFrom = context.GetValue("PrivatReminderFrom", 0),
                PublicReminderFrom = context.GetValue("PublicReminderFrom", 0),
                PrivateRemiderRecipient = context.GetValue("PrivateRemiderRecipient", 0),
                Language = context.GetValue("Language", "he-IL"),
                DateFormat = context.GetValue("DateFormat", "dd/MM/yyyy HH:mm"),
                WorkWeek = JSONHelper.ToObject<WorkWeek>(workWeekStr),
                MyDelegates = myDelegates,
                Signature = context.GetValue("Signature", "")
            };

            // The signature arrives HTML-encoded and is decoded here, so SaveSettings receives the
            // plain markup.
            settings.Signature = HtmlHelper.DecodeHtml(settings.Signature);
            var principal = DashboardModal.Modal.GetPrincipal(delegateID, false, false);

            // SaveSettings returns the settings object that is serialized into the response.
            settings = DashboardModal.Modal.SaveSettings(settings, principal);

            PrincipalInfo.RemoveFromCache(principal);
            string strJSON = JSONHelper.ToJSON(settings);
            context.Write(strJSON);
        }
    }
}
