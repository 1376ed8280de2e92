namespace SelraNia.Shared.Web.Common.Enums
{
    /// <summary>
    /// Kinds of custom fields that the template logic treats apart.
    /// </summary>
    public enum CustomFieldTypes
    {
        Number,
        Recurring
    }
}
