namespace SelraNia.Shared.Web.Common.Entities
{
	// A column of the client's SlickGrid as it reports its layout: which column and how wide.
	public class SlickColumn
	{
		public string id { get; set; }
		public string field { get; set; }
		public double width { get; set; }
	}
}
