/*
 * NPoco mapping of ABFields, keyed by the generated FieldID: a field definition with its data type
 * code, formats, owner and creator, read-only and numerator flags, and optional ids of a field it
 * inherits from and of a lookup parent.
 */
using System;
using System.Collections.Generic;
using NPoco;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	[TableName("ABFields")]
	[PrimaryKey("FieldID")]
	public class ABField
	{
		public string CopyUser { get; set; }
		public long CreatedBy { get; set; }
		public DateTime CreatedOn { get; set; }
		/// <summary>
		/// The codes include 5 for lookup and 6 for multi-lookup, as FieldTypes lists them.
		/// </summary>
		public int DataType { get; set; }
		public string Description { get; set; }
		public string Extra { get; set; }
		public long FieldID { get; set; }
		public string ForceComment { get; set; }
		public string Format { get; set; }
		public string GlobalData { get; set; }
		public string GridFormat { get; set; }
		public long? InheritsFrom { get; set; }
		public bool IsNumerator { get; set; }
		public bool? IsPrivate { get; set; }
		public bool IsReadOnly { get; set; }
		public long? LookupParentID { get; set; }
		public string Name { get; set; }
		public long OwnerID { get; set; }
		public string PropertiesJSON { get; set; }
		public int TStamp { get; set; }
		public string TooltipFormat { get; set; }
	}
}
