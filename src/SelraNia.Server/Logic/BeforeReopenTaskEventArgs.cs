/*
 * Carries a task ID, a comment and an array of user IDs on a CancellableEventArgs subclass, all
 * set by the constructor and read-only afterwards.
 */
namespace SelraNia.Server.Logic {
    public class BeforeReopenTaskEventArgs : CancellableEventArgs {
        private long taskID;
        private string comment;
        private long[] forUserIDs;

        /// <summary>
        /// forUserIDs keeps the caller's array reference, so edits to that array remain visible
        /// through ForUserIDs.
        /// </summary>
        public BeforeReopenTaskEventArgs(long taskID, string comment, long[] forUserIDs) {
            this.taskID = taskID;
            this.comment = comment;
            this.forUserIDs = forUserIDs;
        }

        public long TaskID {
            get { return taskID; }
        }
        public string Comment {
            get { return comment; }
        }
        public long[] ForUserIDs {
            get { return forUserIDs; }
        }
    }
}
