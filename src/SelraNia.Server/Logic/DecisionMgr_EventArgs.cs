using SelraNia.Common.Entities;
using SelraNia.Common.Types;
using SelraNia.Server.Logic;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SelraNia.Server.Logic
{
    #region ReopenDecision

    /// <summary>
    /// Event args for the BeforeReopenDecision event run on decision manager
    /// </summary>
    public class BeforeReopenDecisionEventArgs : CancellableEventArgs
    {
        private long[] decisionIDs;
        public BeforeReopenDecisionEventArgs(long[] decisionIDs)
            : base()
        {
            // The caller's array is kept by reference, not copied, so a handler that changes its
            // elements changes the caller's array as well. A null array is stored as given.
            this.decisionIDs = decisionIDs;
        }
        /// <summary>
        /// The decisions which are reopened
        /// </summary>
        public long[] DecisionIDs { get { return decisionIDs; } }

    }
    
    /// <summary>
    /// Event args for the AfterReopenDecision event run on decision manager
    /// </summary>
    public class AfterReopenDecisionEventArgs : EventArgs
    {
        private List<Doc> docs;
        private string errorMsg;
        /// <summary>
        /// The list is exposed as Decisions, and the same list instance reaches every handler.
        /// </summary>
        public AfterReopenDecisionEventArgs(List<Doc> docs, string errorMsg)
            : base()
        {
            this.docs = docs;
            // Both values are stored as given with no check, so a handler may see a null list, a
            // null message, or both set at once.
            this.errorMsg = errorMsg;
        }
        /// <summary>
        /// The new decision that was created from reopen.
        /// </summary>
        public List<Doc> Decisions { get { return docs; } }
        /// <summary>
        /// Any error that occured during operation.
        /// </summary>
        public string ErrorMsg { get { return errorMsg; } }

    }
    #endregion
    #region UpdateUsers

    /// <summary>
    /// Event args for the BeforeUpdateUsers event run on decision manager
    /// </summary>
    public class BeforeUpdateUsersEventArgs : CancellableEventArgs
    {
        private long docID;
        private long[] toUsers;
        private long[] ccUsers;
        /// <summary>
        /// No argument is checked here, so DocID may be zero and either user array may be null or
        /// empty. The arrays are shared with the caller, not copied.
        /// </summary>
        public BeforeUpdateUsersEventArgs(long docID, long[] toUsers,long[] ccUsers)
            : base()
        {
            this.docID = docID;
            this.toUsers = toUsers;
            this.ccUsers = ccUsers;
        }
        /// <summary>
        /// The To users to be updated in the decision document
        /// </summary>
        public long[] ToUsers { get { return toUsers; } }
        /// <summary>
        /// The decision which is going to be updated
        /// </summary>
        public long DocID { get { return docID; } }

        /// <summary>
        /// The CC users to be updated in the decision document.
        /// </summary>
        public long[] CCUsers { get { return ccUsers; } }

    }
    /// <summary>
    /// Event args for the AfterUpdateUsers event run on decision manager
    /// </summary>
    public class AfterUpdateUsersEventArgs : EventArgs
    {
        private Doc doc;
        /// <summary>
        /// doc is stored without a null check.
        /// </summary>
        public AfterUpdateUsersEventArgs(Doc doc)
            : base()
        {
            this.doc = doc;
        }
        /// <summary>
        /// The document which have been updated.
        /// </summary>
        public Doc DocEntity { get { return doc; } }

    }
    #endregion
    #region FreezeDecision
    /// <summary>
    /// Event args for the BeforeFreezeDecision event run on decision manager
    /// </summary>
    public class BeforeFreezeDecisionEventArgs : CancellableEventArgs
    {
        private long[] decisionIDs;
        private DecisionFreeze[] freezeParams;
        /// <summary>
        /// The lengths of decisionIDs and freezeParams are not compared here, so any pairing
        /// between them by position is left to the caller.
        /// </summary>
        public BeforeFreezeDecisionEventArgs(long[] decisionIDs, DecisionFreeze[] freezeParams)
            : base()
        {
            this.decisionIDs = decisionIDs;
            this.freezeParams = freezeParams;
        }
        /// <summary>
        /// The decisions which are going to be frozen
        /// </summary>
        public long[] DecisionIDs { get { return decisionIDs; } }
        /// <summary>
        /// The freeze parameters that goes with the operation.
        /// </summary>
        public DecisionFreeze[] Parameters { get { return freezeParams; } }

    }

    /// <summary>
    /// Event args for the AfterFreezeDecision event run on decision manager
    /// </summary>
    public class AfterFreezeDecisionEventArgs : EventArgs
    {
        private List<Doc> docs;
        /// <summary>
        /// The list is kept by reference, so later changes by the caller or a handler show through
        /// Docs.
        /// </summary>
        public AfterFreezeDecisionEventArgs(List<Doc> docs)
            : base()
        {
            this.docs = docs;
        }
        /// <summary>
        /// The docs which have been frozen 
        /// </summary>
        public List<Doc> Docs { get { return docs; } }

    }
    #endregion
    #region UnfreezeDecision
    /// <summary>
    /// Event args for the BeforeUnfreezeDecision event run on decision manager
    /// </summary>
    public class BeforeUnfreezeDecisionEventArgs : CancellableEventArgs
    {
        private long[] decisionIDs;
        private DecisionReopen[] reopenParams;
        /// <summary>
        /// Unfreezing takes DecisionReopen values as its parameters. As with freezing, their count
        /// is not matched against decisionIDs here.
        /// </summary>
        public BeforeUnfreezeDecisionEventArgs(long[] decisionIDs, DecisionReopen[] reopenParams)
            : base()
        {
            this.decisionIDs = decisionIDs;
            this.reopenParams = reopenParams;
        }
        /// <summary>
        /// The decisions which are going to be unfrozen
        /// </summary>
        public long[] DecisionIDs { get { return decisionIDs; } }
        /// <summary>
        /// The reopen parameters (for the operation).
        /// </summary>
        public DecisionReopen[] Parameters { get { return reopenParams; } }

    }

    /// <summary>
    /// Event args for the AfterUnfreezeDecision event run on decision manager
    /// </summary>
    public class AfterUnfreezeDecisionEventArgs : EventArgs
    {
        private List<Doc> docs;
        public AfterUnfreezeDecisionEventArgs(List<Doc> docs)
            : base()
        {
            this.docs = docs;
        }
        /// <summary>
        /// The docs which have been created from unfreezing actions. 
        /// </summary>
        public List<Doc> Docs { get { return docs; } }

    }
    #endregion


}
