namespace SelraNia.Common.Search
{
    /// <summary>How a date criterion compares. Today (and the names that are not a comparison) are written into the query as words.</summary>
    public enum SearchDateOperatorsEnum
    {
        Equals,
        Less,
        More,
        Between,
        NotBeyond,
        NotBefore,
        IntervalNegative,
        IntervalPositive,
        Today
    }
}
