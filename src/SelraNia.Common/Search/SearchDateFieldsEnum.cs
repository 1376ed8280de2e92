/*
 * Its full type name is the FieldType that marks date criteria rows, and
 * SimpleSearchInformation.Exists counts those rows when deciding whether a simple search is
 * present.
 */
namespace SelraNia.Common.Search
{
    /// <summary>The date fields a search can filter on.</summary>
    public enum SearchDateFieldsEnum
    {
        CreatedOnDate,
        DecidedOnDate,
        ReleaseOnDate,
        StartDate,
        EndDate,
        CloseOnDate,
        DueDate,
        OriginalDueDate,
        StatusDate,
        Modified,
        NotificationDate,
        R0_CreatedOnDate,
        R0_ReleaseOnDate,
        R0_StartDate,
        R0_Modified,
        R1_CreatedOnDate,
        R1_ReleaseOnDate,
        R1_StartDate,
        R1_Modified
    }
}
