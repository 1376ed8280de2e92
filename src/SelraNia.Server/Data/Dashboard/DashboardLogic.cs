/*
 * Loads user and group principals from the ABPrincipals and ABUsers tables, joined to the
 * authorization tables for their role, and maps each row onto a PrincipalItem by column alias.
 * Every lookup shares one SELECT from GetPrincipalBaseSql, and each caller appends its own WHERE
 * clause. The login-name and ID lookups read through EntityBaseCache and, on a miss or refresh,
 * query the database. They then fill in sub-domain, roles, rights and work week, and split the
 * delegates from GetDelegates into DelegatesOf and MyDelegates. Group members, delegates and
 * performing delegates are cached per principal in the same way, and SaveHomePage writes the
 * dashboard JSON back.
 */
using SelraNia.Common.Logging;
using static SelraNia.Server.AdminConsole.AdminModal;
using SelraNia.Server.Common.StaticFields;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Base;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using SelraNia.Shared.Web.Common.Helpers;
using Dapper;
using NPoco;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace SelraNia.Server.Data.Dashboard
{
    public partial class ServerDashboardModal : BaseModal
    {
        #region LoadPrincipal
        /// <summary>
        /// Builds the shared SELECT with no WHERE clause. With isAdminConsole the two authorization
        /// joins become LEFT joins, so a principal with no authorization row still comes back, with
        /// Role 'NotifyOnly' and RoleID 0, and Department and JobTitle are selected instead of
        /// HomePageJson. With the default INNER joins such principals are dropped from the result.
        /// </summary>
        public string GetPrincipalBaseSql(bool isAdminConsole = false)
        {
            // The trailing space matters because this text is placed directly before "JOIN" in the
            // query.
            string innerLeftStr = (isAdminConsole) ? "LEFT " : "INNER ";
            // Both variants begin with a comma because they are spliced in right after the
            // LastFailedLoginAttempts column.
            string adminOnlySql = (isAdminConsole) ? @"		,ISNULL(U.Department, '') Department
		,ISNULL(U.JobTitle, '') JobTitle
		" :
            " ,P.HomePage AS HomePageJson ";

            // Derived columns: PrincipalType 2 gives Role 'Group' and RoleID -1. Otherwise the
            // authorization item's name and id are used, or 'NotifyOnly' and 0 when there is none.
            // Authentication 1 or 2 maps IsNT to true or false, and any other value yields NULL;
            // IsWeb maps ClientType 1 or 2 the same way. IsDisabled is true only for UserType 60,
            // and a NULL SubDomainID becomes -1.
            var principalSql = $@"
	SELECT 
		P.PrincipalID
		,ISNULL(P.PrincipalName, '') PrincipalName
		,ISNULL(P.LoginName, '') LoginName
		,ISNULL(P.PrimaryEmail, '') Email
		,P.Interface AS Lang
		,P.DateFormat
		,P.WorkWeek AS WorkWeekJson
		,CASE
			WHEN P.PrincipalType = 2 THEN 'Group'
			WHEN IT.Name IS NOT NULL THEN IT.Name
			ELSE 'NotifyOnly'
		END AS [Role]
		,P.DefaultOptionFlags
		,P.EmailNotificationOptions AS NotificationOptions
		,P.DocumentsEmailNotificationOptions AS DocumentsNotificationOptions
		,P.PrivateReminderTaskCreatedByMe AS PrivateReminderFrom
		,P.PublicReminderTaskCreatedByMe AS PublicReminderFrom
		,P.PrivateReminderTaskIRecieve AS PrivateRemiderRecipient
		,CASE 
			WHEN P.Authentication = 1 THEN CAST(1 AS BIT)
			WHEN P.Authentication = 2 THEN CAST(0 AS BIT)
		END AS IsNT
		,CASE 
			WHEN U.ClientType = 1 THEN CAST(0 AS BIT)
			WHEN U.ClientType = 2 THEN CAST(1 AS BIT)
		END AS IsWeb
        ,ISNULL(P.UseNewUi, '0') AS UseNewUi
		,ISNULL(P.Signature, '') AS Signature
		,CASE
			WHEN P.PrincipalType = 2 THEN -1
			WHEN AT.ItemId IS NOT NULL THEN AT.ItemId
			ELSE 0
		END AS RoleID
		,CASE 
			WHEN U.UserType = 60 THEN CAST(1 AS BIT)
			ELSE CAST(0 AS BIT)
		END AS IsDisabled
        ,ISNULL(U.SubDomainID, -1) AS SubDomainID
		,ISNULL(U.IsExternal, '0') AS IsExternal
		,ISNULL(U.IsVirtual, '0') AS IsVirtual
        ,P.LastLoginTime
        ,P.LastFailedLoginAttempts
		{adminOnlySql}
	FROM ABPrincipals (NOLOCK) P
	INNER JOIN ABUsers (NOLOCK) U
	ON U.PrincipalID = P.PrincipalID
	{innerLeftStr} JOIN netsqlazman_AuthorizationsTable (NOLOCK) AT
	ON CAST(AT.objectSid AS BIGINT) = P.PrincipalID
	{innerLeftStr} JOIN netsqlazman_ItemsTable (NOLOCK) IT
	ON IT.ItemId = AT.ItemId";

            return principalSql;
        }

        /// <summary>
        ///  return the current user's details
        /// </summary>
        /// <param name="loginName"> user's login name </param>
        public PrincipalItem GetPrincipal(string loginName, bool refresh, bool showViewDelegates = false)
        {
            PrincipalItem principal = null;
            // A blank login name returns an empty PrincipalItem without touching the cache or the
            // database.
            if (string.IsNullOrWhiteSpace(loginName))
            {
                Log.Debug("GetPrincipal loginName is null or empty");
                return new PrincipalItem();
            }
            // The cache is keyed by login name here. The database path below also stores the same
            // object under its PrincipalID.
            principal = EntityBaseCache<PrincipalItem>.GetItem(loginName);

            // This only logs; a cached item with PrincipalID 0 or less is still returned unless
            // refresh is set.
            if (principal == null || principal.PrincipalID <= 0)
            {
                Log.Debug("GetPrincipal retrieved principal id: " + (principal == null ? -1 : principal.PrincipalID) + " for user name: " + loginName);
            }

            // The cached entry is removed before the query, so a failed lookup leaves nothing
            // cached for this login name.
            if (refresh || principal == null)
            {
                EntityBaseCache<PrincipalItem>.RemoveItem(loginName);

                var conn = GetConn();
                var p = new DynamicParameters();
                p.Add("@UserName", loginName, DbType.String, ParameterDirection.Input);

                // The filter keeps only UserType 10 rows, so IsDisabled, which needs UserType 60,
                // is always false for results of this query.
                var principalSql = GetPrincipalBaseSql() + @"
	WHERE U.UserType = 10 AND P.LoginName = @UserName
	";

                var principalFrontList = conn.Query<PrincipalItem>(principalSql, p).ToList();
                // A not-found result is returned uncached, so every later call for the same name
                // queries the database again.
                if (principalFrontList.Count == 0)
                {
                    Log.Debug("GetPrincipal didn't found principal for user: " + loginName);
                    principal = new PrincipalItem();
                    return principal;
                }
                else
                {
                    // If the joins yield several rows for the login name, only the first is kept.
                    principal = principalFrontList[0];
                }
                // Enrichment runs in a fixed order: sub-domain from the license dictionary, then
                // Roles from RoleID, then rights, then the work week parsed from WorkWeekJson.
                SetPrincipalSubDomain(principal);
                principal.Roles = UsersLogic.GetRolesByRoleID(principal.RoleID);
                UsersLogic.SetRights(principal);
                principal.SetWorkWeek();
                // HomePageJson is present because the default, non-admin SQL variant is used. The
                // dashboard is parsed only when the JSON is non-empty.
                if (!string.IsNullOrEmpty(principal.HomePageJson))
                {
                    principal.HomePage = JSONHelper.ToObject<DashboardItem>(principal.HomePageJson);
                }

                var allDelegates = GetDelegates(principal.PrincipalID, refresh);
                allDelegates.ForEach(i =>
                {
                    // Delegate rows with UserType 1 go to DelegatesOf; every other type goes to
                    // MyDelegates.
                    if (i.UserType == 1)
                        principal.DelegatesOf.Add(i);
                    else
                        principal.MyDelegates.Add(i);
                });
                // The item is saved under both keys, so a later GetPrincipal(long) call finds it
                // in the cache without a query.
                EntityBaseCache<PrincipalItem>.SaveItem(loginName, principal);
                EntityBaseCache<PrincipalItem>.SaveItem(principal.PrincipalID, principal);
            }
            if (showViewDelegates)
            {
                // This replaces DelegatesOf with the merged list from GetPerformingDelegates. On a
                // cache hit that list belongs to the cached object, so the cached copy is changed
                // too.
                principal.DelegatesOf = GetPerformingDelegates(principal, refresh);
            }

            if (principal.PrincipalID <= 0)
                Log.Debug("Exiting GetPrincipal PrincipalID: " + principal.PrincipalID);
            return principal;
        }

        /// <summary>
        ///  return the current user's details
        /// </summary>
        /// <param name="loginName"> user's login name </param>
        /// <param name="password"> user's password </param>
        public PrincipalItem GetPrincipal(string loginName, string password, bool refresh, bool showViewDelegates = false)
        {
            // Here principal is null, so the database branch below always runs. The cache entry
            // for the login name is cleared but never read.
            PrincipalItem principal = null;
            principal = null;
            Log.Debug("GetPrincipal retrieved principal id: " + (principal == null ? -1 : principal.PrincipalID) + " for user name: " + loginName);

            if (refresh || principal == null)
            {
                Log.DebugFormat("GetPrincipal, getting from DB, loginName: {0}", loginName);
                EntityBaseCache<PrincipalItem>.RemoveItem(loginName);

                var conn = GetConn();
                var p = new DynamicParameters();
                p.Add("@UserName", loginName, DbType.String, ParameterDirection.Input);
                p.Add("@Password", password, DbType.String, ParameterDirection.Input);

                // The supplied password is matched directly against the PIN column, together with
                // the login name and UserType 10.
                var principalSql = GetPrincipalBaseSql() + @"
	WHERE U.UserType = 10 
	AND P.LoginName = @UserName
    AND P.PIN = @Password

";
                var principalFrontList = conn.Query<PrincipalItem>(principalSql, p).ToList();
                if (principalFrontList.Count == 0)
                {
                    Log.Debug("GetPrincipal didn't found principal for user " + loginName + " and passwrod ****");
                    principal = new PrincipalItem();
                    // PrincipalID -10 marks a failed name and password match. The other overloads
                    // return an unset PrincipalItem for not-found cases instead.
                    principal.PrincipalID = -10;
                    return principal;
                }
                else
                {
                    principal = principalFrontList[0];
                }
                // Unlike the login-name overload, the loaded principal is not saved to the cache
                // here.
                SetPrincipalSubDomain(principal);
                principal.Roles = UsersLogic.GetRolesByRoleID(principal.RoleID);
                UsersLogic.SetRights(principal);
                principal.SetWorkWeek();
                if (!string.IsNullOrEmpty(principal.HomePageJson))
                {
                    principal.HomePage = JSONHelper.ToObject<DashboardItem>(principal.HomePageJson);
                }
            }
            // Delegates are added after the branch, on the freshly loaded object, using the same
            // UserType 1 split as the other overloads.
            var allDelegates = GetDelegates(principal.PrincipalID, refresh);
            allDelegates.ForEach(i =>
            {
                if (i.UserType == 1)
                    principal.DelegatesOf.Add(i);
                else
                    principal.MyDelegates.Add(i);
            });


            if (showViewDelegates)
            {
                principal.DelegatesOf = GetPerformingDelegates(principal, refresh);
            }

            if (principal.PrincipalID <= 0)
                Log.Debug("Exiting GetPrincipal PrincipalID: " + principal.PrincipalID + " Role: " + principal.Role);
            return principal;
        }

        public string GetPrincipalName(long principalID)
        {
            Log.Debug("Entering GetPrincipalName, principalID: " + principalID);
            var result = "";
            // The name is served from the PrincipalItem cache when present; otherwise the
            // ABPrincipal row is read by id. The result is an empty string when neither source
            // yields a principal.
            var cachedPrincipal = EntityBaseCache<PrincipalItem>.GetItem(principalID);
            if (cachedPrincipal != null)
            {
                result = cachedPrincipal.PrincipalName;
            }
            else
            {
                var db = GetDB(false);
                var principal = db.SingleById<ABPrincipal>(principalID);
                if (principal != null)
                {
                    result = principal.PrincipalName;
                }
            }
            Log.Debug("Exiting GetPrincipalName, result: " + result);
            return result;
        }

        public string GetPrincipalEmail(long principalID)
        {
            Log.Debug("Entering GetPrincipalEmail, principalID: " + principalID);
            var result = "";
            // The lookup is delegated to GetPrincipal on DashboardModal.Modal. An empty string is
            // returned when that call yields null.
            var dal = DashboardModal.Modal;
            var principal = dal.GetPrincipal(principalID);
            if (principal != null)
            {
                result = principal.Email;
            }

            Log.Debug("Exiting GetPrincipalEmail, result: " + result);
            return result;
        }

        /// <summary>
        ///  return the user's details by principal id
        /// </summary>
        /// <param name="getUser">Whether the principal comes with its user's details; it is always read with its ABUsers row (UserType 10), so it does.</param>
        public PrincipalItem GetPrincipal(long principalID, bool refresh = false, bool showViewDelegates = false, bool getUser = true)
        {
            PrincipalItem principal = null;
            // PrincipalID 1 never reaches the cache or database. An in-memory Administrator
            // principal with rights set is returned, carrying no name, email or delegates.
            if (principalID == 1)
            {
                Log.Debug("GetPrincipal - PrincipalID = 1, returning admin principal");
                var adminPrincipal = new PrincipalItem();
                adminPrincipal.PrincipalID = 1;
                adminPrincipal.Role = UserRoleEnum.Administrator.ToString();
                UsersLogic.SetRights(adminPrincipal);
                return adminPrincipal;
            }
            principal = EntityBaseCache<PrincipalItem>.GetItem(principalID);
            if (principalID <= 0 || principal == null || principal.PrincipalID <= 0)
            {
                Log.Debug("GetPrincipal retrieved principal id: " + (principal == null ? -1 : principal.PrincipalID));
            }

            if (refresh || principal == null)
            {
                // The ID overload reads and writes the cache only under the numeric id. It does
                // not parse HomePageJson.
                EntityBaseCache<PrincipalItem>.RemoveItem(principalID);
                var db = GetDB(false);
                var new_principalID = new { PrincipalID = principalID };
                var principalSql = GetPrincipalBaseSql() + @"
	WHERE P.PrincipalID = @PrincipalID AND U.UserType = 10
";

                var principalFrontList = db.Fetch<PrincipalItem>(principalSql, new_principalID);
                // When there is no UserType 10 user row, for example for a group or a disabled
                // user, only the Interface column is read. This lets the uncached empty principal
                // still carry a Lang.
                if (principalFrontList.Count == 0)
                {
                    principal = new PrincipalItem();
                    Log.Debug("GetPrincipal didn't found principal for principalID: " + principalID);
                    principalSql = "select Interface from ABPrincipals WHERE PrincipalID = @PrincipalID";
                    var list = db.Fetch<string>(principalSql, new_principalID);
                    if (list.Count > 0)
                    {
                        Log.DebugFormat("GetPrincipal interface from DB lang: {0}", list[0]);
                        principal.Lang = list[0];
                    }
                    return principal;
                }
                else
                {
                    principal = principalFrontList[0];
                }
                SetPrincipalSubDomain(principal);
                principal.Roles = UsersLogic.GetRolesByRoleID(principal.RoleID);
                UsersLogic.SetRights(principal);
                principal.SetWorkWeek();

                EntityBaseCache<PrincipalItem>.SaveItem(principalID, principal);
            }
            // The lists are recreated on every call, including cache hits, so repeated calls do
            // not keep appending the same delegates to the cached object.
            principal.DelegatesOf = new List<DelegateItem>();
            principal.MyDelegates = new List<DelegateItem>();

            //get delegates from cache
            var allDelegates = GetDelegates(principal.PrincipalID, refresh);
            allDelegates.ForEach(i =>
            {
                if (i.UserType == 1)
                    principal.DelegatesOf.Add(i);
                else
                    principal.MyDelegates.Add(i);
            });

            if (showViewDelegates)
            {
                principal.DelegatesOf = GetPerformingDelegates(principal, refresh);
            }

            // Logs only; principal is never null at this point on any path.
            if (principal != null && principal.PrincipalID <= 0)
                Log.Debug("Exiting GetPrincipal PrincipalID: " + principal.PrincipalID);
            return principal;
        }

        /// <summary>
        /// gets principal by unique email
        /// </summary>
        public PrincipalItem GetPrincipalByMail(string principalEmail)
        {
            Log.Debug("Entering GetPrincipalByMail parameters are: principalEmail: " + principalEmail);
            var principal = new PrincipalItem();

            // A null or empty email returns an empty PrincipalItem without a query.
            if (!string.IsNullOrEmpty(principalEmail))
            {
                var db = GetDB(false);
                var user_Email = new { PrincipalEmail = principalEmail };
                // The email comparison is case-insensitive because both sides are upper-cased.
                // There is no UserType filter, so a disabled user (UserType 60) can be returned
                // with IsDisabled true.
                var principalSql = GetPrincipalBaseSql() + " WHERE UPPER(P.PrimaryEmail) = UPPER(@PrincipalEmail)";
                var principalFrontList = db.Fetch<PrincipalItem>(principalSql, user_Email);
                // The result is never cached, and the work week, home page and delegates are not
                // loaded. The first matching row wins.
                if (principalFrontList.Count != 0)
                {
                    principal = principalFrontList[0];
                    SetPrincipalSubDomain(principal);
                    principal.Roles = UsersLogic.GetRolesByRoleID(principal.RoleID);
                    UsersLogic.SetRights(principal);
                }
                else
                {
                    Log.Debug("GetPrincipalByMail didn't found principal for principalEmail: " + principalEmail);
                }
            }
            Log.Debug("Exiting GetPrincipalByMail principalEmail: " + principalEmail + ", principalID: " + principal.PrincipalID);
            return principal;
        }

        /// <summary>
        /// This compares a caller-held TStamp with the current database value. For example, a held
        /// 5 against a stored 6 returns true, meaning the principal was changed since it was read.
        /// </summary>
        public bool IsPrincipalUpdated(long principalID, int tStamp)
        {
            Log.Debug("Entering IsPrincipalUpdated, principalID: " + principalID + ", tStamp: " + tStamp);
            var db = GetDB(false);
            var principal = new { PrincipalID = principalID };
            var principalSql = @"SELECT TStamp FROM ABPrincipals (NOLOCK) WHERE PrincipalID = @PrincipalID";
            var dbTStamp = db.ExecuteScalar<int>(principalSql, principal);
            Log.Debug("Exiting IsPrincipalUpdated, tStamp: " + tStamp + ", dbTStamp: " + dbTStamp);
            return (tStamp != dbTStamp);
        }


        /// <summary>
        /// Sets the subdomain for the principal item
        /// </summary>
        public void SetPrincipalSubDomain(PrincipalItem principalItem)
        {
            try
            {
                var lic = LicenseLogic.License;
                // The nested if has no braces, so the license lookup runs only for a non-null
                // principal whose SubDomainID is positive. The SQL maps a missing sub-domain to
                // -1.
                if (principalItem != null && principalItem.SubDomainID > 0)
                if (StaticFields.AdminStaticFields.LicenseByIDDic.ContainsKey(principalItem.SubDomainID) &&
                    StaticFields.AdminStaticFields.LicenseByIDDic[principalItem.SubDomainID].Domains.Count > 0)
                    principalItem.SubDomains = StaticFields.AdminStaticFields.LicenseByIDDic[principalItem.SubDomainID].Domains[0];
            }
            catch (Exception e)
            {
                // Errors are logged and swallowed, so a failure here never stops the principal
                // from loading.
                Log.Error("SetPrincipalSubDomain failed due to the following reason: ", e);
            }
        }

        #endregion
        #region Dashboard

        /// <summary>
        /// gets group members by groupID, cached
        /// </summary>
        public List<Members> GetGroupMembers(long principalID, bool refresh)
        {
            Log.Debug("Entering GetGroupMembers parameters are: principalID: " + principalID + ", refresh: " + refresh);
            // Members are cached per group id. The GetGroupMembers SQL function is called only on
            // refresh or a cache miss.
            var members = EntityBaseCache<Members>.GetItems(principalID);
            if (refresh || members == null)
            {
                EntityBaseCache<Members>.RemoveItems(principalID);
                var db = GetDB(false);
                var groupID = new { PrincipalID = principalID };
                var membersSql = @"SELECT * FROM GetGroupMembers(@PrincipalID)";
                members = db.Fetch<Members>(membersSql, groupID);
                EntityBaseCache<Members>.SaveItems(principalID, members);
            }
            // This assumes members is non-null after the cache or database read, because the
            // Select would fail on null.
            Log.Debug("Exiting GetGroupMembers MembersIDs: " + string.Join(", ", members.Select(x => x.ID.ToString())));
            return members;
        }

        /// <summary>
        /// Gets the delegates of the principal cached
        /// </summary>
        public List<DelegateItem> GetDelegates(long principalID, bool refresh)
        {
            // The delegate list is cached under the principal's numeric id and loaded from the
            // DASHGetDelegates table function on refresh or miss.
            var delegates = EntityBaseCache<DelegateItem>.GetItems(principalID);
            if (refresh || delegates == null)
            {
                EntityBaseCache<DelegateItem>.RemoveItems(principalID);
                var conn = GetConn();
                var p = new DynamicParameters();
                p.Add("@PrincipalID", principalID, DbType.Int32, ParameterDirection.Input);
                var delegatesFromDALSql = @"SELECT * FROM DASHGetDelegates(@PrincipalID)";
                delegates = conn.Query<DelegateItem>(delegatesFromDALSql, p).ToList();
                EntityBaseCache<DelegateItem>.SaveItems(principalID, delegates);
            }
            return delegates;
        }

        public List<DelegateItem> GetPerformingDelegates(PrincipalItem principal, bool refresh)
        {
            Log.Debug("Entering GetPerformingDelegates principalID: " + principal.PrincipalID + ", DelegatesOfCount: " + principal.DelegatesOf.Count);
            // This is the principal's own DelegatesOf list, not a copy, so the merge below changes
            // the principal in place.
            var delegates = principal.DelegatesOf;

            // The string key prefix keeps this cache separate from GetDelegates, which uses the
            // bare numeric id. The entry is overwritten on refresh without a prior RemoveItems.
            var performingDelegates = EntityBaseCache<DelegateItem>.GetItems("PerformingDelegates_" + principal.PrincipalID);
            if (refresh || performingDelegates == null)
            {
                var db = GetDB(false);
                var sql = StoredProcedures.SelraNia.DASHGetPerformingDelegates(principal.PrincipalID);
                performingDelegates = db.Fetch<DelegateItem>(sql);
                EntityBaseCache<DelegateItem>.SaveItems("PerformingDelegates_" + principal.PrincipalID, performingDelegates);
            }

            foreach (var performingDelegate in performingDelegates)
            {
                // IDs 0 and 1 are skipped, and an ID already present is not added twice. For
                // example, existing {5, 7} and performing {1, 7, 9} gives {5, 7, 9}.
                if (performingDelegate.ID > 1 && delegates.Where(d => d.ID == performingDelegate.ID).ToList().Count == 0)
                {
                    delegates.Add(performingDelegate);
                }
            }
            Log.Debug("Exiting GetPerformingDelegates new DelegatesOfCount: " + delegates.Count);
            return delegates;
        }

        /// <summary>
        /// save homepage
        /// </summary>
        public string SaveHomePage(long delegateID, DashboardItem dashboard)
        {
            // The dashboard is serialized before the update, and the same JSON string is what the
            // method returns.
            var dashboardJson = JSONHelper.ToJSON(dashboard);
            try
            {
                // The principal is loaded first so that its object can be passed to the cache
                // removal after the update.
                var principal = GetPrincipal(delegateID);
                var conn = GetConn();
                var queryStr = @"
						UPDATE ABPrincipals 
						SET	HomePage = @HomePage
						WHERE PrincipalID = @PrincipalID";
                var p = new DynamicParameters();
                p.Add("@PrincipalID", delegateID, DbType.Int64, ParameterDirection.Input);
                p.Add("@HomePage", dashboardJson, DbType.String, ParameterDirection.Input);
                conn.Execute(queryStr, p);
                conn.Query<long>(queryStr, p).ToList();
                // After the write, the loaded principal is handed to
                // PrincipalInfo.RemoveFromCache.
                BusinessLogic.PrincipalInfo.RemoveFromCache(principal);
            }
            catch (Exception e)
            {
                // Any failure, in the lookup, the update or the cache removal, is logged and
                // rethrown to the caller.
                Log.Error("SaveHomePage failed!!", e);
                throw e;
            }
            return dashboardJson;
        }
        #endregion
    }
}
