namespace SelraNia.Shared.Web.Resources.Enums
{
    /// <summary>
    /// Data types of template fields that the server logic tells apart (compared with a field's DataType).
    /// </summary>
    public enum FieldDataType
    {
        Date,
        Lookup,
        MultiLookup,
        User,
        Numerator,
        MultipleResourcesField
    }
}
