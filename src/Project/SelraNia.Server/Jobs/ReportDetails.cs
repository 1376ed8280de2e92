using SelraNia.Shared.JobScheduler;

using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Entities.Messages;
using SelraNia.Shared.Web.Common.Entities.Filter;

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
