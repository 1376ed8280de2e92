/*
 * Holds a ScheduledItemJob together with its Recurrence as two settable properties, with no
 * behavior of its own.
 */
using SelraNia.Common.Config;
using SelraNia.Shared.JobScheduler;

namespace SelraNia.Server.Jobs
{
    public class ScheduledItemDetails
    {
        public ScheduledItemJob ScheduledItemJob { get; set; }
        public Recurrence Recurrence { get; set; }
    }
}
