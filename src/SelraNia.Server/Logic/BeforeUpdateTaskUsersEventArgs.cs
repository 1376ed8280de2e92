/*
 * Carries a document ID and two user ID arrays, ToUsers and CCUsers, on a CancellableEventArgs
 * subclass, all set once by the constructor.
 */
namespace SelraNia.Server.Logic {
    public class BeforeUpdateTaskUsersEventArgs : CancellableEventArgs {
        private long docID;
        private long[] toUsers;
        private long[] ccUsers;

        /// <summary>
        /// Both arrays keep the caller's references rather than copies, so changes to either array
        /// remain visible through the getters.
        /// </summary>
        public BeforeUpdateTaskUsersEventArgs(long docID, long[] toUsers, long[] ccUsers) {
            this.docID = docID;
            this.toUsers = toUsers;
            this.ccUsers = ccUsers;
        }

        public long[] ToUsers {
            get { return toUsers; }
        }
        public long DocID {
            get { return docID; }
        }
        public long[] CCUsers {
            get { return ccUsers; }
        }
    }
}
