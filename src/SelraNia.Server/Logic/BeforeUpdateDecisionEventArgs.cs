using SelraNia.Common.Types;


namespace SelraNia.Server.Logic
{
  /// <summary>
  /// Pairs the target ID with the new details. The details reference is kept as passed.
  /// </summary>
  public class BeforeUpdateDecisionEventArgs : CancellableEventArgs
  {
    private long decisionID;
    private DecisionDetails decisionDetails;

    public BeforeUpdateDecisionEventArgs(long decisionID, DecisionDetails decisionDetails)
    {
      this.decisionID = decisionID;
      this.decisionDetails = decisionDetails;
    }

    /// <summary>
    /// The new details with which the record will be updated.
    /// </summary>
    public DecisionDetails Details
    {
      get
      {
        return decisionDetails;
      }
    }

    /// <summary>
    /// Updated decision ID
    /// </summary>
    public long DecisionID
    {
      get
      {
        return decisionID;
      }
    }
  }
}
