/*
 * Keeps the full user list in memory and serves pages of it. GetUsers first calls
 * EnsureCacheConcurrency, which drops the list when the last refresh is older than the most recent
 * scheduled daily expiration, then reloads it from the database. Expiration times come from
 * "UserResolverDataDailyExpirations", are parsed once and are kept sorted latest first. The load
 * runs the user search command with every listed type and role, then builds one UserInfo per row.
 * Each row's second name is resolved through NameResolver.Instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlClient;

using SelraNia.Common;
using SelraNia.Common.Config;
using SelraNia.Common.Types;
using SelraNia.Common.Types.UserResolver;
using SelraNia.Common.Logging;
using SelraNia.Server.Data;
using SelraNia.Server.Logic.UserResolver;

namespace SelraNia.Server.Logic.UserResolver
{
    /// <summary>
    ///  Caches the list of users loaded from the database.
    /// </summary>
    internal class UserResolverCache
    {
        /// <summary>
        /// Each entry is parsed as a TimeSpan time of day, so "6:00" means six hours after
        /// midnight.
        /// </summary>
        public const string DEFAULT_EXPIRATIONS = "0:00,6:00,12:00,18:00";

        public static UserResolverCache Instance
        {
            get { return _instance; }
        }

        /// <summary>
        /// Built by the static constructor; the private constructor keeps this the only instance.
        /// </summary>
        private static readonly UserResolverCache _instance;

        /// <summary>
        /// Guards _cachedList and _lastRefresh.
        /// </summary>
        private object _cacheLock;

        private List<UserInfo> _cachedList;

        private DateTime _lastRefresh;

        /// <summary>
        /// Guards only the lazy parse of _dailyExpirations; once parsed, the list is kept for the
        /// life of the instance.
        /// </summary>
        private object _expirationLock;

        private List<TimeSpan> _dailyExpirations;

        static UserResolverCache()
        {
            _instance = new UserResolverCache();
        }

        private UserTypesEnum[] allUserTypes = {UserTypesEnum.None, UserTypesEnum.Group, UserTypesEnum.User};
        private readonly string[] allRoles = { "NotifyOnly", "Basic", "Regular", "Pro", "Power", "Administrator", "Responder" };

        private UserResolverCache()
        {
            _cacheLock = new Object();
            _expirationLock = new Object();
        }

        public UserInfo[] GetUsers(int startIndex, int endIndex, out int totalCount)
        {
            List<UserInfo> cachedList;
            lock (_cacheLock)
            {
                // Monitor locks are re-entrant, so the nested lock inside is fine. Copying the
                // reference lets the paging below work on one list even if another thread replaces
                // the field.
                EnsureCacheConcurrency();
                cachedList = _cachedList;
            }

            totalCount = cachedList.Count;
            // endIndex is inclusive. With 10 users, start 8 and end 20: end becomes 10 and count
            // 3, then 8 plus 3 exceeds 10, so count becomes 2 and items 8 and 9 are returned.
            if (endIndex > totalCount) {
                endIndex = totalCount;
            }

            int count = endIndex - startIndex + 1;
            if (startIndex + count > cachedList.Count) {
                count = cachedList.Count - startIndex;
            }
            
            UserInfo[] instances = new UserInfo[count];
            // A startIndex past the end makes count negative, and the array allocation throws.
            cachedList.CopyTo(startIndex, instances, 0, instances.Length);

            return instances;
        }

        private void EnsureCacheConcurrency()
        {
            lock (_cacheLock)
            {
                // Check for Expiration, if expired, delete cache
                if (_cachedList != null) 
                {
                    DateTime expirationTime = GetExpirationTime();
                    // With expirations 0:00, 6:00, 12:00 and 18:00 at 14:30, the expiration is
                    // today 12:00. A refresh at 11:00 is stale and reloads; one at 12:05 is kept.
                    if (_lastRefresh < expirationTime) {
                        Log.GetLog().Debug(string.Format("UserResolverCache: Cache expired. Last refresh: {0}. Expiration Time: {1}.", _lastRefresh, expirationTime));
                        _cachedList = null;
                    }
                }
                
                // Refresh cache
                if (_cachedList == null)
                {
                    LoggingTimer timer = new LoggingTimer();
                    RefreshCache();
                    // Set only after a successful load; if RefreshCache throws, _cachedList stays
                    // null and the next call retries.
                    _lastRefresh = DateTime.Now;

                    Log.GetLog().Debug(timer.End("UserResolverCache: Cache Refreshed."));
                }
            }//lock            
        }

        /// <summary>
        /// Returns the configured
        /// </summary>
        private DateTime GetExpirationTime()
        {
            lock (_expirationLock)
            {
                // Get the DailyExpiration time.
                if (_dailyExpirations == null) {
                    _dailyExpirations = GetDailyExpirationTimes();
                }
            }

            // Find the Appropriate expiration datetime
            DateTime now = DateTime.Now;
            // Because the list is sorted latest first, the first time strictly earlier than now is
            // today's expiration. If none is earlier, the latest time on the previous day is used.
            // For "6:00,18:00" at 05:00, that gives yesterday 18:00.
            TimeSpan currentExpiration = _dailyExpirations[0];
            int addDays = -1;
            foreach (TimeSpan time in _dailyExpirations)
            {
                // The comparison is strict, so at exactly 12:00 the 12:00 slot is not chosen yet;
                // the earlier one is.
                if (now.TimeOfDay > time) {
                    currentExpiration = time;
                    addDays = 0;
                    break;
                }
            }

            return now.Date.Add(currentExpiration).AddDays(addDays);
        }

        private List<TimeSpan> GetDailyExpirationTimes()
        {
            // Get ConfigSettings                    
            string expirations = this.GetConfiguredDailyExpirations().Trim();
            // An empty or blank configured value falls back to the default list.
            if (string.IsNullOrEmpty(expirations))
                expirations =  DEFAULT_EXPIRATIONS;

            string[] separated = expirations.Split(',');
            
            // Try Parsing, throw appropriate error if malformed.
            List<TimeSpan> times = new List<TimeSpan>();
            foreach(var strSpan in separated)
            {
                TimeSpan span = TimeSpan.Zero;
                try 
                { 
                    // TimeSpan.Parse reads a bare number as days, so "6" means six days; that time
                    // of day is never passed, so it is never chosen.
                    span = TimeSpan.Parse(strSpan.Trim()); 
                }
                catch (Exception ex) 
                { 
                    // ThrowInvalidConfigError always throws, so a malformed entry never adds
                    // TimeSpan.Zero; the message quotes the whole configured string.
                    this.ThrowInvalidConfigError(expirations, ex); 
                }
                
                times.Add(span);
            }

            // Sort
            times.Sort();
            // Latest first is the order GetExpirationTime relies on when it takes the first
            // earlier time.
            times.Reverse();

            return times;
        }

        private void ThrowInvalidConfigError(string expirations, Exception inner)
        {
            throw new Exception(
                string.Format("Invalid configuration of user resolver cache expiration. '{0}' is an invalid setting. Expecting a list of hours (i.e. '{1}')",
                    expirations, DEFAULT_EXPIRATIONS
                    ), inner
                );
        }

        private string GetConfiguredDailyExpirations()
        {
            const string KEY_NAME = "UserResolverDataDailyExpirations";
            string expirations = GlobalSettings.ServerSettings["SelraNia.Server"].AsString(KEY_NAME, DEFAULT_EXPIRATIONS);
            return expirations;
        }

        private void RefreshCache()
        {
            _cachedList = GetAllUsersFromDatabase();
        }

        private List<UserInfo> GetAllUsersFromDatabase()
        {
            try
            {
                using (PooledCommand pooled = AdminCommands.SearchUsersPool.GetCommand()) {
                    pooled.Parameters["@searchString"].Value = string.Empty;
                    pooled.Parameters["@department"].Value = null;
                    pooled.Parameters["@userTypeFilter"].Value = DataUtil.GetDBArray(allUserTypes);
                    pooled.Parameters["@authentication"].Value = null;
                    pooled.Parameters["@roleFilter"].Value = DataUtil.GetDBArray(allRoles); // Don't return API user read types
                    pooled.Parameters["@ShowGroupMembers"].Value = 1;

                    using (ConnectionContext conn = ConnectionContext.Current)
                    {
                        conn.BindCommand(pooled.Command);
                        // The command joins the connection context's current transaction, if there
                        // is one.
                        pooled.Command.Transaction = conn.Transaction;
                        conn.Open();
                        try
                        {
                            SqlDataReader dr = pooled.ExecuteReader();
                            int indexOfEntityID = dr.GetOrdinal("EntityID");
                            int indexOfName = dr.GetOrdinal("Name");
                            int indexOfDepartment = dr.GetOrdinal("Department");
                            int indexOfJobTitle = dr.GetOrdinal("JobTitle");
                            int indexOfAuthentication = dr.GetOrdinal("Authentication");
                            int indexOfType = dr.GetOrdinal("Role");
                            int indexOfEmails = dr.GetOrdinal("Emails");
                            int indexPrincipalType = dr.GetOrdinal("PrincipalType");

                            List<UserInfo> instances = new List<UserInfo>();
                            while (dr.Read())
                            {
                                UserInfo userInfo = default(UserInfo);
                                userInfo.UserID = dr.GetInt64(indexOfEntityID);
                                userInfo.Name = dr.GetString(indexOfName);

                                string emails = dr.GetString(indexOfEmails);
                                string[] splitEmails = emails.Split(',');
                                if (splitEmails.Length >= 1)
                                {
                                    userInfo.Email = splitEmails[0];
                                    // Called once per row while the cache lock is held; the
                                    // default resolver returns null, while a custom one runs its
                                    // script for each user.
                                    userInfo.Name2 = NameResolver.Instance.GetObjectSecondName(userInfo.Email);
                                }
                                else
                                {
                                    userInfo.Email = null;
                                }

                                userInfo.Type = dr.GetString(indexOfType);
                                userInfo.JobTitle = dr.IsDBNull(indexOfJobTitle) ? null : dr.GetString(indexOfJobTitle);
                                userInfo.Department = dr.IsDBNull(indexOfDepartment) ? null : dr.GetString(indexOfDepartment);
                                // The PrincipalType column is read as a 32-bit integer and cast to
                                // the enum.
                                userInfo.PrincipalType = (PrincipalTypeEnum)dr.GetInt32(indexPrincipalType);
                                
                                instances.Add(userInfo);
                            }

                            return instances;
                        }
                        finally
                        {
                            conn.Close();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any load failure is wrapped here; RefreshCache then leaves _cachedList
                // unassigned.
                throw new Exception("Error while trying to load all users from the database.", ex);
            }
        }
    }
}
