/*
 * Gives access to LookupValue entities by ID, by ID array or by ID data set through one shared
 * EntityCacheWrapper, which builds each value from its loaded LookupValueDataSet; the refresh flag
 * is passed straight to the wrapper.
 */
using System.Collections.Generic;
using SelraNia.Common.DataSets;

namespace SelraNia.Common.Entities
{
	/// <summary>The LookupValue entities, read through the entity reader and cached.</summary>
	public static class LookupValueCache
	{
		public static readonly EntityCacheWrapper<LookupValueDataSet, LookupValue> Wrapper = new EntityCacheWrapper<LookupValueDataSet, LookupValue>(typeof(LookupValueCache), d => new LookupValue(d));

		public static LookupValue GetLookupValue(long id, bool refresh = false)
		{
			return Wrapper.Get(id, refresh);
		}

		public static List<LookupValue> GetLookupValues(long[] ids, bool refresh = false)
		{
			return Wrapper.Get(ids, refresh);
		}

		public static List<LookupValue> GetLookupValues(EntityIDDataSet ids, bool refresh = false)
		{
			return Wrapper.Get(ids, refresh);
		}
	}
}
