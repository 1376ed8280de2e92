/*
 * Answers whether a principal has pending polling entries by checking an in-memory
 * EntityIDDataSet, which is reloaded from the database once it is older than a configured number
 * of seconds. Full updates are read directly from PollingCommands instead. Reading DataSet checks
 * Expired, which restarts the timer in the same step that reports expiry. Refresh runs under a
 * static lock and marks the instance busy; while it is busy, HasUpdates answers false. With the
 * PollingQueue debug flag set, extra log lines record principal, entity and caller IP.
 */
using System;
using SelraNia.Common.API;
using SelraNia.Common.Config;
using SelraNia.Common.DataSets;
using SelraNia.Common.Logging;
using SelraNia.Common.Types;
using SelraNia.Server.Data;
using SelraNia.Server.Utilities;

namespace SelraNia.Server.Logic
{
    public class PollingLogic : IPollingLogic
    {
        /// <summary>
        /// Static, so refreshes across all PollingLogic instances run one at a time, while isBusy
        /// and ds belong to each instance.
        /// </summary>
        private static object syncRoot = new object();
        /// <summary>
        /// Refresh interval in seconds from the SelraNia.Polling section's CacheRefreshInterval
        /// setting, default 5, read once per instance.
        /// </summary>
        private readonly long timeout = GlobalSettings.ServerSettings["SelraNia.Polling"].AsInt("CacheRefreshInterval", 5);

        private bool isBusy;
        private EntityIDDataSet ds = new EntityIDDataSet();
        private DateTime time = DateTime.Now;

        private EntityIDDataSet DataSet
        {
            get
            {
                if (Expired)
                {
                    Refresh();
                }
                return ds;
            }
        }

        /// <summary>
        /// Returns true once more than timeout seconds have passed and restarts the clock at that
        /// moment, so the next read does not report expiry again. For example, with 5, a read at
        /// 5.2 s triggers a reload, and the next reload needs another 5 s.
        /// </summary>
        private bool Expired
        {
            get
            {
                TimeSpan span = DateTime.Now.Subtract(time);
                var result = span.TotalSeconds > timeout;
                if (result)
                {
                    time = DateTime.Now;
                }
                return result;
            }
        }

        /// <summary>
        /// While a refresh is running, this returns false instead of waiting for the lock, so a
        /// principal with pending entries can be told there are none until a later poll.
        /// </summary>
        public bool HasUpdates(long principalID)
        {
            if (isBusy)
            {
                if (ServerDebug.Debug(DebugFlags.PollingQueue))
                {
                    Log.GetLog().Debug("PollingLogic.HasUpdates: polling memory queue is busy.");
                }
                return false;
            }

            // Any row in the IDS table whose EntityID equals the principal's ID counts as a
            // pending update.
            string query = GetQuery(principalID);
            var rows = DataSet.IDS.Select(query);

            return rows.Length > 0;
        }

        /// <summary>
        /// Reads straight from PollingCommands rather than from the in-memory copy. With the
        /// PollingQueue debug flag set, each returned row is logged as a dequeue.
        /// </summary>
        public PollingDataSet GetUpdates(long principalID)
        {
            PollingDataSet ds = PollingCommands.GetUpdates(principalID);

            if (ServerDebug.Debug(DebugFlags.PollingQueue))
            {
                foreach (PollingDataSet.ABPollingQueueRow r in ds.ABPollingQueue)
                {
                    string msg = FormatQueueLogMessage(
                      false, r.PrincipalID, r.DelegateID, r.EntityID,
                      (DistributionEntityTypeEnum)r.EntityType,
                      (DistributionEventTypeEnum)r.EventType);

                    Log.ServerLog.Info(msg);
                }
            }

            return ds;
        }

        /// <summary>
        /// Loads the cache at construction, so the first HasUpdates already has data.
        /// </summary>
        public PollingLogic()
        {
            Refresh();
        }

        /// <summary>
        /// A failed load is only logged, and isBusy is reset in finally. When the refresh was
        /// triggered through DataSet, the timer has already been restarted, so the next attempt
        /// waits a full interval.
        /// </summary>
        internal void Refresh()
        {
            lock (syncRoot)
            {
                try
                {
                    isBusy = true;

                    if (ServerDebug.Debug(DebugFlags.PollingQueue))
                    {
                        Log.GetLog().Debug("Polling in-memory queue refresh started.");
                    }

                    PollingCommands.GetEntries(ds);

                    if (ServerDebug.Debug(DebugFlags.PollingQueue))
                    {
                        Log.GetLog().Debug("Polling in-memory queue refresh finished.");
                    }
                }
                catch (Exception ex)
                {
                    Log.GetLog().Error("Failed to refresh polling in-memory queue.", ex);
                }
                finally
                {
                    isBusy = false;

                }
            }
        }

        /// <summary>
        /// Builds one log line. The enqueue flag chooses between "enqueue" and "dequeue", and the
        /// IP comes from the current HTTP context.
        /// </summary>
        public static string FormatQueueLogMessage(bool enqueue, long principalID, long delegateID, long entityID, DistributionEntityTypeEnum entityType, DistributionEventTypeEnum eventType)
        {
            string msg = string.Format("Polling {0}: account - {1}; user - {2}; entity - {3}; type - {4}; event - {5}; IP - {6}.",
                                       enqueue ? "enqueue" : "dequeue",
                                       principalID,
                                       delegateID,
                                       entityID,
                                       entityType,
                                       eventType,
                                       GetIPAddress());

            return msg;
        }

        /// <summary>
        /// Prefers the first entry of X-Forwarded-For, so "a,b" gives "a", and otherwise uses
        /// REMOTE_ADDR. Any exception is logged at debug level and yields an empty string.
        /// </summary>
        private static string GetIPAddress()
        {
            string result = string.Empty;

            try
            {
                string forwardedIPs = HttpContextUtils.GetParameterFromContextParams("HTTP_X_FORWARDED_FOR", "");

                if (!string.IsNullOrEmpty(forwardedIPs))
                {
                    var ips = forwardedIPs.Split(',');

                    if (ips.Length > 0)
                    {
                        return ips[0];
                    }
                }
                return HttpContextUtils.GetParameterFromContextParams("REMOTE_ADDR", "");
            }
            catch (Exception ex)
            {
                Log.GetLog().Debug("Failed to get IP address!", ex);
            }

            return result;
        }

        /// <summary>
        /// DataTable.Select filter that matches the EntityID column against the principal ID.
        /// </summary>
        private string GetQuery(long principalID)
        {
            return string.Format("EntityID = {0}", principalID);
        }
    }
}
