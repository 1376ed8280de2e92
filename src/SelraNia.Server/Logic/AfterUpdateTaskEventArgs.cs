/*
 * Holds a Task entity for an after-update notification; TaskEntity returns the exact reference
 * passed to the constructor, null included.
 */
using SelraNia.Common.Entities;
using System;

namespace SelraNia.Server.Logic {
    public class AfterUpdateTaskEventArgs : EventArgs {
        private Task task;

        public AfterUpdateTaskEventArgs(Task task) {
            this.task = task;
        }

        public Task TaskEntity {
            get { return task; }
        }
    }
}
