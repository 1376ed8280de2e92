/*
 * Plain class holding a SelfReminder time with the UserID, AccountID and EntityID it belongs to.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	public class UserReminderDetails
	{
		public long AccountID { get; set; }
		public long EntityID { get; set; }
		public DateTime SelfReminder { get; set; }
		public long UserID { get; set; }
	}
}
