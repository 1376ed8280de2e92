using System.Data;

namespace SelraNia.Common.Cache
{
	/// <summary>A second level behind an EntityCache where cached entities are kept (a local database, or none).</summary>
	public interface ICacheStorage
	{
		/// <summary>Fills ds with the stored entities of ids; returns the ids it did not have.</summary>
		long[] Load(long[] ids, DataSet ds);
		void Save(long id, DataSet entity);
		void Remove(long id);
		void Clear();
	}
}
