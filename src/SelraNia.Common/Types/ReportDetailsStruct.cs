/*
 * Serializable plain data for one report. Criteria, fields and the response and status columns are
 * each a single string, and Layout takes the ReportService LayoutType.
 */
using System;
using SelraNia.Common.ReportService;

namespace SelraNia.Common.Types
{
	/// <summary>Changes to a report (ReportCommands.SetReportDetails).</summary>
	[Serializable]
	public class ReportDetailsStruct
	{
		public long ReportID { get; set; }
		public string Name { get; set; }
		public long OwnerID { get; set; }
		public LayoutType Layout { get; set; }
		public string Criterias { get; set; }
		public string Fields { get; set; }
		public string ResponseColumn { get; set; }
		public string StatusColumn { get; set; }
	}
}
