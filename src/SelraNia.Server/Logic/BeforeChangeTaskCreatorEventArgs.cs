/*
 * Carries two long values, TaskID and From, on a CancellableEventArgs subclass; both are set once
 * by the constructor and have getters only.
 */
namespace SelraNia.Server.Logic {
    public class BeforeChangeTaskCreatorEventArgs : CancellableEventArgs {
        private long taskID;
        private long from;

        public BeforeChangeTaskCreatorEventArgs(long taskID, long from) {
            this.taskID = taskID;
            this.from = from;
        }

        public long TaskID {
            get { return taskID; }
        }
        public long From {
            get { return from; }
        }
    }
}
