using System.Data;

namespace SelraNia.Common.Cache
{
	/// <summary>No second level: nothing is stored, every entity is read again.</summary>
	public class NullCacheStorage : ICacheStorage
	{
		public long[] Load(long[] ids, DataSet ds)
		{
			return ids ?? new long[0];
		}

		public void Save(long id, DataSet entity)
		{
		}

		public void Remove(long id)
		{
		}

		public void Clear()
		{
		}
	}
}
