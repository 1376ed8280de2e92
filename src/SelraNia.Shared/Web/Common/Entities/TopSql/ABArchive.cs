/*
 * NPoco row of one document id, its key, set by the caller rather than generated.
 */
using NPoco;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	[PrimaryKey("DocID", AutoIncrement = false)]
	public class ABArchive
	{
		public long DocID { get; set; }
	}
}
