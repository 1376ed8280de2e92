namespace SelraNia.Shared.Web.Common.Enums
{
    /// <summary>
    /// A principal's right on a template (ABTemplateRights.AccessRight: 1 edit, 2 read/use, as the template
    /// logic tests them).
    /// </summary>
    public enum TemplateAccessRights
    {
        Edit = 1,
        Read = 2
    }
}
