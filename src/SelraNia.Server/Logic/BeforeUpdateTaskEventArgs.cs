/*
 * Carries a task ID and a TaskDetails object on a CancellableEventArgs subclass; the object is
 * stored by reference and read back through the Details property.
 */
using SelraNia.Common.Types;

namespace SelraNia.Server.Logic {
    public class BeforeUpdateTaskEventArgs : CancellableEventArgs {
        private long taskID;
        private TaskDetails taskDetails;

        public BeforeUpdateTaskEventArgs(long taskID, TaskDetails taskDetails) {
            this.taskID = taskID;
            this.taskDetails = taskDetails;
        }

        public TaskDetails Details {
            get { return taskDetails; }
        }
        public long TaskID {
            get { return taskID; }
        }
    }
}
