/*
 * A user's current and previous status codes, each with its duration kept as text, for a
 * monitoring report.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.Reports
{
	public class MonitoredUserStatus
	{
		public int CurrentStatus { get; set; }
		public string CurrentStatusDuration { get; set; }
		public int PreviousStatus { get; set; }
		public string PreviousStatusDuration { get; set; }
		public long PrincipalID { get; set; }
		public string PrincipalName { get; set; }
	}
}
