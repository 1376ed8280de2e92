namespace SelraNia.Shared.Web.Resources.Enums
{
    /// <summary>
    /// Data types of template fields that the server logic tells apart, as the ABFields.DataType numbers the SQL
    /// of the grid and the reports reads (2 date, 5 lookup, 6 multi lookup, 7 users). Constants, since the callers
    /// compare them with a field's int DataType, also as switch cases.
    /// </summary>
    public static class FieldDataType
    {
        public const int Date = 2;

        public const int Lookup = 5;

        public const int MultiLookup = 6;

        public const int User = 7;

        /// <summary>A field of several users (principal IDs, comma separated in the value's Key).</summary>
        public const int MultipleResourcesField = 7;
    }
}
