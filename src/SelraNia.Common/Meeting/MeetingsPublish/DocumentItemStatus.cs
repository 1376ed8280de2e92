namespace SelraNia.Common.Meeting.MeetingsPublish
{
    /// <summary>The state of an item of a meeting document compared with the server.</summary>
    public enum DocumentItemStatus
    {
        New,
        UpToDate,
        Modified,
        Deleted
    }
}
