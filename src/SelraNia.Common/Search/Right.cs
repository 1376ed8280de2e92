namespace SelraNia.Common.Search
{
    /// <summary>A principal's right on a saved search (the search's Rights rows, as an int): Browse runs it, Admin also changes it (FolderRight's Basic and Admin).</summary>
    public enum Right
    {
        Browse = 1,
        Admin = 2
    }
}
