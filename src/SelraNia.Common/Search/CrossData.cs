namespace SelraNia.Common.Search
{
    /// <summary>
    /// The CrossData value of a saved search row, as the logic writes it: SearchCriteria, a search by its criteria in the
    /// searching user's own data (CrossDataSearch.Personal, so their permissions apply).
    /// </summary>
    public enum CrossData
    {
        None = CrossDataSearch.None,
        SearchCriteria = CrossDataSearch.Personal
    }
}
