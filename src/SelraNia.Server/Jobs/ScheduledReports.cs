/*
 * Groups report items, report details and report signatures for scheduled reports. The constructor
 * creates empty Reports and ReportDetails lists, while reportSignatures stays null until assigned.
 */
using System.Collections.Generic;

using SelraNia.Shared.JobScheduler;

using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using SelraNia.Shared.Web.Common.Entities.Reports;

namespace SelraNia.Server.Jobs
{
    public class ScheduledReports
    {
        public List<ReportItem> Reports { get; set; }        
        public List<ReportDetails> ReportDetails { get; set; }
        public List<ABReportSignature> reportSignatures { get; set; }

        public ScheduledReports()
        {
            Reports = new List<ReportItem>();
            ReportDetails = new List<ReportDetails>();
        }
    }
}
