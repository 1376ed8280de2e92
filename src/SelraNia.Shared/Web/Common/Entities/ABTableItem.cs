using System.Collections.Generic;
using SelraNia.Shared.Web.Common.Helpers;

namespace SelraNia.Shared.Web.Common.Entities
{
	// A row of the managers' items table: an item whose sender and recipient come from the query as JSON
	// (FromUserJSON, TOJSON) and which ParseUsers turns into From and TO.
	public class ABTableItem : Item
	{
		public string FromUserJSON { get; set; }
		public string TOJSON { get; set; }
		public long UserID { get; set; }
		public int ViewPermission { get; set; }

		public void ParseUsers()
		{
			if (!string.IsNullOrEmpty(FromUserJSON))
			{
				From = JSONHelper.ToObject<IDNameItem>(FromUserJSON);
			}
			if (!string.IsNullOrEmpty(TOJSON))
			{
				string json = TOJSON.TrimStart().StartsWith("[") ? TOJSON : "[" + TOJSON + "]";
				TO = JSONHelper.ToObject<List<IDNameItemWithStatus>>(json);
			}
		}
	}
}
