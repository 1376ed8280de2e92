/*
 * Holds a Task entity for an after-set-reminder-for-recipients notification; TaskEntity returns
 * the exact reference passed to the constructor, with no copy.
 */
using SelraNia.Common.Entities;
using System;

namespace SelraNia.Server.Logic {
    public class AfterSetReminderForRecipientsEventArgs : EventArgs {
        private Task task;

        public AfterSetReminderForRecipientsEventArgs(Task task) {
            this.task = task;
        }

        public Task TaskEntity {
            get { return task; }
        }
    }
}
