namespace SelraNia.Shared.Web.Common.Enums
{
    /// <summary>
    /// The state of an item in its approval process (Item.ApprovalStep; 0 is an item outside any approval).
    /// </summary>
    public enum ApprovalStepStatus
    {
        InProcessOfApproval = 1
    }
}
