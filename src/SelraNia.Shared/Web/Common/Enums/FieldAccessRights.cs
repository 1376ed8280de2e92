namespace SelraNia.Shared.Web.Common.Enums
{
    /// <summary>
    /// A principal's right on a template field (ABFieldRights.AccessRight: 1 edit, as CanEditField tests it;
    /// 2 read).
    /// </summary>
    public enum FieldAccessRights
    {
        Edit = 1,
        Read = 2
    }
}
