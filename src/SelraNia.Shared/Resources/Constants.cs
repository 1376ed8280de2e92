namespace SelraNia.Shared.Resources
{
    /// <summary>
    /// Fixed values the server and the clients share.
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// The IDs of the system folders every user has (the Folders rows the database creates with the system).
        /// </summary>
        public static class SystemFolderID
        {
            /// <summary>The inbox ("ActionBox"): the folder of the active items (Doc.InboxFolderID).</summary>
            public const long Active = 100;

            /// <summary>The recycle folder (Doc.RecycleFolderID).</summary>
            public const long Recycle = 101;
        }
    }
}
