namespace SelraNia.Shared.Web.Common.Enums
{
    /// <summary>
    /// The state of an item in its approval process.
    /// </summary>
    public enum ApprovalStepStatus
    {
        InProcessOfApproval
    }
}
