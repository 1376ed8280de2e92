namespace SelraNia.Shared.Web.Common.Enums
{
    /// <summary>
    /// A principal's right on a template field.
    /// </summary>
    public enum FieldAccessRights
    {
        Read,
        Edit
    }
}
