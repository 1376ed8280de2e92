using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities
{
	// A principal's work week: its working days ("Sun-Thu", "Mon-Fri", ...) and the working hours of each day of the week (index = DayOfWeek).
	public class WorkWeek
	{
		public WorkWeek()
		{
			WorkHours = new List<WorkHours>();
		}

		public string WorkDays { get; set; }
		public List<WorkHours> WorkHours { get; set; }
	}
}
