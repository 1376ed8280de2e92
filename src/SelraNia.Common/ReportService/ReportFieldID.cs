namespace SelraNia.Common.ReportService
{
    /// <summary>The system fields a report can show. 101 is the response (last update) field.</summary>
    public enum ReportFieldID
    {
        Subject,
        Status,
        ModifiedOn,
        StartDate,
        Priority,
        Type,
        Numbering,
        Letters,
        EpisodeNumber,
        Cost,
        Category,
        Attachments,
        SubActionsCount,
        Response = 101
    }
}
