/*
 * The kind of value a report cell holds; Header marks column-title cells.
 */
namespace SelraNia.Common.ReportService
{
    public enum CellDataType
    {
        String,
        Number,
        DateTime,
        Boolean,
        Header
    }
}
