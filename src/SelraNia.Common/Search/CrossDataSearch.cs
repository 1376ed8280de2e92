namespace SelraNia.Common.Search
{
    /// <summary>Whose data a search covers. Frontier: across the data, without the searching user's permissions.</summary>
    public enum CrossDataSearch
    {
        None,
        Personal,
        PersonalCrossData,
        Frontier
    }
}
