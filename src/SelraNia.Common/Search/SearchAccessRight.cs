namespace SelraNia.Common.Search
{
    /// <summary>A principal's right on a saved search.</summary>
    public enum SearchAccessRight
    {
        NoRight,
        EditRight,
        AdminRight
    }
}
