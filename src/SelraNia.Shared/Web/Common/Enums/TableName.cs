namespace SelraNia.Shared.Web.Common.Enums
{
    /// <summary>
    /// Database tables named in dynamic SQL; the name is the table's.
    /// </summary>
    public enum TableName
    {
        ABDocTable
    }
}
