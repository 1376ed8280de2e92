/*
 * A date filter: a period kind with optional start and end dates, a day count, and the name of the
 * date field it applies to. RecalcDates turns the period into bounds counted from today. Each end
 * is one tick before the next period begins, so the range is inclusive.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities
{
	public class DateRange
	{
		public DateRange()
		{
		}

		public DateRange(Enums.PeriodEnum period, DateTime? startDate, DateTime? endDate, int days, string dateField)
		{
			Period = period;
			StartDate = startDate;
			EndDate = endDate;
			Days = days;
			DateField = dateField;
		}

		public string DateField { get; set; }
		public DateTime? EndDate { get; set; }
		public Enums.PeriodEnum Period { get; set; }
		public DateTime? StartDate { get; set; }
		public int Days { get; set; }

		// Sets StartDate and EndDate from the period relative to today (BETWEENDATES and IsExact keep the dates given).
		public void RecalcDates()
		{
			DateTime today = DateTime.Today;
			switch (Period)
			{
				case Enums.PeriodEnum.THISWEEK:
					// The week starts on Sunday, because DayOfWeek is 0 for Sunday; on a Wednesday
					// this goes back 3 days.
					StartDate = today.AddDays(-(int)today.DayOfWeek);
					EndDate = StartDate.Value.AddDays(7).AddTicks(-1);
					break;
				case Enums.PeriodEnum.THISMONTH:
					StartDate = new DateTime(today.Year, today.Month, 1);
					EndDate = StartDate.Value.AddMonths(1).AddTicks(-1);
					break;
				case Enums.PeriodEnum.THISQUARTER:
					// The quarter's first month: May gives (5-1)/3*3+1 = 4, so the quarter starts
					// in April.
					StartDate = new DateTime(today.Year, (today.Month - 1) / 3 * 3 + 1, 1);
					EndDate = StartDate.Value.AddMonths(3).AddTicks(-1);
					break;
				case Enums.PeriodEnum.THISYEAR:
					StartDate = new DateTime(today.Year, 1, 1);
					EndDate = StartDate.Value.AddYears(1).AddTicks(-1);
					break;
				case Enums.PeriodEnum.LASTXDAYS:
					// With Days 7 the range runs from seven days ago through the end of today,
					// which is eight calendar days.
					StartDate = today.AddDays(-Days);
					EndDate = today.AddDays(1).AddTicks(-1);
					break;
				case Enums.PeriodEnum.NEXTXDAYS:
				case Enums.PeriodEnum.Next:
					StartDate = today;
					EndDate = today.AddDays(Days + 1).AddTicks(-1);
					break;
				case Enums.PeriodEnum.Empty:
					StartDate = null;
					EndDate = null;
					break;
			}
		}
	}
}
