namespace SelraNia.Shared.Web.Common.Enums
{
    /// <summary>
    /// How the approval steps of a template follow each other (IDNameItem.TemplateProcessType, an int; 0 is a
    /// template without an approval process). Constants, since the callers compare them with that int.
    /// </summary>
    public static class ApprovalProcessType
    {
        /// <summary>The approvers approve one after the other.</summary>
        public const int Sequential = 1;
    }
}
