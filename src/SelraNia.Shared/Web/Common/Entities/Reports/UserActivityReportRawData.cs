/*
 * A raw logged action behind the user activity report: the button, doc, principal, delegate and
 * time, with the action's name and data.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.Reports
{
	public class UserActivityReportRawData
	{
		public string ActionData { get; set; }
		public string ActionName { get; set; }
		public long ButtonID { get; set; }
		public DateTime CreatedOn { get; set; }
		public long DelegateID { get; set; }
		public long DocID { get; set; }
		public long PrincipalID { get; set; }
		public string PrincipalName { get; set; }
		/// <summary>
		/// The work week comes both as an object and as JSON text; nothing here parses one into the
		/// other.
		/// </summary>
		public WorkWeek WorkWeek { get; set; }
		public string WorkWeekJSON { get; set; }
	}
}
