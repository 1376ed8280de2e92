/*
 * Static access to Search entities. Each method hands its ID, ID array or EntityIDDataSet, with
 * the refresh flag, to the one shared Wrapper, whose factory wraps each SearchDataSet in a new
 * Search.
 */
using System.Collections.Generic;
using SelraNia.Common.DataSets;

namespace SelraNia.Common.Entities
{
	/// <summary>The Search entities, read through the entity reader and cached.</summary>
	public static class SearchCache
	{
		public static readonly EntityCacheWrapper<SearchDataSet, Search> Wrapper = new EntityCacheWrapper<SearchDataSet, Search>(typeof(SearchCache), d => new Search(d));

		public static Search GetSearch(long id, bool refresh = false)
		{
			return Wrapper.Get(id, refresh);
		}

		public static List<Search> GetSearches(long[] ids, bool refresh = false)
		{
			return Wrapper.Get(ids, refresh);
		}

		public static List<Search> GetSearches(EntityIDDataSet ids, bool refresh = false)
		{
			return Wrapper.Get(ids, refresh);
		}
	}
}
