namespace SelraNia.Shared.JobScheduler
{
    /// <summary>
    /// A job as the scheduler stores it, with the recurrence it runs on.
    /// </summary>
    public class ScheduledJob
    {
        public Job Job { get; set; }

        public Recurrence Recurrence { get; set; }

        public ScheduledJob()
        {
        }

        public ScheduledJob(Job job, Recurrence recurrence)
        {
            Job = job;
            Recurrence = recurrence;
        }
    }
}
