using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities
{
	public class MyWeekDayItem
	{
		public DateTime? Date { get; set; }
	}
}
