namespace SelraNia.Shared.Web.Common.Enums
{
    /// <summary>
    /// A principal's right on a template.
    /// </summary>
    public enum TemplateAccessRights
    {
        Read,
        Edit
    }
}
