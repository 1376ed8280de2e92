using System;
using System.Collections.Generic;

namespace SelraNia.Common.Entities.Objects.Appointment
{
	/// <summary>An item linked to a calendar appointment, with the delegates that see it.</summary>
	public class CalendarReferenceItem
	{
		public CalendarReferenceItem()
		{
			DelegatesIDs = new List<long>();
		}

		public long ID { get; set; }
		public string Subject { get; set; }
		public int DocType { get; set; }
		public string CalendarReference { get; set; }
		public DateTime ScheduledTo { get; set; }
		public List<long> DelegatesIDs { get; set; }
	}
}
