/*
 * One user's relation to an item: access right and user status as ints, the folder it sits in, a
 * read flag, reminder, scheduled and status dates, work duration, and the delegate acting for the
 * principal.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities
{
	public class ItemUserInfo
	{
		public int AccessRight { get; set; }
		public double? ActualWorkDuration { get; set; }
		public long DocID { get; set; }
		public long FolderID { get; set; }
		public string FolderName { get; set; }
		public bool IsRead { get; set; }
		public string Name { get; set; }
		public int PerformingDelegateID { get; set; }
		public string PerformingDelegateName { get; set; }
		public long PrincipalID { get; set; }
		public DateTime? Reminder { get; set; }
		public DateTime? ScheduledTo { get; set; }
		public DateTime? StatusDate { get; set; }
		public int UserStatus { get; set; }
	}
}
