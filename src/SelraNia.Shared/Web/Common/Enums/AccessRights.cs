namespace SelraNia.Shared.Web.Common.Enums
{
    /// <summary>
    /// A principal's access to a template as the template list gives it.
    /// </summary>
    public enum AccessRights
    {
        NO_PERMISSIONS
    }
}
