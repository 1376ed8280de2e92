/*
 * A plain holder that pairs one scheduled report job with its recurrence, with settable properties
 * and no logic.
 */
using SelraNia.Shared.JobScheduler;

using SelraNia.Shared.Web.Common.Entities.Enums;

namespace SelraNia.Server.Jobs
{
    public class ReportDetails
    {
        public ScheduledReportJob ReportJob { get; set; }
        public Recurrence Recurrence { get; set; }

        public ReportDetails()
        {
        }
    }
}
