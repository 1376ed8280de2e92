/*
 * Carries a task ID and a comment string on a CancellableEventArgs subclass; both are set once by
 * the constructor and have getters only.
 */
namespace SelraNia.Server.Logic {
    public class BeforeRejectTaskEventArgs : CancellableEventArgs {
        private long taskID;
        private string comment;

        public BeforeRejectTaskEventArgs(long taskID, string comment) {
            this.taskID = taskID;
            this.comment = comment;
        }

        public long TaskID {
            get { return taskID; }
        }
        public string Comment {
            get { return comment; }
        }
    }
}
