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
            DateTime? nextFireTimeUtc = context.NextFireTimeUtc.HasValue ? context.NextFireTimeUtc.Value.UtcDateTime : (DateTime?)null;

            bool result;
            try
            {
                result = job.Execute(context.JobDetail.Key.Name, data, nextFireTimeUtc);
            }
            catch (Exception ex)
            {
                throw new JobExecutionException(ex, false);
            }

            context.Result = result;
            return Task.FromResult(result);
        }
    }
}
