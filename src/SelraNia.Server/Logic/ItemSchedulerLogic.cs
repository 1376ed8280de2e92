/*
 * Wraps a single Quartz-backed scheduler, stored on the SelraNia database, to manage
 * ScheduledItemJob entries keyed by user, document and job name. The constructor creates the
 * scheduler, and every public method forwards to that same instance. Only Initialize, Start and
 * Stop check the calling thread's session first; adding, updating, removing, enabling, disabling
 * and loading jobs run without that check. LoadScheduledItemJob hands its dates back in local
 * time.
 */
using System;

using SelraNia.Common;
using SelraNia.Common.Config;
using SelraNia.Common.Logging;
using SelraNia.Common.Types;
using SelraNia.Server.Jobs;
using SelraNia.Shared.JobScheduler;

namespace SelraNia.Server.Logic
{
    public class ItemSchedulerLogic
    {
        /// <summary>
        /// Set only in the constructor and shared by every method below.
        /// </summary>
        private readonly Scheduler _scheduler;

        public ItemSchedulerLogic()
        {
            _scheduler = SchedulerFactory.CreateScheduler(GlobalSettings.DBS.SelraNia, SchedulerType.QUARTZ);

            // If the prefix is not the expected one, the scheduler is created one more time and
            // its prefix is only logged, so the second instance is kept whatever its prefix.
            if (_scheduler.TablePrefix != "QRTZ_RT_")
            {
                Log.GetLog().Error("Table prefix not match! Try again...");
                _scheduler = SchedulerFactory.CreateScheduler(GlobalSettings.DBS.SelraNia, SchedulerType.QUARTZ);
                Log.GetLog().DebugFormat("Table prefix is {0}", _scheduler.TablePrefix);
            }
        }

        #region AB methods

        public void Initialize()
        {
            // The permission check runs before the scheduler call, so a caller without rights gets
            // an exception and the scheduler is left untouched.
            CheckAdminPermissions();

            _scheduler.Initialize();
        }

        public void Start()
        {
            CheckAdminPermissions();

            _scheduler.Start();
        }

        public void Stop()
        {
            CheckAdminPermissions();

            _scheduler.Stop();
        }

        public void Add(ScheduledItemDetails scheduledItemDetails)
        {
            _scheduler.Add(scheduledItemDetails.ScheduledItemJob, scheduledItemDetails.Recurrence);
        }

        public void Update(ScheduledItemDetails scheduledItemDetails)
        {
            _scheduler.Update<ScheduledItemJob>(scheduledItemDetails.ScheduledItemJob, scheduledItemDetails.Recurrence);
        }

        public void Remove(ScheduledItemDetails job)
        {
            _scheduler.Remove(job.ScheduledItemJob);
        }

        public ScheduledItemDetails LoadScheduledItemJob(long userId, long docId, string jobName)
        {
            ScheduledItemDetails sid = null;

            // All jobs matching the user, document and name are loaded, but only the first one in
            // the returned list is used.
            var existingJobList = _scheduler.LoadEntityJobs<ScheduledItemJob>(userId, docId, jobName);

            if (existingJobList.Count > 0)
            {
                var existingJob = existingJobList[0];

                // Converts the loaded recurrence in place, so callers see local times rather than
                // the stored values.
                existingJob.Recurrence.StartDate = existingJob.Recurrence.StartDate.ToLocalTime();
                // The end date is converted only when the recurrence has one, leaving the
                // no-end-date value unchanged.
                if (!existingJob.Recurrence.HasNoEndDate())
                {
                    existingJob.Recurrence.EndDate = existingJob.Recurrence.EndDate.ToLocalTime();
                }

                // The `as` cast leaves ScheduledItemJob null if the stored job is of another type.
                sid = new ScheduledItemDetails
                    {
                        ScheduledItemJob = existingJob.Job as ScheduledItemJob,
                        Recurrence = existingJob.Recurrence
                    };
            }

            // Null when no matching job exists.
            return sid;
        }

        public void RemoveScheduledItemJob(long userId, long docId)
        {
            _scheduler.RemoveEntityJobs<ScheduledItemJob>(userId, docId);
        }

        public void Enable(long userId, string jobName)
        {
            _scheduler.Enable<ScheduledItemJob>(userId, jobName);
        }

        public void Disable(long userId, string jobName)
        {
            _scheduler.Disable<ScheduledItemJob>(userId, jobName);
        }

        public string GetJobName(long userId, long docId)
        {
            var jobs = _scheduler.LoadEntityJobs<ScheduledItemJob>(userId, docId);
            
            // Exactly one job per user and document is required: zero or several jobs both throw
            // instead of picking one.
            if (jobs.Count == 0)
            {
                throw new Exception($"Job not found for doc #{docId}.");
            }
            if (jobs.Count > 1)
            {
                throw new Exception($"Unexpected number {jobs.Count} of jobs.");
            }

            return jobs[0].Job.Name;
        }

        #endregion AB methods

        #region Private methods

        private void CheckAdminPermissions()
        {
            var session = CommonSessionInfo.GetThreadSession();
            // Passes only when the thread's session is impersonating; otherwise a plain Exception
            // is thrown.
            if (!session.Impersonate)
            {
                ThrowInsufficientPermissionsException();
            }
        }

        private static void ThrowInsufficientPermissionsException()
        {
            throw new Exception("Insufficient permissions.");
        }

        #endregion Private methods
    }
}
