using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.Reports
{
	public class ItemForOldExcelLogic
	{
		public ItemForOldExcelLogic()
		{
		}

		// A cell of the old excel export: its text, and whether a border closes it.
		public ItemForOldExcelLogic(string value, bool hasBorderEnd = false)
		{
			Value = value;
			HasBorderEnd = hasBorderEnd;
		}

		public bool HasBorderEnd { get; set; }
		public string Value { get; set; }

		// ExcelExport writes a cell into a link's address as its text
		public override string ToString()
		{
			return Value;
		}
	}
}
