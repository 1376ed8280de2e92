using SelraNia.Common.Types;


namespace SelraNia.Server.Logic
{
  /// <summary>
  /// Carries the details of a decision that does not exist yet, so it has no decision ID.
  /// </summary>
  public class BeforeCreateDecisionEventArgs : CancellableEventArgs
  {
    private DecisionDetails decisionDetails;

    public BeforeCreateDecisionEventArgs(DecisionDetails decisionDetails)
    {
      this.decisionDetails = decisionDetails;
    }

    /// <summary>
    /// The details of the decision to be created.
    /// </summary>
    public DecisionDetails Details
    {
      get
      {
        return decisionDetails;
      }
    }
  }
}
