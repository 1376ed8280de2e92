/*
 * Static access to Principal entities. Each method hands its single ID, ID array or
 * EntityIDDataSet, with the refresh flag, to the one shared Wrapper, which was built with
 * Principal.Create as its factory.
 */
using System.Collections.Generic;
using SelraNia.Common.DataSets;

namespace SelraNia.Common.Entities
{
	/// <summary>The Principal entities, read through the entity reader and cached.</summary>
	public static class PrincipalCache
	{
		public static readonly EntityCacheWrapper<PrincipalDataSet, Principal> Wrapper = new EntityCacheWrapper<PrincipalDataSet, Principal>(typeof(PrincipalCache), Principal.Create);

		public static Principal GetPrincipal(long id, bool refresh = false)
		{
			return Wrapper.Get(id, refresh);
		}

		public static List<Principal> GetPrincipals(long[] ids, bool refresh = false)
		{
			return Wrapper.Get(ids, refresh);
		}

		public static List<Principal> GetPrincipals(EntityIDDataSet ids, bool refresh = false)
		{
			return Wrapper.Get(ids, refresh);
		}
	}
}
