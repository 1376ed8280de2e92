namespace SelraNia.Shared.Web.Common.Enums
{
    /// <summary>
    /// How the approval steps of a template follow each other.
    /// </summary>
    public enum ApprovalProcessType
    {
        Sequential
    }
}
