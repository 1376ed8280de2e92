namespace SelraNia.Common.Search
{
    /// <summary>Folder ids a search's folder filter takes besides real folders: AllActivities, no folder, searches the items of every folder.</summary>
    public static class FolderTypes
    {
        public const long AllActivities = 0;
    }
}
