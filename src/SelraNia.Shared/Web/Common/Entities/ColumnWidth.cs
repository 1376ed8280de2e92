/*
 * Records the width of one column, keyed by field id, together with its name and its type text.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities
{
	public class ColumnWidth
	{
		public long FieldID { get; set; }
		public string Name { get; set; }
		public string Type { get; set; }
		public long Width { get; set; }
	}
}
