/*
 * Wraps a single scheduler for recurring documents. The singleton creates the scheduler over the
 * main database, and Initialize, Start and Stop are allowed only for impersonating sessions. The
 * entity methods turn a document data set into a RecurrentItemJob named after the document's
 * Reference, so later Remove, Enable and Disable calls can find it by user id and that name.
 * Loading reads the jobs back and hides other users' private documents.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using SelraNia.Common.ClientDataSets;
using SelraNia.Common.Config;
using SelraNia.Common.JobScheduler;
using SelraNia.Common.Logging;
using SelraNia.Common.Types;
using SelraNia.Shared.JobScheduler;
using SelraNia.Server.Jobs;

namespace SelraNia.Server.Logic
{
    public class SchedulerLogic
    {
        #region Singleton Instance

        private SchedulerLogic()
        {
            _scheduler = SchedulerFactory.CreateScheduler(GlobalSettings.DBS.SelraNia, SchedulerType.NCrcon);
            // If the created scheduler's table prefix is not QRTZ_RT_, one more scheduler is
            // created and its prefix logged. The second one is kept whatever its prefix.
            if (_scheduler.TablePrefix != "QRTZ_RT_")
            {
                Log.GetLog().Error("Table prefix not match! Try again...");
                _scheduler = SchedulerFactory.CreateScheduler(GlobalSettings.DBS.SelraNia, SchedulerType.NCrcon);
                Log.GetLog().DebugFormat("Table prefix is {0}", _scheduler.TablePrefix);
            }
        }

        public static SchedulerLogic Instance
        {
            get { return _instance; }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private static readonly SchedulerLogic _instance = new SchedulerLogic();

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly Scheduler _scheduler;

        #endregion

        #region Scheduler control

        public void Initialize()
        {
            // The permission check runs before any scheduler call, so a session without
            // Impersonate gets an exception and the scheduler is left untouched.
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

        #endregion

        #region Entities scheduling

        public void Add(CDocDataSet data, Recurrence recurrence)
        {
            CommonSessionInfo info = CommonSessionInfo.GetThreadSession();
            // The session's AccountID becomes the job's user id, and its UserID becomes the
            // delegate id.
            RecurrentItemJob job = CreateJob(info.AccountID, info.UserID, data, recurrence);

            _scheduler.Add(job, recurrence);
        }

        public void Update(CDocDataSet data, Recurrence recurrence)
        {
            CommonSessionInfo info = CommonSessionInfo.GetThreadSession();
            RecurrentItemJob job = CreateJob(info.AccountID, info.UserID, data, Recurrence.CreateFrom(recurrence));

            _scheduler.Update<RecurrentItemJob>(job, recurrence);
        }

        public void Remove(long userId, string jobName)
        {
            CommonSessionInfo info = CommonSessionInfo.GetThreadSession();
            _scheduler.Remove<RecurrentItemJob>(userId, jobName);
        }

        /// <summary>
        /// userId selects whose jobs are loaded, while info.UserID decides which private items the
        /// caller may see.
        /// </summary>
        public List<ScheduledItem> LoadRecurrentItemJobs(long userId, SessionInfo info)
        {
            List<ScheduledJob> jobs = _scheduler.LoadEntityJobs<RecurrentItemJob>(userId);
            var result = new List<ScheduledItem>(jobs.Count);

            foreach (ScheduledJob job in jobs)
            {
                var item = new ScheduledItem();
                item.Recurrence = job.Recurrence.ToCRecurrence();
                // ReadItemData returns the data set stored by WriteItemData in CreateJob. An item
                // is kept when its primary doc is public or was created by the caller, so other
                // users' public items still appear.
                item.ItemData = (job.Job as RecurrentItemJob).ReadItemData();
                //private documents of other users are skipped.
                if (item.ItemData.PrimaryDoc.DelegatePrivacy == (int)DelegatePrivacy.Public
					|| item.ItemData.PrimaryDoc.CreatedBy == info.UserID)
				{
					result.Add(item);
				}
            }

            return result;
        }

        public void RemoveRecurrentItemJobs(long userId)
        {
            _scheduler.RemoveEntityJobs<RecurrentItemJob>(userId);
        }

        public void Enable(long userId, string jobName)
        {
            _scheduler.Enable<RecurrentItemJob>(userId, jobName);
        }

        public void Disable(long userId, string jobName)
        {
            _scheduler.Disable<RecurrentItemJob>(userId, jobName);
        }

        #endregion

        private void CheckAdminPermissions()
        {
            CommonSessionInfo info = CommonSessionInfo.GetThreadSession();
            // Impersonate is the only flag checked, so ordinary user sessions fail here.
            if (!info.Impersonate)
                ThrowInsufficientPermissionsException();
        }

        private static void ThrowInsufficientPermissionsException()
        {
            throw new Exception("Insufficient permissions.");
        }

        /// <summary>
        /// The whole data set is stored in the job through WriteItemData so LoadRecurrentItemJobs
        /// can read it back.
        /// </summary>
        private static RecurrentItemJob CreateJob(long userId, long delegateId, CDocDataSet data, Recurrence recurrence)
        {
            var job = new RecurrentItemJob( userId, delegateId, data.PrimaryDoc.DocID);
            job.Name = data.PrimaryDoc.Reference;
            job.WriteItemData(data);
            return job;
        }
    }
}
