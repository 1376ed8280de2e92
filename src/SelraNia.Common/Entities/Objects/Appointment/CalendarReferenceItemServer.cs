using System;

namespace SelraNia.Common.Entities.Objects.Appointment
{
	/// <summary>One row of GetDocsByCalendarReference: an item and one principal that sees it.</summary>
	public class CalendarReferenceItemServer
	{
		public long ID { get; set; }
		public string Subject { get; set; }
		public int DocType { get; set; }
		public string CalendarReference { get; set; }
		public DateTime ScheduledTo { get; set; }
		public long PrincipalID { get; set; }
	}
}
