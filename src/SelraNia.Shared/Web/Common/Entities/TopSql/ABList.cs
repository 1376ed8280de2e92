/*
 * Maps an ABLists row for NPoco, keyed by ListID, which the database generates and NPoco writes
 * back onto the object after an insert.
 */
using System;
using System.Collections.Generic;
using NPoco;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	[TableName("ABLists")]
	[PrimaryKey("ListID")]
	public class ABList
	{
		public long CreatedBy { get; set; }
		/// <summary>
		/// Nullable, so a row with no creation date reads as null.
		/// </summary>
		public DateTime? CreatedOn { get; set; }
		public bool Enabled { get; set; }
		public string Extra { get; set; }
		public string Format { get; set; }
		public string GridFormat { get; set; }
		public long ListID { get; set; }
		public string Name { get; set; }
		public long ParentID { get; set; }
		public string TooltipFormat { get; set; }
	}
}
