/*
 * Saves a user's dashboard settings from posted form values. It builds a SettingsItem with
 * defaults for absent fields, decides whose settings may be written, saves through the dashboard
 * modal, clears the caller's cached principal and returns the saved settings as JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Helpers;
using DashboardModal = SelraNia.Server.Data.Dashboard.DashboardModal;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    public class SaveSettingsHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            PrincipalItem sourcePrincipal = PrincipalInfo.GetPrincipal();
            string myDelegatesStr = context.GetValue("MyDelegates", "");
            // MyDelegates is a comma-separated list of IDs, and empty entries are skipped, so
            // "3,,7" gives 3 and 7. A non-numeric entry makes long.Parse throw, which ends the
            // request before anything is saved.
            List<long> myDelegatesList = myDelegatesStr.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries).Select(long.Parse).ToList();
            List<DelegateItem> myDeleagtes = new List<DelegateItem>();
            // Each listed ID becomes a direct delegate. An empty MyDelegates string yields an
            // empty list, not null.
            myDelegatesList.ForEach(i => myDeleagtes.Add(
                new DelegateItem()
                {
                    ID = i,
                    IsDirect = true
                }));

            string workWeekJSON = context.GetValue("WorkWeek", "");
            // PrincipalID defaults to the caller. A posted ID is checked after this object is
            // built: when it belongs to a delegate that is not one of the caller's, it is replaced
            // with the caller's own ID, so the save targets the caller instead. The cache is
            // cleared afterwards only for the caller, not for the target user.
            SettingsItem settings = new SettingsItem()
            {
                // July 2021 - when an admin updating a user settings (from the users manager) the Principal ID should be the updating user - this is a fix
                PrincipalID = context.GetValue("PrincipalID", sourcePrincipal.PrincipalID),
                RightTableJSON = context.GetValue("RightTable", ""),
                LeftTableJSON = context.GetValue("LeftTable", ""),
                DefaultOptionFlags = context.GetValue("OptionsFlags", 0),
                NotificationOptions = context.GetValue("NotificationOptions", 0),
                DocumentsNotificationOptions = context.GetValue("DocumentsNotificationOptions", 0),
                PrivateReminderFrom = context.GetValue("PrivatReminderFrom", 0),
                PublicReminderFrom = context.GetValue("PublicReminderFrom", 0),
                PrivateRemiderRecipient = context.GetValue("PrivateRemiderRecipient", 0),
                Language = context.GetValue("Language", "he-IL"),
                DateFormat = context.GetValue("DateFormat", "dd/MM/yyyy HH:mm"),
                WorkWeek = JSONHelper.ToObject<WorkWeek>(workWeekJSON),
                MyDelegates = myDeleagtes,
                Signature = context.GetValue("Signature", ""),
                UseNewUi = context.GetValue("UseNewUi", false)
            };
            // Decoding runs once, after the object is built, so the decoded signature is both what
            // is saved and what is returned.
            settings.Signature = HtmlHelper.DecodeHtml(settings.Signature);

            // Validate user has permission to update settings of another woker
            if (DashboardModal.Modal.IsDelegate(settings.PrincipalID) && !DashboardModal.Modal.IsMyDelegate(settings.PrincipalID))
                settings.PrincipalID = sourcePrincipal.PrincipalID;

            // Save
            settings = DashboardModal.Modal.SaveSettings(settings);

            // Clear the current principal cache
            PrincipalInfo.RemoveFromCache(sourcePrincipal);

            // Return the response
            var result = JSONHelper.ToJSON(settings);
            context.Write(result);
        }
    }
}
