/*
 * Cancellable event data naming the decision ID to duplicate and whether its attachments are
 * copied. A handler can set Cancel and a replacement Message.
 */
using SelraNia.Common.Types;


namespace SelraNia.Server.Logic
{
  public class BeforeDuplicateDecisionEventArgs : CancellableEventArgs
  {
    private long decisionID;
    private bool copyAttachment;

    public BeforeDuplicateDecisionEventArgs(long decisionID, bool copyAttachment)
    {
      this.decisionID = decisionID;
      this.copyAttachment = copyAttachment;
    }

    public long DecisionID
    {
      get
      {
        return decisionID;
      }
    }

    public bool CopyAttachment
    {
      get
      {
        return copyAttachment;
      }
    }
  }
}
