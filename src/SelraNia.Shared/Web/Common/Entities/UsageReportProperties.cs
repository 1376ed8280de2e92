using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities
{
	public class UsageReportProperties
	{
		public string Department { get; set; }
		public object[] FromDate { get; set; }
		public Enums.UsageReportTypeEnum ReportType { get; set; }
		public string SubDomain { get; set; }
		public long TemplateID { get; set; }
		public DateTime? ToDate { get; set; }
	}
}
