/*
 * Holds only data: one value of a lookup, with ID, ParentID and FieldID, the texts Key, Value,
 * OriginalValue and GridValue, a color, a sort order, and enabled, default and lock flags.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.Templates
{
	public class LookupValue
	{
		public string Color { get; set; }
		public bool Enabled { get; set; }
		public long FieldID { get; set; }
		public string GridValue { get; set; }
		public long ID { get; set; }
		public bool IsDefault { get; set; }
		public string Key { get; set; }
		public bool Lock { get; set; }
		public string OriginalValue { get; set; }
		public long ParentID { get; set; }
		public int SortOrder { get; set; }
		public string Value { get; set; }
	}
}
