namespace SelraNia.Shared.Resources.Messages.Headers
{
    /// <summary>
    /// The columns of an attachments table; their display names are in SelraNia.Shared.Resources.Enums.AttachmentColumnTypeEnum.
    /// </summary>
    public enum AttachmentColumnTypeEnum
    {
        Type,
        Who,
        When,
        Name,
        Comment,
        Path
    }
}
