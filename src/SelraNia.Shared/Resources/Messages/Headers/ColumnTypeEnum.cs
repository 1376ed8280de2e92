namespace SelraNia.Shared.Resources.Messages.Headers
{
    /// <summary>
    /// The columns of an item report; their display names are in SelraNia.Shared.Resources.Enums.ColumnTypeEnum.
    /// </summary>
    public enum ColumnTypeEnum
    {
        UniqueID,
        Type,
        Subject,
        From,
        Status,
        Priority,
        StartDate,
        EndDate,
        ModifiedOn,
        Folder,
        Category,
        Cost,
        EpisodeNumber,
        Letters,
        Attachments,
        SubActions
    }
}
