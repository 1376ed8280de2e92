/*
 * A holder for a list of scheduled report jobs and a list of recurrences, as two settable
 * properties. The constructor leaves both lists null.
 */
using System.Collections.Generic;

using SelraNia.Shared.JobScheduler;

using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Entities.Reports;
using SelraNia.Server.HttpHandlers.Dashboard;
using SelraNia.Shared.Web.Common.Helpers;

namespace SelraNia.Server.Jobs
{
    public class ScheduledReportJobWrapper
    {
        public List<ScheduledReportJob> ReportJobs { get; set; }
        public List<Recurrence> Recurrences { get; set; }

        public ScheduledReportJobWrapper()
        {
        }
    }
}
