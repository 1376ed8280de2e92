namespace SelraNia.Common.Meeting.MeetingsPublish
{
    /// <summary>The cached data members a meeting Word document carries.</summary>
    public enum WordDocumentCachedMembersEnum
    {
        /// <summary>
        /// Members are numbered 0 to 4 by position, so reordering changes each one's number.
        /// </summary>
        CacheContentDataSets,
        DocsOrder,
        MeetingDocID,
        DocGuidsOrder,
        DocIDsOrder
    }
}
