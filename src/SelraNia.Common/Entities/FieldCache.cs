/*
 * Gives access to Field entities by ID, by ID array or by ID data set through one shared
 * EntityCacheWrapper, which builds each Field from its loaded FieldDataSet; the refresh flag is
 * passed straight to the wrapper.
 */
using System.Collections.Generic;
using SelraNia.Common.DataSets;

namespace SelraNia.Common.Entities
{
	/// <summary>The Field entities, read through the entity reader and cached.</summary>
	public static class FieldCache
	{
		public static readonly EntityCacheWrapper<FieldDataSet, Field> Wrapper = new EntityCacheWrapper<FieldDataSet, Field>(typeof(FieldCache), d => new Field(d));

		public static Field GetField(long id, bool refresh = false)
		{
			return Wrapper.Get(id, refresh);
		}

		public static List<Field> GetFields(long[] ids, bool refresh = false)
		{
			return Wrapper.Get(ids, refresh);
		}

		public static List<Field> GetFields(EntityIDDataSet ids, bool refresh = false)
		{
			return Wrapper.Get(ids, refresh);
		}
	}
}
