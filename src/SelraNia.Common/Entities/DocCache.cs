using System.Collections.Generic;
using SelraNia.Common.DataSets;

namespace SelraNia.Common.Entities
{
	/// <summary>The Doc entities, read through the entity reader and cached.</summary>
	public static class DocCache
	{
		public static readonly EntityCacheWrapper<DocDataSet, Doc> Wrapper = new EntityCacheWrapper<DocDataSet, Doc>(Doc.Create);

		public static Doc GetDoc(long id, bool refresh = false)
		{
			return Wrapper.Get(id, refresh);
		}

		public static List<Doc> GetDocs(long[] ids, bool refresh = false)
		{
			return Wrapper.Get(ids, refresh);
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
