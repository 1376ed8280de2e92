namespace SelraNia.Shared.Web.Common.Entities.Templates
{
	// What an item and its sub items share: its id, type, status and template.
	public class ItemBase
	{
		public long DocID { get; set; }
		public int DocType { get; set; }
		public int Status { get; set; }
		public IDNameItem Template { get; set; }
	}
}
