/*
 * Holds a Task entity for an after-duplicate notification; the constructor stores the reference
 * once and TaskEntity returns that same object.
 */
using SelraNia.Common.Entities;
using System;

namespace SelraNia.Server.Logic {
    public class AfterDuplicateTaskEventArgs : EventArgs {
        private Task task;

        public AfterDuplicateTaskEventArgs(Task task) {
            this.task = task;
        }

        public Task TaskEntity {
            get { return task; }
        }
    }
}
