using System.Data;
using SelraNia.Common.DataSets;

namespace SelraNia.Common.Cache
{
	/// <summary>Reads entities from the database into a cache's data set.</summary>
	public interface IEntityReader
	{
		void GetEntities(long accountID, long[] ids, DataSet ds);
		EntityIDDataSet ValidateTimeStamps(long[] ids, DataSet ds);
	}
}
