/*
 * Lists a user's available and favorite searches, and runs a search given either as a
 * CSearchDataSet or by its saved ID.
 */
using SelraNia.Common.ClientDataSets;
using SelraNia.Common.DataSets;

namespace SelraNia.Common.API
{
	public interface ISearchLogic
	{
		CEntityList GetAllAvailableSearches(long accountID);
		EntityNameDataSet GetFavoriteSearches(long accountID);
		EntityIDDataSet PerformSearch(long accountID, CSearchDataSet searchCDS);
		EntityIDDataSet PerformSearch(long accountID, long searchID);
	}
}
