/*
 * Records feature-usage events with the caller's principal and IDs for the client and server
 * versions, and reads usage reports back through FeatureCommands. A single shared instance holds a
 * queue of FeatureInfo entries that a periodic timer drains into FeatureCommands, either when the
 * server is idle or when the queue grows past a limit. The detailed LogFeatureUsage overloads
 * build the entry and write it right away instead of queueing it. Version rows are cached in a
 * dictionary keyed by version string, which is loaded from ABVersions on first use and extended by
 * inserting versions it has not seen.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Threading;
using SelraNia.Common.Logging;
using SelraNia.Common.Types;
using SelraNia.Server.Data;
using static SelraNia.Server.Data.Dashboard.SettingsModal;
using NPoco;
using System.Security.Principal;
using SelraNia.Server.Logic.PrincipalValidators;
using SelraNia.Server.Utilities;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using System.Linq.Expressions;
using Newtonsoft.Json;


namespace SelraNia.Server.Logic
{
	public class FeatureLogic
	{
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private static readonly FeatureLogic _instance = new FeatureLogic();

		/// <summary>
		/// Pending entries for the timer; Enqueue and Dequeue lock on this queue itself.
		/// </summary>
		private readonly Queue<FeatureInfo> _queue;

		private readonly int _idleThreadCount;

		private readonly int _maxQueueLength;

		private readonly int _period;

		private readonly Timer _timer;

		/// <summary>
		/// Set while a timer tick is draining, so an overlapping tick returns without doing
		/// anything.
		/// </summary>
		private bool _busy;
        /// <summary>
        /// Maps a "Major.Minor.Build.Revision" key to its ABVersions VersionID and is guarded by
        /// locking on itself.
        /// </summary>
        private Dictionary<string, long> VersionsDic = new Dictionary<string, long>();


		/// <summary>
		/// Loads every ABVersions row into the cache; a later row with the same key overwrites an
		/// earlier one.
		/// </summary>
		private void FullVersionsDic()
        {
            string sql = @"
			SELECT 
				*
			FROM ABVersions
";
            Database db = BaseModal.GetStaticDB();
            List<SelraNia.Shared.Web.Common.Entities.TopSql.ABVersion> versions = db.Fetch<SelraNia.Shared.Web.Common.Entities.TopSql.ABVersion>(sql);
            versions.ForEach(i =>
            {
                string key = GetVersionKey(i);
                VersionsDic[key] = i.VersionID;
            });
        }
        /// <summary>
        /// Returns the cached ID for the version, loading the cache first if it is empty. A version
        /// not in the cache is inserted as a new row and its ID is cached, so each distinct key is
        /// inserted only once by this instance. The lock keeps two threads from both inserting the
        /// same version.
        /// </summary>
        private long GetVersionID(Version version)
        {
            long versionId = -1;

            lock (VersionsDic)
            {
                if (VersionsDic.Count == 0)
                {
                    FullVersionsDic();
                }
                string key = GetVersionKey(version);
                if (VersionsDic.ContainsKey(key))
                {
                    versionId = VersionsDic[key];
                    return versionId;
                }
                else
                {
                    versionId = InsertVersionID(version);
                    VersionsDic[key] = versionId;
                }

            }

            return versionId;

        }
        /// <summary>
        /// Returns the VersionID read back from the entity after Insert.
        /// </summary>
        private long InsertVersionID(Version version)
        {
            var newVer = new SelraNia.Shared.Web.Common.Entities.TopSql.ABVersion
            {
                Major = version.Major,
                Minor = version.Minor,
                Build = version.Build,
                Revision = version.Revision
            };
            Database db = BaseModal.GetStaticDB();
            db.Insert(newVer);
            return newVer.VersionID;
        }
        private string GetVersionKey(SelraNia.Shared.Web.Common.Entities.TopSql.ABVersion version) =>
          $"{version.Major}.{version.Minor}.{version.Build}.{version.Revision}";
        private string GetVersionKey(Version version) =>
           $"{version.Major}.{version.Minor}.{version.Build}.{version.Revision}";


		public static FeatureLogic Instance => _instance;

		/// <summary>
		/// Settings default to 10 idle threads, a queue length of 100 and a 60000 ms period. The
		/// timer's first tick comes one period after construction. The current Windows identity is
		/// passed as timer state so that ticks can run under it.
		/// </summary>
		private FeatureLogic()
		{
			_queue = new Queue<FeatureInfo>();
			_idleThreadCount = Modal.GetServerSettings("FeatureUsageIdleThreads", 10);
			_maxQueueLength = Modal.GetServerSettings("FeatureUsageQueueLength", 100);
			_period = Modal.GetServerSettings("FeatureUsageTimerPeriod", 60000);
			System.Security.Principal.WindowsIdentity identity = System.Security.Principal.WindowsIdentity.GetCurrent();
			_timer = new Timer(TimerProc, identity, _period, _period);
		}

		/// <summary>
		/// The only public path into the queue; these entries are written later by the timer, not
		/// now.
		/// </summary>
		public void LogFeatureUsage(FeatureInfo info)
		{
			EnqueueFeature(info);
		}

		public void LogFeatureUsage(FeatureCode featureCode)
		{
			LogFeatureUsage(featureCode, (string)null, (string)null);
		}

		public void LogFeatureUsage(FeatureCode featureCode, DateTime usageDate)
		{
			LogFeatureUsage(featureCode, usageDate, (string)null, (string)null);
		}

		public void LogFeatureUsage(FeatureCode featureCode, object details, string data)
		{
			LogFeatureUsage(featureCode, details == null ? null : details.ToString(), data);
		}

		public void LogFeatureUsage(FeatureCode featureCode, string details, string data)
		{
			LogFeatureUsage(featureCode, DateTime.Now, details, data);
		}

		public void LogFeatureUsage(FeatureCode featureCode, DateTime usageDate, string details, string data)
		{
			LogFeatureUsage(featureCode, usageDate, details, data, -1);
		}

		public void LogFeatureUsage(FeatureCode featureCode, string details)
		{
			LogFeatureUsage(featureCode, DateTime.Now, details, "", -1);
		}

		public void LogFeatureUsage(FeatureCode featureCode, long details)
		{
			LogFeatureUsage(featureCode, DateTime.Now, details.ToString(), "", -1);
		}

        /// <summary>
        /// A non-positive accountID means the principal is resolved from the current context. The
        /// entry is written at once through FeatureCommands.LogFeatureUsage, without the queue.
        /// </summary>
        public void LogFeatureUsage(FeatureCode featureCode, DateTime usageDate, string details, string data, long accountID)
		{
			CommonSessionInfo threadSession = CommonSessionInfo.GetThreadSession();

            try
            {
                // If the flag is false, nothing is logged. If reading it throws, the error is
                // logged and logging goes ahead as if it were enabled.
                bool fullAccess = SelraNia.Server.Data.Dashboard.SettingsModal.Modal.GetServerSettings<bool>("EnableFeatureUsage", true);
                if (!fullAccess)
                {
                    Log.GetLog().Debug("EnableFeatureUsage reading flag has succeeded, flag value was: " + fullAccess);
                    return;
                }
            }
            catch (Exception ex)
            {

                Log.GetLog().Error("Failed getting EnableFeatureUsage flag from DB!!!", ex);
            }

            FeatureInfo info = default(FeatureInfo);
			try
			{
				info.PrincipalID = accountID;
				// A resolved principal below zero is stored as 0.
				if (info.PrincipalID < 1)
				{
					info.PrincipalID = SelraNia.Server.Data.Dashboard.BusinessLogic.PrincipalInfo.GetPrincipal(false, false).PrincipalID;
					if (info.PrincipalID < 0) info.PrincipalID = 0;
				}
            }
            catch (System.Exception ex)
            {
                Log.GetLog().Error("Failed getting principal while logging feature usage!!!", ex);
                // Fallback resolution that uses the thread session instead.
                info.PrincipalID = GetPrincipal(threadSession, accountID);
            }
			info.Code = featureCode;
			// Without a session, the client version becomes new Version(), which shares one cached
			// ID.
			Version clientVersion = threadSession != null ? threadSession.ClientVersion : new Version();
			Version serverVersion = ClientCompatibility.Instance.ServerVersion;
            info.ClientVersionID = GetVersionID(clientVersion);
            info.ServerVersionID = GetVersionID(serverVersion);
            info.UsageDate = usageDate;
			info.Details = details;
			info.Data = data;

			Log.GetLog().Debug("LogFeatureUsage, parameters: " + info.Code + ", " + 
				info.PrincipalID + ", " + info.ClientVersionID + ", " + info.ServerVersionID + 
				", " + info.UsageDate + ", " + info.Details);
			// log feature information
			FeatureCommands.LogFeatureUsage(info);
		}

		/// <summary>
		/// A session with a negative AccountID is resolved by validating the AUTH_USER request
		/// parameter and mapping the first authentication record's UniqueID to a user ID.
		/// Otherwise, and on any exception, the result is accountID if it is positive, else the
		/// session's AccountID, else -1.
		/// </summary>
		public long GetPrincipal(CommonSessionInfo session, long accountID)
		{
			long principal;

			try
			{
				if ((session != null) && (session.AccountID < 0))
				{
					PrincipalAuthenticationDataSet validationInfo = LoginValidator.Current.ValidateUser(
						HttpContextUtils.GetParameterFromContextParams<string>("AUTH_USER", ""));
					principal = SelraNia.Server.Data.UserCommands.UsersByLdapID(
						new[] { validationInfo.ABPrincipalAuthentication[0].UniqueID })[0];
				}
				else
				{
					principal = accountID > 0 ? accountID : (session == null) ? -1 : session.AccountID;
				}
			}
			catch (Exception)
			{
				principal = accountID > 0 ? accountID : (session == null) ? -1 : session.AccountID;
			}

			return principal;
		}

		public DataTable GetFeatureUsage()
		{
			return GetFeatureUsage(null);
		}

		public DataTable GetFeatureUsage(FeatureCode? featureCode)
		{
			return FeatureCommands.GetFeatureUsage(featureCode);

		}

		public DataTable GetFeatureUsageTotal()
		{
			return FeatureCommands.GetFeatureUsageTotal();

		}

		/// <summary>
		/// Sets the captured identity as Thread.CurrentPrincipal, then drains the queue. A drain
		/// failure is logged here, and _busy is cleared in finally so the next tick can retry.
		/// </summary>
		private void TimerProc(object state)
		{
			LogIfNeeded("Timer procedure invoked (period: {0}, busy: {1}).", new object[2] { _period, _busy });
			if (!_busy)
			{
				_busy = true;

				WindowsIdentity windowsIdentity = state as WindowsIdentity;
				if (windowsIdentity != null)
				{
					WindowsIdentity principal = new WindowsIdentity(windowsIdentity.Token);
					WindowsPrincipal currentPrincipal = new WindowsPrincipal(principal);
					Thread.CurrentPrincipal = currentPrincipal;
				}

				try
				{
					LogFeatureUsage();
				}
				catch (Exception ex)
				{
					Log.GetLog().Error("Failed to add feature usage.", ex);
				}
				finally
				{
					_busy = false;
				}
			}
		}

		/// <summary>
		/// Example with the defaults: at 8 threads (8 &lt;= 10), any queued item gives SystemIdle.
		/// At 15 threads, only more than 100 items gives QueueLimit, so a drain under load stops
		/// once the queue is back down to 100.
		/// </summary>
		private ReadyState GetReadyState()
		{
			bool systemIdle = ConnectionContext.ThreadCount <= _idleThreadCount;
			if (systemIdle)
			{
				return ((_queue.Count > 0) ? ReadyState.SystemIdle : ReadyState.None);
			}

			return ((_queue.Count > _maxQueueLength) ? ReadyState.QueueLimit : ReadyState.None);
		}

		/// <summary>
		/// Dequeues and writes one entry at a time, checking the ready state again after each one.
		/// The enable flag is read for every entry and treated as true if the read fails. When the
		/// flag is false, the dequeued entry is dropped.
		/// </summary>
		private void LogFeatureUsage()
		{
			ReadyState state = GetReadyState();
			bool logFeatureUsage = state != ReadyState.None;
			if (state == ReadyState.QueueLimit)
			{
				Log.GetLog().Info(string.Format("Forcing feature usage log (thread count: {0}, queue length: {1}).", ConnectionContext.ThreadCount, _queue.Count));
			}
			else if (state == ReadyState.SystemIdle)
			{
				LogIfNeeded(string.Format("Starting feature usage log (thread count: {0}, queue length: {1}).", ConnectionContext.ThreadCount, _queue.Count));
			}
			while (state != ReadyState.None)
			{
				FeatureInfo info = DequeueFeature();
                var fullAccess = true;
                try
                {
                    fullAccess = SelraNia.Server.Data.Dashboard.SettingsModal.Modal.GetServerSettings<bool>("EnableFeatureUsage", true);
                }
                catch (Exception ex)
                {

                    Log.GetLog().Error("Failed getting EnableFeatureUsage flag from DB!!!", ex); ;
                    fullAccess = true;
                }
				try
				{
                    if (!fullAccess)
                    {
						Log.GetLog().Debug("EnableFeatureUsage reading flag has succeeded, flag value was: " + fullAccess);
                    }
					else
                    {
						SelraNia.Server.Data.FeatureCommands.LogFeatureUsage(info);
					}
				}
				catch (Exception ex2)
				{
					Log.GetLog().Info(string.Format("Error, Exception occured, details: {0}", ex2.Message));
					// The failed entry goes back to the tail of the queue, and the rethrow ends
					// this drain; TimerProc logs the error.
					EnqueueFeature(info);
					throw;
				}
				state = GetReadyState();
			}
			// The finish message is written only if this call actually started a drain.
			if (logFeatureUsage)
			{
				LogIfNeeded(string.Format("Finished feature usage log (thread count: {0}, queue length: {1}).", ConnectionContext.ThreadCount, _queue.Count));
			}
		}

		private void EnqueueFeature(FeatureInfo info)
		{
			lock (_queue)
			{
				_queue.Enqueue(info);
			}
		}

		private FeatureInfo DequeueFeature()
		{
			lock (_queue)
			{
				return _queue.Dequeue();
			}
		}

		private void LogIfNeeded(string format, params object[] args)
		{
			ServerDebug.Log(DebugFlags.FeatureUsage, format, args);
		}

		private enum ReadyState
		{
			None = 0,
			SystemIdle = 1,
			QueueLimit = 2
		}
	}
}
