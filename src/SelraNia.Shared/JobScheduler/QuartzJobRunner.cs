using System;
using System.Collections;
using System.Threading.Tasks;

using Quartz;

namespace SelraNia.Shared.JobScheduler
{
    /// <summary>
    /// The Quartz job behind every SelraNia job: makes the stored Job type, loads its data and runs Execute.
    /// </summary>
    [DisallowConcurrentExecution]
    public class QuartzJobRunner : IJob
    {
        public Task Execute(IJobExecutionContext context)
        {
            Job job = Scheduler.CreateJob(context.JobDetail);
            if (job == null)
            {
                throw new JobExecutionException("Unknown job type: " + context.JobDetail.JobDataMap.GetString(Scheduler.JOB_TYPE_KEY));
            }

            IDictionary data = Scheduler.ToDictionary(context.MergedJobDataMap);
            // the schedule's next fire time: a moved-on one-time trigger's (ScheduledItemJob writes it to the item), else the trigger's own
            ITrigger next = NextTrigger(context);
            DateTimeOffset? nextFire = next != null ? next.StartTimeUtc : context.NextFireTimeUtc;
            DateTime? nextFireTimeUtc = nextFire.HasValue ? nextFire.Value.UtcDateTime : (DateTime?)null;

            bool result;
            try
            {
                result = job.Execute(context.JobDetail.Key.Name, data, nextFireTimeUtc);
            }
            catch (Exception ex)
            {
                MoveOn(context, next);
                throw new JobExecutionException(ex, false);
            }

            context.Result = result;
            MoveOn(context, next);
            return Task.FromResult(result);
        }

        private static void MoveOn(IJobExecutionContext context, ITrigger next)
        {
            if (next != null)
            {
                context.Scheduler.RescheduleJob(context.Trigger.Key, next).GetAwaiter().GetResult();
            }
        }

        // A job whose schedule needs several triggers is stored with one one-time trigger (RecurrenceTriggers.BuildOne):
        // after each run the trigger is moved to the schedule's next fire time.
        private static ITrigger NextTrigger(IJobExecutionContext context)
        {
            // BuildOne's one-time trigger of a recurring schedule (a one-time schedule has RepeatEvery 0)
            ISimpleTrigger fired = context.Trigger as ISimpleTrigger;
            string recurrenceJson = context.JobDetail.JobDataMap.GetString(Scheduler.RECURRENCE_KEY);
            if (fired == null || fired.RepeatCount != 0 || string.IsNullOrEmpty(recurrenceJson))
            {
                return null;
            }

            Recurrence recurrence = Recurrence.FromJson(recurrenceJson);
            if (recurrence.RepeatEvery <= 0)
            {
                return null;
            }

            DateTimeOffset after = context.ScheduledFireTimeUtc.HasValue && context.ScheduledFireTimeUtc.Value > DateTimeOffset.UtcNow
                ? context.ScheduledFireTimeUtc.Value : DateTimeOffset.UtcNow;
            return RecurrenceTriggers.Next(context.JobDetail.Key, recurrence, after, context.Trigger.EndTimeUtc);
        }
    }
}
