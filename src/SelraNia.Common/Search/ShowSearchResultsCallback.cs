using SelraNia.Common.DataSets;

namespace SelraNia.Common.Search
{
    /// <summary>Receives the results of a search that runs for a client.</summary>
    public delegate void ShowSearchResultsCallback(long searchID, EntityIDDataSet results);
}
