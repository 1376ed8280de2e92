/*
 * Plain settings for a usage report: its type, date range, TemplateID, Department, and an optional
 * SubDomain that may be null.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities
{
	public class UsageReportProperties
	{
		public string Department { get; set; }
		public DateTime FromDate { get; set; }
		public Enums.UsageReportTypeEnum ReportType { get; set; }
		public long? SubDomain { get; set; }
		public long TemplateID { get; set; }
		public DateTime ToDate { get; set; }
	}
}
