using SelraNia.Common.Types;
using System.Collections.Generic;



namespace SelraNia.Server.Logic
{
  /// <summary>
  /// Holds the IDs to delete and their delete policies. Neither array is copied, so whoever reads
  /// them sees the caller's arrays.
  /// </summary>
  public class BeforeDeleteDecisionEventArgs : CancellableEventArgs
  {
    private long[] decisionIDs;
    private DecisionDelete[] decisionDelete;

    public BeforeDeleteDecisionEventArgs(long[] decisionIDs, DecisionDelete[] decisionDelete)
    {
      this.decisionIDs = decisionIDs;
      this.decisionDelete = decisionDelete;
    }

    /// <summary>
    /// List of decisions to delete
    /// </summary>
    public long[] DecisionIDs
    {
      get
      {
        return decisionIDs;
      }
    }

    /// <summary>
    /// Gets the removal policy for deleting master item
    /// </summary>   
    public DecisionDelete[] DecisionDelete
    {
      get
      {
        return decisionDelete;
      }
    }
  }
}
