using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities
{
	public class DateRange
	{
		public string DateField { get; set; }
		public DateTime? EndDate { get; set; }
		public Enums.PeriodEnum Period { get; set; }
		public DateTime? StartDate { get; set; }
	}
}
