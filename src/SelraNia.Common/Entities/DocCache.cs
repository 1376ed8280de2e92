using System.Collections.Generic;
using SelraNia.Common.DataSets;

namespace SelraNia.Common.Entities
{
	/// <summary>The Doc entities, read through the entity reader and cached.</summary>
	public static class DocCache
	{
		public static readonly EntityCacheWrapper<DocDataSet, Doc> Wrapper = new EntityCacheWrapper<DocDataSet, Doc>(typeof(DocCache), Doc.Create);

		public static Doc GetDoc(long id, bool refresh = false)
		{
			return Wrapper.Get(id, refresh);
		}

		/// <summary>The item as an account reads it; the entities are cached for all accounts alike, so accountID (0: the current session's) does not change what is read.</summary>
		public static Doc GetDoc(long accountID, long id, bool refresh)
		{
			return GetDoc(id, refresh);
		}

		public static List<Doc> GetDocs(long[] ids, bool refresh = false)
		{
			return Wrapper.Get(ids, refresh);
		}

		/// <summary>The items as an account reads them (0: the current session's); see GetDoc(accountID, id, refresh).</summary>
		public static List<Doc> GetDocs(long accountID, long[] ids, bool refresh = false)
		{
			return GetDocs(ids, refresh);
		}

		public static List<Doc> GetDocs(EntityIDDataSet ids, bool refresh = false)
		{
			return Wrapper.Get(ids, refresh);
		}

		public static void RemoveDoc(long docID)
		{
			Wrapper.AccountCache.Remove(docID);
		}
	}
}
