/*
 * Items for an excel export, with aggregates and nested sub groups of the same kind, keyed by
 * text.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.Reports
{
	public class ExcelItemsGroup
	{
		public List<ExcelAggregateItem> Aggregates { get; set; }
		public bool HasGrouping { get; set; }
		public List<Item> Items { get; set; }
		public Dictionary<string,Reports.ExcelItemsGroup> SubGrouping { get; set; }
	}
}
