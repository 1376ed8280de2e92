/*
 * Plain holder for one aggregate cell: a column index, a title and a value as text.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities
{
	public class ExcelAggregateItem
	{
		public int ColumnIndex { get; set; }
		public string Title { get; set; }
		public string Value { get; set; }
	}
}
