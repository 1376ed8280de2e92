/*
 * Plain result shape with no table mapping: the current status and start time beside the previous
 * ones, plus the principal's name.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	public class ABPrincipalMonitorWithName
	{
		public DateTime? CurrentStartTime { get; set; }
		public int? CurrentStatus { get; set; }
		public DateTime? PrevStartTime { get; set; }
		public int? PrevStatus { get; set; }
		public long PrincipalID { get; set; }
		public string PrincipalName { get; set; }
	}
}
