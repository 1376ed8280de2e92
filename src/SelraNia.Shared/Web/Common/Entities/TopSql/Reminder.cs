using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	public class Reminder
	{
		public long AccountID { get; set; }
		public int CustomFieldId { get; set; }
		public long DocID { get; set; }
		public DateTime? ReminderDate { get; set; }
		public long UserID { get; set; }
	}
}
