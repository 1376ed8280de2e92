using System;

namespace SelraNia.Common.Types
{
	/// <summary>One row of a grid: the item and what the user may do with it.</summary>
	[Serializable]
	public class GridItemDetails
	{
		public long ItemID { get; set; }
		public DocTypeEnum ItemType { get; set; }
		public long TypeID { get; set; }
		public StatusEnum Status { get; set; }
		public DocRightsEnum Right { get; set; }
		public DateTime DueDate { get; set; }
		public DateTime ModifiedOnDate { get; set; }
		public bool Read { get; set; }
		public bool IsQuickDoc { get; set; }
	}
}
