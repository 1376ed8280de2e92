/*
 * Carries a task ID and a DateTime on a CancellableEventArgs subclass; the value stored in the
 * field named date is read through the Reminder property, with no setter.
 */
using System;

namespace SelraNia.Server.Logic {
    public class BeforeSetReminderForRecipientsEventArgs : CancellableEventArgs {
        private long taskID;
        private DateTime date;

        public BeforeSetReminderForRecipientsEventArgs(long taskID, DateTime date) {
            this.taskID = taskID;
            this.date = date;
        }

        public long TaskID {
            get { return taskID; }
        }
        public DateTime Reminder {
            get { return date; }
        }
    }
}
