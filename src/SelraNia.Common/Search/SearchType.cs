namespace SelraNia.Common.Search
{
    /// <summary>The kind of a saved search. Advanced = 4 (the value new advanced searches are saved with).</summary>
    public enum SearchType
    {
        Advanced = 4
    }
}
