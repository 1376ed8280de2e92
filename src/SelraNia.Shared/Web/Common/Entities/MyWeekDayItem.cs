/*
 * One day of a week view: the date and its items, a list the constructor starts empty.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities
{
	public class MyWeekDayItem
	{
		public MyWeekDayItem()
		{
			DayItems = new List<MyWeekItem>();
		}

		public DateTime? Date { get; set; }
		public List<MyWeekItem> DayItems { get; set; }
	}
}
