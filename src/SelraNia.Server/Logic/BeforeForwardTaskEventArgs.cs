/*
 * Carries a task ID, a comment, a recipient ID array and a bool on a CancellableEventArgs
 * subclass, all set by the constructor and exposed through getters only.
 */
namespace SelraNia.Server.Logic {
    public class BeforeForwardTaskEventArgs : CancellableEventArgs {
        private long taskID;
        private long[] newRecipients;
        private string comment;
        private bool addCurrentOwnerToCC;


        /// <summary>
        /// The parameter order is taskID, comment, newRecipients, addCurrentOwnerToCC, unlike the
        /// field order; newRecipients keeps the caller's array reference, so later changes to that
        /// array show through NewRecipients.
        /// </summary>
        public BeforeForwardTaskEventArgs(
                long taskID,
                string comment,
                long[] newRecipients,
                bool addCurrentOwnerToCC) {
            this.taskID = taskID;
            this.newRecipients = newRecipients;
            this.comment = comment;
            this.addCurrentOwnerToCC = addCurrentOwnerToCC;
        }
        public long[] NewRecipients {
            get { return newRecipients; }
        }
        public long TaskID {
            get { return taskID; }
        }
        public string Comment {
            get { return comment; }
        }
        public bool AddCurrentOwnerToCC {
            get { return addCurrentOwnerToCC; }
        }
    }
}
