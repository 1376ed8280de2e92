using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.Reports
{
	public class ItemForOldExcelLogic
	{
		public bool HasBorderEnd { get; set; }
		public string Value { get; set; }
	}
}
