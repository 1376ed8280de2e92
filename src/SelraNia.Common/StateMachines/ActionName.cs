namespace SelraNia.Common.StateMachines
{
    /// <summary>
    /// The actions that move an item from one state to the next.
    /// </summary>
    public enum ActionName
    {
        Publish,
        Complete,
        Reject,
        Cancel,
        Freeze,
        Reopen,
        Close
    }
}
