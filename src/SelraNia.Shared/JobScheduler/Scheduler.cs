/*
 * Wraps one Quartz scheduler behind blocking calls. GetQuartz builds it from CreateProperties on
 * first use or after a shutdown, and every Quartz task goes through Run. Add stores a Job as a job
 * detail whose data map holds the job's values as invariant strings, its type name and its
 * recurrence JSON, with at most one trigger. All other job calls find jobs through FindJobs.
 * LoadJobs rebuilds them by reflection and reads paused triggers as disabled.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

using Quartz;
using Quartz.Impl;
using Quartz.Impl.Matchers;
using Quartz.Spi;
using SelraNia.Common.JobScheduler;
using SelraNia.Common.Logging;
using SelraNia.Server.AdminConsole;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Shared.JobScheduler.Recurrences;
using SelraNia.Shared.Web.Common.Entities;

namespace SelraNia.Shared.JobScheduler
{
    /// <summary>
    /// Schedules SelraNia jobs on a Quartz scheduler whose job store is the Quartz tables with TablePrefix
    /// (AdoJobStore on SQL Server), or memory when there is no connection string. Jobs are kept under the
    /// group "EntityName-SubDomainId-UserId-EntityId"; their data, type and recurrence are in the job data map.
    /// </summary>
    public class Scheduler
    {
        /// <summary>
        /// Reserved data-map keys. Add writes them after the job's own data, so they win over job
        /// values with the same key, and ToDictionary strips them before a job loads its data.
        /// </summary>
        internal const string JOB_TYPE_KEY = "SelraNia.JobType";
        internal const string RECURRENCE_KEY = "SelraNia.Recurrence";

        private static readonly object _lock = new object();

        private readonly string _connectionString;
        private readonly string _schedulerName;
        /// <summary>
        /// Null until GetQuartz first runs and again after Stop; read without the lock on
        /// GetQuartz's fast path.
        /// </summary>
        private IScheduler _quartz;

        public string TablePrefix { get; private set; }

        public string ConnectionString
        {
            get { return _connectionString; }
        }

        public Scheduler(string connectionString, string tablePrefix, string schedulerName)
        {
            _connectionString = connectionString;
            TablePrefix = tablePrefix;
            _schedulerName = schedulerName;
        }

        #region Control

        /// <summary>
        /// Creates the Quartz instance without starting it, so jobs can be stored and read while no
        /// trigger fires.
        /// </summary>
        public void Initialize()
        {
            GetQuartz();
        }

        public void Start()
        {
            IScheduler quartz = GetQuartz();
            try
            {
                Run(() => quartz.Start());
            }
            catch
            {
                // a start that failed (the database not ready) leaves no half-started instance: the next Start makes a new one
                Stop();
                throw;
            }
        }

        public void Stop()
        {
            lock (_lock)
            {
                IScheduler quartz = _quartz;
                if (quartz != null && !quartz.IsShutdown)
                {
                    Run(() => quartz.Shutdown(true));
                }

                _quartz = null;
            }
        }

        #endregion

        #region Jobs

        /// <summary>
        /// Stores the job under a key of its name and group, replacing any job with that key; a
        /// null job or recurrence throws before anything is changed.
        /// </summary>
        public void Add(Job job, Recurrence recurrence)
        {
            if (job == null)
            {
                throw new ArgumentNullException("job");
            }

            if (recurrence == null)
            {
                throw new ArgumentNullException("recurrence");
            }

            if (string.IsNullOrEmpty(job.Name))
            {
                // For example EntityName "Report" gives "Report_" plus 32 hex digits; without an
                // EntityName the job's class name is used.
                job.Name = (string.IsNullOrEmpty(job.EntityName) ? job.GetType().Name : job.EntityName) + "_" + Guid.NewGuid().ToString("N");
            }

            IScheduler quartz = GetQuartz();
            // Set before GetGroup, whose second part is the sub-domain.
            job.SubDomainId = GetCreatorSubDomainId(job);
            JobKey key = new JobKey(job.Name, GetGroup(job));

            JobDataMap map = new JobDataMap();
            foreach (DictionaryEntry entry in job.GetData())
            {
                // The ADO store runs with useProperties, so every value becomes a string: null
                // gives an empty string and a DateTime its round-trip text.
                map.Put(Convert.ToString(entry.Key, CultureInfo.InvariantCulture), ToStoredString(entry.Value));
            }

            map.Put(JOB_TYPE_KEY, job.GetType().AssemblyQualifiedName);
            map.Put(RECURRENCE_KEY, Recurrence.ToJson(recurrence));

            // BuildOne may return null; the job is then stored with no trigger.
            ITrigger trigger = RecurrenceTriggers.BuildOne(key, recurrence);
            List<ITrigger> triggers = trigger == null ? new List<ITrigger>() : new List<ITrigger> { trigger };

            IJobDetail detail = JobBuilder.Create<QuartzJobRunner>()
                .WithIdentity(key)
                .WithDescription(job.EntityName)
                .UsingJobData(map)
                .StoreDurably(triggers.Count == 0)
                .RequestRecovery(false)
                .Build();

            // Removes the old job with this key and its triggers first; a missing key only yields
            // false.
            Run(() => quartz.DeleteJob(key));
            if (triggers.Count > 0)
            {
                Run(() => quartz.ScheduleJob(detail, triggers, true));
            }
            else
            {
                Run(() => quartz.AddJob(detail, true));
            }

            if (!job.Enabled || !recurrence.Enabled)
            {
                // Pausing after storing leaves the triggers in the paused state that LoadJobs
                // reads back as Enabled false.
                Run(() => quartz.PauseJob(key));
            }
        }

        /// <summary>
        /// Deletes every stored job of type T or a subtype that matches by name, or without a name
        /// by user and entity, then adds the job anew. For example an unnamed job with UserId 7 and
        /// EntityId 12 removes all T jobs of user 7 and entity 12, whatever their group.
        /// </summary>
        public void Update<T>(Job job, Recurrence recurrence) where T : Job
        {
            if (job == null)
            {
                throw new ArgumentNullException("job");
            }

            if (!string.IsNullOrEmpty(job.Name))
            {
                DeleteJobs(FindJobs(typeof(T), null, null, job.Name));
            }
            else
            {
                DeleteJobs(FindJobs(typeof(T), job.UserId, job.EntityId, null));
            }

            Add(job, recurrence);
        }

        /// <summary>
        /// Matches on the job's runtime type, so jobs stored as its subtypes are removed too; the
        /// name, when set, takes the place of user and entity.
        /// </summary>
        public void Remove(Job job)
        {
            if (job == null)
            {
                throw new ArgumentNullException("job");
            }

            if (!string.IsNullOrEmpty(job.Name))
            {
                DeleteJobs(FindJobs(job.GetType(), null, null, job.Name));
            }
            else
            {
                DeleteJobs(FindJobs(job.GetType(), job.UserId, job.EntityId, null));
            }
        }

        public void Remove<T>(long userId, string jobName) where T : Job
        {
            DeleteJobs(FindJobs(typeof(T), userId, null, jobName));
        }

        public void RemoveEntityJobs<T>(long userId) where T : Job
        {
            DeleteJobs(FindJobs(typeof(T), userId, null, null));
        }

        public void RemoveEntityJobs<T>(long userId, long entityId) where T : Job
        {
            DeleteJobs(FindJobs(typeof(T), userId, entityId, null));
        }

        public List<ScheduledJob> LoadEntityJobs<T>(long userId) where T : Job
        {
            return LoadJobs(FindJobs(typeof(T), userId, null, null));
        }

        public List<ScheduledJob> LoadEntityJobs<T>(long userId, long entityId) where T : Job
        {
            return LoadJobs(FindJobs(typeof(T), userId, entityId, null));
        }

        public List<ScheduledJob> LoadEntityJobs<T>(long userId, long entityId, string jobName) where T : Job
        {
            // A null or empty name falls back to all jobs of the entity rather than matching none.
            if (string.IsNullOrEmpty(jobName))
            {
                return LoadEntityJobs<T>(userId, entityId);
            }

            return LoadJobs(FindJobs(typeof(T), userId, entityId, jobName));
        }

        /// <summary>
        /// Stores ENABLED_KEY as True in each matching detail, then resumes its triggers; a null
        /// jobName enables every T job of the user.
        /// </summary>
        public void Enable<T>(long userId, string jobName) where T : Job
        {
            IScheduler quartz = GetQuartz();
            foreach (IJobDetail detail in FindJobs(typeof(T), userId, null, jobName))
            {
                detail.JobDataMap.Put(Job.ENABLED_KEY, bool.TrueString);
                // The third argument lets a non-durable detail, as Add stores a job that has a
                // trigger, be stored again; Quartz otherwise rejects a non-durable job added this
                // way.
                Run(() => quartz.AddJob(detail, true, true));
                Run(() => quartz.ResumeJob(detail.Key));
            }
        }

        public void Disable<T>(long userId, string jobName) where T : Job
        {
            IScheduler quartz = GetQuartz();
            foreach (IJobDetail detail in FindJobs(typeof(T), userId, null, jobName))
            {
                detail.JobDataMap.Put(Job.ENABLED_KEY, bool.FalseString);
                Run(() => quartz.AddJob(detail, true, true));
                // PauseJob pauses each of the job's triggers, which is what LoadJobs reads as
                // disabled.
                Run(() => quartz.PauseJob(detail.Key));
            }
        }

        #endregion

        #region Private

        /// <summary>
        /// The sub-domain of the job's creator (the trigger group's second part, by which SearchScheduledItems shows the
        /// admin console a sub-domain's jobs): the creator's, the main licence's for a user of the main domain (-1), as
        /// Broadcaster reads it. The creator is CreatorId, else UserId, else the user of the request. The job's own value
        /// stays when the creator can't be read.
        /// </summary>
        private static long GetCreatorSubDomainId(Job job)
        {
            try
            {
                // For example CreatorId 0 and UserId 42 read principal 42; with both 0 or less the
                // request's principal is read.
                long creatorId = job.CreatorId > 0 ? job.CreatorId : job.UserId;
                PrincipalItem creator = creatorId > 0 ? DashboardModal.Modal.GetPrincipal(creatorId) : PrincipalInfo.GetPrincipal();
                long subDomainId = creator.SubDomainID;
                if (subDomainId == -1)
                {
                    subDomainId = AdminModal.LicenseLogic.License.SubDomainID;
                }

                return subDomainId;
            }
            catch (Exception ex)
            {
                Log.ServerLog.Error("Scheduler: the sub-domain of job " + job.Name + "'s creator could not be read", ex);
                return job.SubDomainId;
            }
        }

        internal static string GetGroup(Job job)
        {
            // For example EntityName "Task-List", SubDomainId 3, UserId 42 and EntityId 9 give
            // "Task_List-3-42-9"; dashes in the entity name become underscores.
            return string.Format(CultureInfo.InvariantCulture, "{0}-{1}-{2}-{3}",
                string.IsNullOrEmpty(job.EntityName) ? job.GetType().Name : job.EntityName.Replace("-", "_"),
                job.SubDomainId, job.UserId, job.EntityId);
        }

        /// <summary>
        /// The invariant culture keeps stored numbers the same on every server culture: 1.5 is
        /// stored as "1.5", not "1,5".
        /// </summary>
        private static string ToStoredString(object value)
        {
            if (value == null)
            {
                return string.Empty;
            }

            if (value is DateTime)
            {
                // The "o" format keeps the fractions of a second and the Kind marker, so the value
                // reads back exactly.
                return ((DateTime)value).ToString("o", CultureInfo.InvariantCulture);
            }

            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Scans every job key in every group, so its cost grows with all stored jobs. A null
        /// argument matches anything, and the name is tested first so that keys with another name
        /// need no detail read. A subtype of jobType matches, and a stored type that cannot be
        /// resolved is skipped.
        /// </summary>
        private List<IJobDetail> FindJobs(Type jobType, long? userId, long? entityId, string jobName)
        {
            IScheduler quartz = GetQuartz();
            var result = new List<IJobDetail>();
            IReadOnlyCollection<JobKey> keys = Run(() => quartz.GetJobKeys(GroupMatcher<JobKey>.AnyGroup()));
            foreach (JobKey key in keys)
            {
                if (jobName != null && key.Name != jobName)
                {
                    continue;
                }

                IJobDetail detail = Run(() => quartz.GetJobDetail(key));
                if (detail == null)
                {
                    continue;
                }

                Type storedType = ResolveType(detail.JobDataMap.GetString(JOB_TYPE_KEY));
                if (storedType == null || !jobType.IsAssignableFrom(storedType))
                {
                    continue;
                }

                // ReadLong gives 0 for a missing or unparsable value, so userId 0 matches such
                // jobs.
                if (userId.HasValue && ReadLong(detail.JobDataMap, Job.USER_ID_KEY) != userId.Value)
                {
                    continue;
                }

                if (entityId.HasValue && ReadLong(detail.JobDataMap, Job.ENTITY_ID_KEY) != entityId.Value)
                {
                    continue;
                }

                result.Add(detail);
            }

            return result;
        }

        private void DeleteJobs(IEnumerable<IJobDetail> details)
        {
            IScheduler quartz = GetQuartz();
            foreach (IJobDetail detail in details)
            {
                Run(() => quartz.DeleteJob(detail.Key));
            }
        }

        /// <summary>
        /// Rebuilds each detail into a Job and its Recurrence. Details whose type can't be created
        /// are skipped, and a missing recurrence gives null.
        /// </summary>
        private List<ScheduledJob> LoadJobs(IEnumerable<IJobDetail> details)
        {
            IScheduler quartz = GetQuartz();
            var result = new List<ScheduledJob>();
            foreach (IJobDetail detail in details)
            {
                Job job = CreateJob(detail);
                if (job == null)
                {
                    continue;
                }

                string recurrenceJson = detail.JobDataMap.GetString(RECURRENCE_KEY);
                Recurrence recurrence = string.IsNullOrEmpty(recurrenceJson) ? null : Recurrence.FromJson(recurrenceJson);

                IReadOnlyCollection<ITrigger> triggers = Run(() => quartz.GetTriggersOfJob(detail.Key));
                // Count > 0 is needed because All is true on an empty collection, which would make
                // a trigger-less durable job read as paused.
                bool paused = triggers.Count > 0 && triggers.All(t => Run(() => quartz.GetTriggerState(t.Key)) == TriggerState.Paused);
                if (paused)
                {
                    job.Enabled = false;
                }

                if (recurrence != null)
                {
                    // The recurrence's flag follows the job, so both read false for a paused job
                    // even if it was stored enabled.
                    recurrence.Enabled = job.Enabled;
                    recurrence.ToUniversalDates();
                }

                result.Add(new ScheduledJob(job, recurrence));
            }

            return result;
        }

        internal static Job CreateJob(IJobDetail detail)
        {
            Type type = ResolveType(detail.JobDataMap.GetString(JOB_TYPE_KEY));
            if (type == null || type.IsAbstract || !typeof(Job).IsAssignableFrom(type))
            {
                return null;
            }

            // The second argument allows a non-public parameterless constructor; the job then
            // loads its data with the reserved keys removed.
            var job = (Job)Activator.CreateInstance(type, true);
            job.Load(ToDictionary(detail.JobDataMap));
            job.Name = detail.Key.Name;
            return job;
        }

        internal static IDictionary ToDictionary(JobDataMap map)
        {
            var data = new Hashtable();
            foreach (KeyValuePair<string, object> pair in map)
            {
                if (pair.Key != JOB_TYPE_KEY && pair.Key != RECURRENCE_KEY)
                {
                    data[pair.Key] = pair.Value;
                }
            }

            return data;
        }

        /// <summary>
        /// Tries the stored assembly-qualified name first. When that fails, the part before the
        /// first comma is looked up in each loaded assembly and the first match wins. For example
        /// "Ns.SomeJob, SomeAssembly" falls back to "Ns.SomeJob".
        /// </summary>
        internal static Type ResolveType(string typeName)
        {
            if (string.IsNullOrEmpty(typeName))
            {
                return null;
            }

            Type type = Type.GetType(typeName, false);
            if (type == null)
            {
                string shortName = typeName.Split(',')[0].Trim();
                foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    type = assembly.GetType(shortName, false);
                    if (type != null)
                    {
                        break;
                    }
                }
            }

            return type;
        }

        private static long ReadLong(JobDataMap map, string key)
        {
            long value;
            // A missing key, empty text or non-integer text all give 0.
            string text = map.ContainsKey(key) ? Convert.ToString(map[key], CultureInfo.InvariantCulture) : null;
            return long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : 0;
        }

        private IScheduler GetQuartz()
        {
            // Unlocked fast path for a live instance; the check is repeated under the lock because
            // another thread may have built one meanwhile.
            IScheduler quartz = _quartz;
            if (quartz != null && !quartz.IsShutdown)
            {
                return quartz;
            }

            lock (_lock)
            {
                if (_quartz == null || _quartz.IsShutdown)
                {
                    var factory = new StdSchedulerFactory(CreateProperties());
                    _quartz = Run(() => factory.GetScheduler());
                }

                return _quartz;
            }
        }

        /// <summary>
        /// AUTO lets Quartz make the instance id, and five worker threads run jobs at once. Without
        /// a connection string jobs live in RAM and are lost on shutdown.
        /// </summary>
        private NameValueCollection CreateProperties()
        {
            var properties = new NameValueCollection();
            properties["quartz.scheduler.instanceName"] = _schedulerName;
            properties["quartz.scheduler.instanceId"] = "AUTO";
            properties["quartz.threadPool.type"] = "Quartz.Simpl.DefaultThreadPool, Quartz";
            properties["quartz.threadPool.maxConcurrency"] = "5";

            if (string.IsNullOrEmpty(_connectionString))
            {
                properties["quartz.jobStore.type"] = "Quartz.Simpl.RAMJobStore, Quartz";
            }
            else
            {
                properties["quartz.jobStore.type"] = "Quartz.Impl.AdoJobStore.JobStoreTX, Quartz";
                properties["quartz.jobStore.driverDelegateType"] = "Quartz.Impl.AdoJobStore.SqlServerDelegate, Quartz";
                properties["quartz.jobStore.tablePrefix"] = TablePrefix;
                // useProperties requires every JobDataMap value to be a string, which is why Add
                // converts each value.
                properties["quartz.jobStore.useProperties"] = "true";
                properties["quartz.jobStore.dataSource"] = "default";
                // 60000 ms: a trigger up to 60 seconds late still fires normally; a later one gets
                // its misfire handling.
                properties["quartz.jobStore.misfireThreshold"] = "60000";
                properties["quartz.dataSource.default.connectionString"] = _connectionString;
                properties["quartz.dataSource.default.provider"] = "SqlServer";
                properties["quartz.serializer.type"] = "binary";
            }

            return properties;
        }

        /// <summary>
        /// Runs the Quartz call on the thread pool and blocks until it ends, so the wait can't
        /// deadlock on the caller's synchronization context. GetResult rethrows the task's own
        /// exception, not an AggregateException.
        /// </summary>
        private static void Run(Func<Task> action)
        {
            Task.Run(action).GetAwaiter().GetResult();
        }

        private static TResult Run<TResult>(Func<Task<TResult>> action)
        {
            return Task.Run(action).GetAwaiter().GetResult();
        }

        #endregion
    }
}
