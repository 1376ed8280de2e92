/*
 * One row of a user activity report: who pressed which button on which doc, and when that started
 * and ended.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.Reports
{
	public class UserActivityReportItem
	{
		public long ButtonID { get; set; }
		public string ButtonName { get; set; }
		/// <summary>
		/// Difference, Duration and SLA are floats, and nothing here computes them.
		/// </summary>
		public float Difference { get; set; }
		public long DocID { get; set; }
		public float Duration { get; set; }
		public DateTime EndDate { get; set; }
		public long PrincipalID { get; set; }
		public string PrincipalName { get; set; }
		public float SLA { get; set; }
		public DateTime StartDate { get; set; }
		public string Subject { get; set; }
	}
}
