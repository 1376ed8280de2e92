namespace SelraNia.Common.ReportService
{
    /// <summary>
    /// How a report lays out its cells. Grid: one cell per report field (optionally a header row first).
    /// PlainHTMLCells: the item's ID, its parents' IDs and its status first, then the report fields from the fourth on
    /// (the hierarchy view's columns).
    /// </summary>
    public enum LayoutType
    {
        /// <summary>
        /// Grid is 0, so an unset LayoutType means Grid.
        /// </summary>
        Grid,
        PlainHTMLCells
    }
}
