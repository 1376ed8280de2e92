namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	// A row of ABDocCache joined to ABDocs: the item's JSON as last cached and the doc's time stamp,
	// to tell whether the cached item is still current.
	public class ItemCache
	{
		public long DocID { get; set; }
		public int TStamp { get; set; }
		public string Json { get; set; }
	}
}
