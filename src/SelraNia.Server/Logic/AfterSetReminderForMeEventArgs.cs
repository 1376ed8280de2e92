/*
 * Holds a Task entity for an after-set-reminder-for-me notification; TaskEntity returns the exact
 * reference passed to the constructor, with no copy.
 */
using SelraNia.Common.Entities;
using System;

namespace SelraNia.Server.Logic {
    public class AfterSetReminderForMeEventArgs : EventArgs {
        private Task task;

        public AfterSetReminderForMeEventArgs(Task task) {
            this.task = task;
        }

        public Task TaskEntity {
            get { return task; }
        }
    }
}
