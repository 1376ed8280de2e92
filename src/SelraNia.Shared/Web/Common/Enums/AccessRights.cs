namespace SelraNia.Shared.Web.Common.Enums
{
    /// <summary>
    /// A principal's access to a template as the template list gives it (Template.AccessRight, an int: 1 edit,
    /// 2 use/read as ABTemplateRights holds them). Constants, since the callers compare them with that int.
    /// </summary>
    public static class AccessRights
    {
        /// <summary>The principal has no right on the template.</summary>
        public const int NO_PERMISSIONS = 0;
    }
}
