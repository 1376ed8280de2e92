/*
 * Sets or clears the ReminderMe and ReminderAll dates of one document for a delegate and returns
 * the updated item as JSON.
 */
using static SelraNia.Server.Data.Dashboard.WebModal;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Helpers;
using System;
using System.Web;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    public class SaveRemindersHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            long delegateID = context.GetValue("DelegateID", -1L);
            long docID = context.GetValue("DocID", -1L);
            // DateTime.MinValue is the default used when a date is absent, and the checks below
            // turn it into null. A request that sends only ReminderMe therefore reaches
            // SaveReminders with reminderAll set to null.
            DateTime? reminderMe = new DateTime?(context.GetValue("ReminderMe", DateTime.MinValue));
            DateTime? reminderAll = new DateTime?(context.GetValue("ReminderAll", DateTime.MinValue));
            if (reminderMe.Value == DateTime.MinValue)
                reminderMe = null;
            if (reminderAll.Value == DateTime.MinValue)
                reminderAll = null;
            Item item = Modal.SaveReminders(delegateID, docID, reminderMe, reminderAll);
            var result = JSONHelper.ToJSON(item);
            context.Write(result);
        }
    }
}
