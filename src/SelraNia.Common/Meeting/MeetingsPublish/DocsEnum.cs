namespace SelraNia.Common.Meeting.MeetingsPublish
{
    public static class DocsEnum
    {
        /// <summary>What an ID of a meeting's ID list stands for.</summary>
        public enum IDType
        {
            PrimaryDoc,
            ParentDoc,
            SubDoc
        }
    }
}
