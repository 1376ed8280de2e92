/*
 * Maps an ABLookupValues row for NPoco, keyed by LookupID, which the database generates on insert.
 */
using System;
using System.Collections.Generic;
using NPoco;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	[TableName("ABLookupValues")]
	[PrimaryKey("LookupID")]
	public class ABLookupValue
	{
		public string Color { get; set; }
		/// <summary>
		/// Enabled and SortOrder are nullable, unlike IsDefault and Lock, so a NULL column stays
		/// null here.
		/// </summary>
		public bool? Enabled { get; set; }
		public long FieldID { get; set; }
		public string GridValue { get; set; }
		public bool IsDefault { get; set; }
		public bool Lock { get; set; }
		public long LookupID { get; set; }
		public string LookupKey { get; set; }
		public string LookupValue { get; set; }
		public string OriginalValue { get; set; }
		public long ParentLookupID { get; set; }
		public int? SortOrder { get; set; }
		public int TStamp { get; set; }
	}
}
