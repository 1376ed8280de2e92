/*
 * An item of a week view, known only by its non-nullable due date.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities
{
	public class MyWeekItem
	{
		public DateTime DueDate { get; set; }
	}
}
