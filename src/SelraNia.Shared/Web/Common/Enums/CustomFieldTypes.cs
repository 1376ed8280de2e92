namespace SelraNia.Shared.Web.Common.Enums
{
    /// <summary>
    /// Kinds of custom fields that the template logic treats apart (ABFields.DataType: 1 is the integer field in
    /// the grid's SQL; the SQL uses 2-7 and 10 for other types, so the recurrence field takes a free number).
    /// </summary>
    public enum CustomFieldTypes
    {
        Number = 1,
        Recurring = 9
    }
}
