/*
 * Wraps a report scheduler so that report jobs for a user can be added, updated, removed, listed,
 * enabled and disabled. The constructor builds the scheduler once, and each public method then
 * hands its call to it. Most methods first run a permission check against the calling thread's
 * session. Initialize, Start and Stop accept only an impersonating session, while job calls use
 * the user-based check. Loaded jobs have their recurrence dates turned to local time before they
 * are returned as two index-matched lists.
 */
using System.Collections.Generic;
using System.Linq;

using SelraNia.Common.Config;
using SelraNia.Shared.JobScheduler;
using SelraNia.Common.Logging;
using SelraNia.Server.Logic;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Server.Jobs;
using SelraNia.Common.Types;
using SelraNia.Shared.Resources;
using SelraNia.Shared.JobScheduler.Recurrences;
using System;
using SelraNia.Common.JobScheduler;

namespace SelraNia.Reporting.Server.Logic
{
    public class ReportSchedulerLogic
    {
        /// <summary>
        /// Shared by every method; assigned only in the constructor, so all calls on one instance
        /// reach the same scheduler.
        /// </summary>
        private readonly Scheduler _scheduler;

        public ReportSchedulerLogic()
        {
            _scheduler = SchedulerFactory.CreateScheduler(GlobalSettings.DBS.SelraNia, SchedulerType.Reports);
            // When the first scheduler reports a table prefix other than the expected one, a
            // second scheduler is built and its prefix is only logged. A second mismatch is not
            // rejected.
            if (_scheduler.TablePrefix != "QRTZ_SR_")
            {
                Log.GetLog().Error("Table prefix not match! Try again...");
                _scheduler = SchedulerFactory.CreateScheduler(GlobalSettings.DBS.SelraNia, SchedulerType.Reports);
                Log.GetLog().DebugFormat("Table prefix is {0}", _scheduler.TablePrefix);
            }
        }

        public void Initialize()
        {
            // Initialize, Start and Stop need an impersonating session and throw "Insufficient
            // permissions." for any other caller, before the scheduler is touched.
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

        public void Add(ReportDetails reportDetails)
        {
            // The check uses the owner of the job carried in the details. The check never reads
            // its second argument, so only the user id decides the result.
            CheckReadPermissions(reportDetails.ReportJob.UserId, reportDetails.ReportJob.EntityId);

            // The recurrence in the details is passed through Recurrence.CreateFrom before it is
            // handed to the scheduler, as in Update.
            _scheduler.Add(reportDetails.ReportJob, Recurrence.CreateFrom(reportDetails.Recurrence));
        }

        public void Update(ReportDetails reportDetails)
        {
            CheckReadPermissions(reportDetails.ReportJob.UserId, reportDetails.ReportJob.EntityId);

            _scheduler.Update<ScheduledReportJob>(reportDetails.ReportJob, Recurrence.CreateFrom(reportDetails.Recurrence));
        }

        public void Remove(ReportDetails job)
        {
            CheckReadPermissions(job.ReportJob.UserId, job.ReportJob.EntityId);

            _scheduler.Remove(job.ReportJob);
        }

        public ScheduledReportJobWrapper LoadAllUserReportJobs(long userId)
        {
            Log.GetLog().Debug(string.Format("Entering LoadAllUserReportJobs, userID: {0}", userId));            
            // A report id of 0 is passed because the check does not use it; only the user id
            // matters here.
            CheckReadPermissions(userId, 0);
            var jobs = _scheduler.LoadEntityJobs<ScheduledReportJob>(userId);
            // Recurrences and ReportJobs are filled in step, so entry i of one list belongs to
            // entry i of the other.
            var result = new ScheduledReportJobWrapper { Recurrences = new List<Recurrence>(), ReportJobs = new List<ScheduledReportJob>()};
            foreach (var job in jobs)
            {
                // Dates are changed in place on the loaded recurrence. The end date is converted
                // only when one is set, so an open-ended recurrence keeps its marker value.
                job.Recurrence.StartDate = job.Recurrence.StartDate.ToLocalTime();
                if (!job.Recurrence.HasNoEndDate())
                {
                    job.Recurrence.EndDate = job.Recurrence.EndDate.ToLocalTime();
                }

                result.Recurrences.Add(job.Recurrence);
                // The as cast yields null for a job that is not a ScheduledReportJob, and that
                // null is added to keep the two lists aligned.
                result.ReportJobs.Add(job.Job as ScheduledReportJob);
            }

            return result;
        }

        public ScheduledReportJobWrapper LoadReportJobs(long userId, long reportId)
        {
            CheckReadPermissions(userId, reportId);
            var jobs = _scheduler.LoadEntityJobs<ScheduledReportJob>(userId, reportId);
            var result = new ScheduledReportJobWrapper { Recurrences = new List<Recurrence>(), ReportJobs = new List<ScheduledReportJob>() };
            foreach (var scheduledJob in jobs)
            {
                scheduledJob.Recurrence.StartDate = scheduledJob.Recurrence.StartDate.ToLocalTime();
                if (!scheduledJob.Recurrence.HasNoEndDate())
                {
                    scheduledJob.Recurrence.EndDate = scheduledJob.Recurrence.EndDate.ToLocalTime();
                }
                result.Recurrences.Add(scheduledJob.Recurrence);
                result.ReportJobs.Add(scheduledJob.Job as ScheduledReportJob);
            }

            return result;
        }

        public void RemoveReportJobs(long userId, long reportId)
        {
            CheckReadPermissions(userId, reportId);

            _scheduler.RemoveEntityJobs<ScheduledReportJob>(userId, reportId);
        }

        public void Enable(long userId, string jobName)
        {
            _scheduler.Enable<ScheduledReportJob>(userId, jobName);
        }

        public void Disable(long userId, string jobName)
        {
            _scheduler.Disable<ScheduledReportJob>(userId, jobName);
        }

        public string GetJobName(long userId, long reportId)
        {
            var jobs = _scheduler.LoadEntityJobs<ScheduledReportJob>(userId, reportId);
            // Exactly one job must exist for the user and report. No job and more than one job
            // each throw, with different messages.
            if (jobs.Count == 0)
            {
                throw new System.Exception(string.Format("Job not found for report #{0}.", reportId));
            }

            if (jobs.Count > 1)
            {
                throw new System.Exception(string.Format("Unexpected number {0} of jobs.", jobs.Count));
            }

            return jobs.First().Job.Name;
        }

        public void SaveCrossViewReportJob(ScheduledCrossViewReportJob job)
        {
            // Builds a weekly recurrence with one occurrence, so the job runs a single time about
            // two minutes from now.
            var recurrence = new WeeklyRecurrence
            {
                Enabled = true,
                Type = RecurrenceType.Weekly
            };
            DateTime d = DateTime.Now.ToLocalTime();
            // The weekday and date are both taken from this shifted value, so they stay
            // consistent. For example, Friday 23:59 plus two minutes gives Saturday 00:01, and
            // Saturday is used for both.
            var dateTimeAtServer = d.AddMinutes(2);
            recurrence.Weekdays = new List<DayOfWeek> { dateTimeAtServer.DayOfWeek };
            recurrence.RepeatEvery = 0;
            recurrence.Enabled = true;
            recurrence.EndDate = DateTime.MinValue;
            recurrence.Occurrences = 1;
            recurrence.StartTime = dateTimeAtServer.TimeOfDay; //server time
            recurrence.StartDate = dateTimeAtServer.Date; //server date

            _scheduler.Add(job, Recurrence.CreateFrom(recurrence));
        }

        public void RemoveReportJobs(long userID, string jobName)
        {
            _scheduler.Remove<ScheduledCrossViewReportJob>(userID, jobName);
        }

        public void Dispose()
        {
        }



        // A call of no user (the jobs host's transfer queue) or an impersonating one works on any user's jobs; a user
        // only on his own, or on those of one he acts for as a full manager (as GetReports lets him read their reports).
        private void CheckReadPermissions(long userId, long reportId)
        {
            CommonSessionInfo sessionInfo = CommonSessionInfo.GetThreadSession();
            // The check rejects a call only with a session, no impersonation, and a target user
            // who is a delegate but not one of the caller's own.
            if (sessionInfo != null && !sessionInfo.Impersonate
                && DashboardModal.Modal.IsDelegate(userId) && !DashboardModal.Modal.IsMyDelegate(userId))
            {
                ThrowInsufficientPermissionsException();
            }
        }

        private void CheckAdminPermissions()
        {
            CommonSessionInfo sessionInfo = CommonSessionInfo.GetThreadSession();
            // Only an impersonating session passes here. There is no separate branch for a call
            // without a session.
            if (!sessionInfo.Impersonate)
            {
                ThrowInsufficientPermissionsException();                
            }
        }

        private static void ThrowInsufficientPermissionsException()
        {            
            // Every permission failure in this class raises this same plain exception with one
            // message.
            throw new System.Exception("Insufficient permissions.");
        }
    }
}
