using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.Views
{
	public class ViewItem
	{
		public bool Active { get; set; }
		public List<Views.ColumnItem> Columns { get; set; }
		public string ColumnsJSON { get; set; }
		public int CopyItemsType { get; set; }
		public long CreatedBy { get; set; }
		public DateTime? CreatedOn { get; set; }
		public bool IsCopyItems { get; set; }
		public bool IsFavorite { get; set; }
		public bool IsPublic { get; set; }
		public bool IsSolutionsOnly { get; set; }
		public string Lang { get; set; }
		public string Name { get; set; }
		public Views.QueryItem Query { get; set; }
		public string QueryJSON { get; set; }
		public string Section { get; set; }
		public int TStamp { get; set; }
		public List<string> TrackedFieldIDs { get; set; }
		public string ViewID { get; set; }
	}
}
