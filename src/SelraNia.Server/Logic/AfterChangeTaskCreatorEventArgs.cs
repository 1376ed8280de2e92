/*
 * Holds a Task entity for an after-change-creator notification; TaskEntity returns the exact
 * reference given to the constructor, null included.
 */
using SelraNia.Common.Entities;
using System;

namespace SelraNia.Server.Logic {
    public class AfterChangeTaskCreatorEventArgs : EventArgs {
        private Task task;

        public AfterChangeTaskCreatorEventArgs(Task task) {
            this.task = task;
        }

        public Task TaskEntity {
            get { return task; }
        }
    }
}
