/*
 * Carries a task ID and two bool options on a CancellableEventArgs subclass; all three values are
 * set once by the constructor and have getters only.
 */
namespace SelraNia.Server.Logic {
    public class BeforeDuplicateTaskEventArgs : CancellableEventArgs {
        private long taskID;
        private bool copyAttachment;
        private bool saveAsDraft;

        /// <summary>
        /// The flags are value copies, so handlers can read the requested options but cannot change
        /// them through this type.
        /// </summary>
        public BeforeDuplicateTaskEventArgs(long taskID, bool copyAttachment, bool saveAsDraft) {
            this.taskID = taskID;
            this.copyAttachment = copyAttachment;
            this.saveAsDraft = saveAsDraft;
        }

        public long TaskID {
            get { return taskID; }
        }
        public bool CopyAttachment {
            get { return copyAttachment; }
        }
        public bool SaveAsDraft {
            get { return saveAsDraft; }
        }
    }
}
