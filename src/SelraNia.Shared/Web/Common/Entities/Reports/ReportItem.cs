/*
 * A report listed by its id and name, with its report type.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.Reports
{
	public class ReportItem
	{
		public long ID { get; set; }
		public string Name { get; set; }
		public Enums.ReportTypeEnum ReportType { get; set; }
	}
}
