/*
 * Manages per-session request tokens and loads dashboard items for a user. Session tokens are kept
 * both in the database and in EntityBaseCache under the session ID. Each token method reads the
 * cache first, falls back to a database lookup by ID and refills the cache, then writes any change
 * to both, all under _executeLock. ValidateClientToken checks the ABToken header, rotates expired
 * tokens through SetClientToken, and the Client increase/decrease pair counts in-flight requests
 * against MaxConcurrentRequests. GetItems checks delegation rights, then GetItemsInner serves
 * fresh cached items and loads the rest through GetItemsFromDB, which splits IDs between the main
 * and archive databases.
 */
using SelraNia.Common.Logging;
using SelraNia.Server.Archive;
using SelraNia.Server.Common.Resources;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Server.Logic;
using SelraNia.Shared.JobScheduler;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Base;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Entities.Templates;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using SelraNia.Shared.Web.Common.Entities.Users;
using Dapper;
using NPoco;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace SelraNia.Server.Data.Dashboard
{
    public partial class ServerWebModal : BaseModal
    {
        #region Public Functions
        /// <summary>
        /// Decrements the concurrent-request counter of the token keyed by the ASP.NET session ID,
        /// unlike ClientTokenRequestDecrease, which keys by the ABSessionID request header. Nothing
        /// happens when UseSessionTokens is false or the request has no session.
        /// </summary>
        public void TokenRequestDecrease(HttpContext context)
        {
            // The read-modify-write of the counter stays inside this lock so two requests of the
            // same session cannot read the same count and lose one of the updates.
            lock (_executeLock)
            {
                bool useSessionTokens = SettingsModal.Modal.GetServerSettings("UseSessionTokens", false);

                if (useSessionTokens)
                {
                    Log.Debug("Entering TokenRequestDecrease session: " + context.Session?.SessionID ?? "null");

                    int maxConcurrentRequests = SettingsModal.Modal.GetServerSettings("MaxConcurrentRequests", 5);

                    // A limit of zero or below turns counting off: the token is neither read nor
                    // changed, and only a debug line is written.
                    if (maxConcurrentRequests > 0)
                    {
                        if (context.Session != null)
                        {
                            string sessionID = context.Session.SessionID;

                            Log.Debug("Fetching token from cache");
                            ABSessionToken token = EntityBaseCache<ABSessionToken>.GetItem(sessionID);

                            // Cache miss: the row is loaded by primary key and the result is
                            // written back to the cache whether or not a row was found.
                            if (token == null)
                            {
                                Log.Debug("Fetching token from DB");
                                Database db = GetDB(false);
                                token = db.SingleOrDefaultById<ABSessionToken>(sessionID);

                                //We refresh the cache with one from the DB
                                EntityBaseCache<ABSessionToken>.SaveItem(sessionID, token);
                            }

                            if (token != null)
                            {
                                // The counter is floored at zero, so a decrease with no matching
                                // increase leaves it at 0 and skips the database write.
                                if (token.NumberOfConcurrentRequests > 0)
                                {
                                    token.NumberOfConcurrentRequests--;

                                    // The database is saved first, then the same instance is put
                                    // back in the cache so the next lookup sees the new count
                                    // without a query.
                                    Database db = GetDB(false);
                                    db.Save(token);

                                    //We keep the updated token in the cache
                                    EntityBaseCache<ABSessionToken>.SaveItem(sessionID, token);
                                }
                            }
                            else
                            {
                                // With no token in the cache or database, this branch calls
                                // SetToken and then runs this method again for the same context.
                                Log.Debug("Token doesn't exists, creating a new one");
                                SetToken(context);
                                TokenRequestDecrease(context);
                            }
                        }
                    }
                    else
                    {
                        Log.Debug("illegal NumberOfConcurrentRequests");
                    }

                    Log.Debug("Exiting TokenRequestDecrease");
                }
            }
        }

        /// <summary>
        /// Runs the DeleteOldSessionTokensEntries stored procedure under the shared lock. Unlike
        /// the other token methods it does not read UseSessionTokens, and it touches no
        /// EntityBaseCache entries. Any failure is logged and not rethrown.
        /// </summary>
        public void DeleteOldSessionTokens()
        {
            Log.Debug("Entering DeleteOldSessionTokens");

            lock (_executeLock)
            {
                try
                {
                    Database db = GetDB(false);
                    string sql = "; EXEC DeleteOldSessionTokensEntries";
                    db.Execute(sql);

                }
                catch (Exception ex)
                {
                    Log.Error("Failed delete old sessin token entries", ex);
                }
            }
            Log.Debug("Exiting DeleteOldSessionTokens");
        }

        /// <summary>
        /// Issues a new GUID token for the session named by the ABSessionID header, stores it
        /// through the SetSessionToken procedure and in the cache, and sends it in the ABToken
        /// response header. The token starts at zero concurrent requests and expires
        /// TokenExpirationTime minutes from now (default 10; issued at 14:00 with 10, it expires at
        /// 14:10). Exceptions are logged and swallowed, so callers cannot tell whether a token was
        /// issued.
        /// </summary>
        public void SetClientToken(HttpContext context)
        {
            try
            {
                string sessionID = context.Request.Headers["ABSessionID"];
                Log.Debug("Entering SetToken session: " + sessionID);

                lock (_executeLock)
                {
                    bool useSessionTokens = SettingsModal.Modal.GetServerSettings("UseSessionTokens", false);

                    if (useSessionTokens)
                    {
                        // Without the ABSessionID header no token is issued and the response is
                        // left untouched.
                        if (sessionID != null)
                        {
                            // Any ABToken header already on the response is dropped first so the
                            // response carries only the newest token.
                            context.Response.Headers.Remove("ABToken");
                            string token = Guid.NewGuid().ToString();

                            Database db = GetDB(false);

                            //Set expiration
                            int tokenExpirationTime = SettingsModal.Modal.GetServerSettings("TokenExpirationTime", 10);

                            // A zero or negative expiration issues no token. Because the header
                            // was already removed, the response then carries no ABToken at all.
                            if (tokenExpirationTime > 0)
                            {
                                DateTime tokenExpirationDateTime = DateTime.Now.AddMinutes(tokenExpirationTime);

                                var principal = PrincipalInfo.GetPrincipal();

                                Sql sql = StoredProcedures.SelraNia.SetSessionToken(sessionID, token, tokenExpirationDateTime, principal.PrincipalID);
                                db.Execute(sql);

                                // The cached entry is built from the values just passed to the
                                // procedure instead of being re-read, so the next cache lookup
                                // needs no query.
                                ABSessionToken sessionToken = new ABSessionToken()
                                {
                                    SessionID = sessionID,
                                    Token = token,
                                    NumberOfConcurrentRequests = 0,
                                    TokenExpirationTime = tokenExpirationDateTime,
                                    PrincipalID = principal.PrincipalID,
                                    CreationTime = DateTime.Now,
                                    UpdateTime = DateTime.Now
                                };
                                EntityBaseCache<ABSessionToken>.SaveItem(sessionID, sessionToken);
                                context.Response.Headers.Add("ABToken", token);
                            }
                            else
                            {
                                Log.Debug("illegal tokenExpirationTime");
                            }
                        }
                    }
                    else
                    {
                        Log.Debug("UseSessionTokens is false");
                    }
                }

                Log.Debug("Exiting SetToken");
            }
            catch (Exception ex)
            {
                Log.Error("Error occured in SetClientToken", ex);
            }
        }

        /// <summary>
        /// Accepts the request only if its ABToken matches the server token of the ABSessionID
        /// session, and rotates the token once it has expired. Unlike SetClientToken, exceptions
        /// are logged and rethrown, so a missing or mismatched token aborts the request with an
        /// HttpException.
        /// </summary>
        public void ValidateClientToken(HttpContext context)
        {
            try
            {
                string sessionID = context.Request.Headers["ABSessionID"];
                Log.Debug("Entering ValidateToken session: " + sessionID);

                lock (_executeLock)
                {
                    bool useSessionTokens = SettingsModal.Modal.GetServerSettings("UseSessionTokens", false);

                    if (useSessionTokens)
                    {
                        // A request without the ABSessionID header passes with no token check.
                        if (sessionID != null)
                        {
                            string token = context.Request.Headers.Get("ABToken");

                            Log.Debug("Fetching token from cache");
                            ABSessionToken serverToken = EntityBaseCache<ABSessionToken>.GetItem(sessionID);

                            if (serverToken == null)
                            {
                                Log.Debug("Fetching token from DB");
                                Database db = GetDB(false);
                                serverToken = db.SingleOrDefaultById<ABSessionToken>(sessionID);

                                //We refresh the cache with one from the DB
                                EntityBaseCache<ABSessionToken>.SaveItem(sessionID, serverToken);
                            }

                            if (serverToken != null)
                            {
                                // With no token on the request, one already placed on the response
                                // during this request is used instead. The request is rejected
                                // only when both are empty.
                                if (String.IsNullOrEmpty(token))
                                {
                                    token = context.Response.Headers.Get("ABToken");

                                    if (String.IsNullOrEmpty(token))
                                    {
                                        Log.Error("No token Header available, aborting request for session: " + sessionID);
                                        throw new HttpException("Token Header not available");
                                    }
                                }

                                // A mismatch is still accepted when it equals the token saved
                                // under sessionID + "_OLD" at the last rotation. Requests still
                                // carrying the previous token therefore keep working after a new
                                // one is issued.
                                if (serverToken.Token != token)
                                {
                                    ABSessionToken oldServerToken = EntityBaseCache<ABSessionToken>.GetItem(sessionID + "_OLD");

                                    if (oldServerToken == null || oldServerToken.Token != token)
                                    {
                                        throw new HttpException("request Token is not valid");
                                    }

                                }

                                Log.Debug("Token validated");
                                // Expiry is checked only after the token matched, and the request
                                // still goes on. The expired token becomes the _OLD entry, and a
                                // new token is set on the response.
                                if (serverToken.TokenExpirationTime < DateTime.Now)
                                {
                                    Log.Debug("Tokenm expired, creating new token");
                                    EntityBaseCache<ABSessionToken>.SaveItem(sessionID + "_OLD", serverToken, 1);
                                    SetClientToken(context);
                                }
                            }
                            else
                            {
                                // When the session has no token anywhere, a new one is issued and
                                // the request is let through.
                                Log.Debug("Token doesn't exists, creating a new one");
                                SetClientToken(context);
                            }
                        }

                    }
                    else
                    {
                        Log.Debug("UseSessionTokens is false");
                    }
                }

                Log.Debug("Exiting ValidateToken");
            }

            catch (Exception ex)
            {
                Log.Error("Error occured in ValidateClientToken", ex);
                throw ex;
            }
        }

        /// <summary>
        /// Counts one more in-flight request for the ABSessionID session and rejects the request
        /// when the count has reached MaxConcurrentRequests (default 5). With a limit of 5, a count
        /// of 5 throws before incrementing, and a count of 4 becomes 5. UseSessionTokens is read
        /// before the lock is taken, and an empty session ID changes nothing.
        /// </summary>
        public void ClientTokenRequestIncrease(HttpContext context)
        {
            bool useSessionTokens = SettingsModal.Modal.GetServerSettings("UseSessionTokens", false);

            if (useSessionTokens)
            {
                string sessionID = context.Request.Headers["ABSessionID"];
                Log.Debug("Entering ClientTokenRequestIncrease session: " + sessionID);


                lock (_executeLock)
                {
                    //Increase number of concurrent requests
                    int maxConcurrentRequests = SettingsModal.Modal.GetServerSettings("MaxConcurrentRequests", 5);

                    if (maxConcurrentRequests > 0)
                    {
                        if (!String.IsNullOrEmpty(sessionID))
                        {
                            Log.Debug("Fetching token from cache");
                            ABSessionToken token = EntityBaseCache<ABSessionToken>.GetItem(sessionID);

                            if (token == null)
                            {
                                Log.Debug("Fetching token from DB");
                                Database db = GetDB(false);
                                token = db.SingleOrDefaultById<ABSessionToken>(sessionID);

                                //We refresh the cache with one from the DB
                                EntityBaseCache<ABSessionToken>.SaveItem(sessionID, token);
                            }

                            if (token != null)
                            {
                                // The thread's UI culture is switched to the principal's language
                                // before the exception is built, so the Strings resource message
                                // resolves in that language. The culture stays changed for the
                                // rest of the thread's work.
                                if (token.NumberOfConcurrentRequests >= maxConcurrentRequests)
                                {
                                    Log.Error("Max concurrent requests reached, aborting request");

                                    var principal = PrincipalInfo.GetPrincipal();

                                    System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(principal.Lang);

                                    throw new SelraNia.Common.Logging.LogicException(Strings.MaxNumberOfRequestsExceeded, ServerErrorCodes.MaxNumberOfRequestsExceeded);
                                }

                                // Incremented, saved, then recached with the same instance, so the
                                // matching decrease reads the updated count from the cache.
                                token.NumberOfConcurrentRequests++;

                                Database db = GetDB(false);
                                db.Save(token);

                                //We keep the updated token in the cache
                                EntityBaseCache<ABSessionToken>.SaveItem(sessionID, token);
                            }
                            else
                            {
                                Log.Debug("Token doesn't exists, creating a new one");
                                SetToken(context);
                                TokenRequestIncrease(context);
                            }
                        }
                    }
                    else
                    {
                        Log.Debug("illegal NumberOfConcurrentRequests");
                    }

                    Log.Debug("Exiting ClientTokenRequestIncrease");
                }
            }
        }

        /// <summary>
        /// Counterpart of ClientTokenRequestIncrease, keyed by the ABSessionID header. It lowers
        /// the counter by one but never below zero, and ignores a missing or empty session ID.
        /// </summary>
        public void ClientTokenRequestDecrease(HttpContext context)
        {
            bool useSessionTokens = SettingsModal.Modal.GetServerSettings("UseSessionTokens", false);

            if (useSessionTokens)
            {
                string sessionID = context.Request.Headers["ABSessionID"];
                Log.Debug("Entering ClientTokenRequestDecrease session: " + sessionID);

                lock (_executeLock)
                {
                    int maxConcurrentRequests = SettingsModal.Modal.GetServerSettings("MaxConcurrentRequests", 5);

                    if (maxConcurrentRequests > 0)
                    {
                        if (!String.IsNullOrEmpty(sessionID))
                        {
                            Log.Debug("Fetching token from cache");
                            ABSessionToken token = EntityBaseCache<ABSessionToken>.GetItem(sessionID);

                            if (token == null)
                            {
                                Log.Debug("Fetching token from DB");
                                Database db = GetDB(false);
                                token = db.SingleOrDefaultById<ABSessionToken>(sessionID);

                                //We refresh the cache with one from the DB
                                EntityBaseCache<ABSessionToken>.SaveItem(sessionID, token);
                            }

                            // The token is saved to the database and cache only when the count was
                            // above zero. A token already at zero is left as it is.
                            if (token != null)
                            {
                                if (token.NumberOfConcurrentRequests > 0)
                                {
                                    token.NumberOfConcurrentRequests--;

                                    Database db = GetDB(false);
                                    db.Save(token);

                                    //We keep the updated token in the cache
                                    EntityBaseCache<ABSessionToken>.SaveItem(sessionID, token);
                                }
                            }
                            else
                            {
                                Log.Debug("Token doesn't exists, creating a new one");
                                SetToken(context);
                                TokenRequestDecrease(context);
                            }
                        }
                    }
                    else
                    {
                        Log.Debug("illegal NumberOfConcurrentRequests");
                    }

                    Log.Debug("Exiting ClientTokenRequestDecrease");
                }
            }
        }

        #endregion

        #region Private Functions
        /// <summary>
        /// Joins the values with ", " for log output. An empty sequence gives an empty string.
        /// </summary>
        private string LogJoinList(IEnumerable<string> list)
        {
            return string.Join(", ", list.ToArray());
        }



        /// <summary>
        /// Marks an unread item as read for delegateID unless its Status is 1 or 11. It then
        /// removes the item and each of its parent items from the item cache so their next load is
        /// rebuilt. The in-memory item is updated to match: IsRead is set and TStamp is raised by
        /// one.
        /// </summary>
        public void SetIsReadIfNeeded(long delegateID, Item item)
        {
            if (!item.IsRead && item.Status != 1 && item.Status != 11)
            {
                WebModal.Modal.SetIsRead(delegateID, new List<long>() { item.DocID }, true);

                EntityBaseCache<Item>.RemoveItem(item.DocID);
                item.ParentItems?.ForEach(i => EntityBaseCache<Item>.RemoveItem(i.DocID));

                item.IsRead = true;
                item.TStamp += 1;
            }
        }

        /// <summary>
        /// Sets IsRead on the given principal's ABDocPrincipals rows for the listed documents and
        /// raises each document's TStamp in ABDocs. The IDs are joined with commas, so [5, 7] gives
        /// DocID IN(5,7). An empty list produces IN(), and that error, like any other, is only
        /// logged.
        /// </summary>
        public void SetIsRead(long delegateID, List<long> docIDs, bool isRead)
        {
            string docIDsStr = String.Join(",", docIDs);

            try
            {
                string sql = @"
			UPDATE DP SET DP.IsRead = @IsRead
			FROM dbo.ABDocPrincipals DP
			WHERE DP.DocID IN(" + docIDsStr + ") AND PrincipalID = @PrincipalID" + @"
			";

                // The TStamp update is appended to the same batch so both statements run in one
                // Execute call with the same parameters.
                sql += " UPDATE ABDocs SET TSTamp = TSTamp + 1 WHERE DocID IN(" + docIDsStr + ")";

                Database db = GetDB(false);
                var dformat = new { PrincipalID = delegateID, IsRead = isRead };
                db.Execute(sql, dformat);
            }
            catch (Exception ex)
            {
                Log.Error("SetIsRead Failed for " + docIDsStr, ex);
            }
        }

        /// <summary>
        /// Returns true when any ABQueue row with Type 3 and a Status other than -1 or 3 has Info
        /// text containing "DocID":&lt;docID&gt; followed by a non-digit. The [^0-9] class keeps
        /// docID 12 from matching "DocID":123. Errors are logged and give false.
        /// </summary>
        public bool IsInAutoInsertion(long docID)
        {
            bool res = false;

            try
            {

                string sql = "SELECT * from ABQueue where Type = 3 and Status NOT IN (-1,3) AND Info Like '%\"DocID\":" + docID + "[^0-9]%'";

                Database db = GetDB(false);

                var list = db.Fetch<ABQueue>(sql);

                if (list != null && list.Count > 0)
                {
                    res = true;
                }
            }
            catch (Exception ex)
            {
                Log.Error("IsInAutoInsertion Failed for " + docID, ex);
            }
            return res;
        }

        /// <summary>
        /// Resolves the current principal and defers to the overload below.
        /// </summary>
        public List<Item> GetItems(long delegateID, List<long> docIDs, bool showSubItems = false, long employeeID = -1, bool ignoreDelegationPermissions = false, Selected selected = null, bool? isInArciveDB = null)
        {
            var principal = PrincipalInfo.GetPrincipal();

            List<Item> retVal = GetItems(principal, delegateID, docIDs, showSubItems, employeeID, ignoreDelegationPermissions, selected, isInArciveDB);

            return retVal;
        }

        /// <summary>
        /// Returns null instead of items when the permission check fails, and logs the attempt as
        /// an InvalidSecurityCheck feature use and a warning. The target user is employeeID if set,
        /// else delegateID, else the principal. For example, employeeID -1 with delegateID 42 gives
        /// 42, and both -1 gives principalID.
        /// </summary>
        public List<Item> GetItems(PrincipalItem principal, long delegateID, List<long> docIDs, bool showSubItems = false, long employeeID = -1, bool ignoreDelegationPermissions = false, Selected selected = null, bool? isInArciveDB = null)
        {
            long principalID = principal.PrincipalID;

            Log.Debug("Entering GetItems parameters are: principalID: " + principalID + ", delegateID: " + delegateID + ", docIDs: " + String.Join(",", docIDs) + ", employeeID: " + employeeID + ", ignoreDelegationPermissions: " + ignoreDelegationPermissions);

            List<Item> res = null;

            // Ignoring permissions forces delegateID to 1, so with employeeID -1 the items are
            // read for user 1.
            if (ignoreDelegationPermissions)
                delegateID = 1;

            long userID = employeeID != -1 ? employeeID : delegateID;

            userID = userID != -1 ? userID : principalID; //All departments are delegated to Admin therefore

            long selectedTeamID;
            ModuleTypeEnum selectedModuleType;
            if (selected != null)
            {
                selectedModuleType = selected.ModuleEnum;
                selectedTeamID = selected.TeamID;
            }
            else
            {
                selectedModuleType = ModuleTypeEnum.ModuleCoordinational;
                selectedTeamID = -1;
            }
            Log.Debug("Got Parameters ModuleType: " + selectedModuleType.ToString() + " and GroupID: " + selectedTeamID.ToString() + " from cookie");

            // Use to open Data in case the user is admin or delegate for this person.
            if ((principal.IsAdmin || ignoreDelegationPermissions || !DashboardModal.Modal.IsDelegate(userID, principal)
                || (DashboardModal.Modal.IsMyDelegate(userID, principal) || DashboardModal.Modal.IsMyEmployee(userID, principal)
                 || DashboardModal.Modal.IsMyIndirectEmployee(userID, principal) || DashboardModal.Modal.IsMyPerformingDelegate(userID, principal) || DashboardModal.Modal.IsMyGroup(selectedTeamID, userID))))
            {
                // Reached when the principal is admin, permissions are ignored, IsDelegate is
                // false for userID, or a relationship check holds. Those checks are delegate,
                // direct or indirect employee, performing delegate, or membership of the selected
                // team.
                res = GetItemsInner(principal, userID, docIDs, showSubItems, ignoreDelegationPermissions, selected, isInArciveDB);
            }

            //For security reasons, we log to service log each opening of a data item without delegation permissions
            if (res == null)
            {
                long SelectedTeamID = -1;
                ModuleTypeEnum SelectedModuleType = ModuleTypeEnum.ModuleCoordinational;
                if (selected != null)
                {
                    SelectedModuleType = selected.ModuleEnum;
                    SelectedTeamID = selected.TeamID;
                }

                // Logged with the selected module and team, which default to ModuleCoordinational
                // and -1 when nothing is selected.
                string description = "PrincipalID: " + principalID + ", UserID: " + userID + ", DocID: " + String.Join(",", docIDs) + ", ModuleType: " + SelectedModuleType + ", GroupID: " + SelectedTeamID;
                FeatureLogic.Instance.LogFeatureUsage(FeatureCode.InvalidSecurityCheck, String.Join(",", docIDs), description);
                Log.Warn("Trying to access item with no permission, " + description);
            }

            // "-1" in this log line stands for a null result.
            Log.Debug("Exiting GetItems DocIDs: " + (res == null ? "-1" : String.Join(",", res.Select(x => x.DocID))));

            return res;
        }

        /// <summary>
        /// Splits docIDs into items served from the cache and items loaded from the database, then
        /// restores the caller's order and applies per-user info to each item. Caching is off when
        /// ItemsCachingTime is 0 (default 720), and then every ID goes to the database.
        /// </summary>
        private List<Item> GetItemsInner(PrincipalItem principal, long userID, List<Int64> docIDs, bool showSubItems, bool ignoreDelegationPermissions, Selected selected, bool? isInArciveDB = null)
        {
            Log.Debug("Entering GetItemsInner principalID: " + principal.PrincipalID + ", userID: " + userID + ", docIDs: " + String.Join(",", docIDs) + ", showSubItems: " + showSubItems + ", ignoreDelegationPermissions: " + ignoreDelegationPermissions);

            bool noCache = SettingsModal.Modal.GetServerSettings("ItemsCachingTime", 720) == 0;

            List<Item> res = new List<Item>();
            List<long> docIDsDB = new List<long>();
            if (noCache)
            {
                docIDsDB.AddRange(docIDs);
            }
            else
            {
                foreach (Int64 docId in docIDs)
                {
                    //We try to fetch it from the cache
                    bool isUpdated = false;

                    Item cachedItem = EntityBaseCache<Item>.GetItem(docId);

                    Item item = null;
                    if (cachedItem != null)
                    {
                        // The caller receives the result of Copy(), and the loop below changes
                        // that, not the cached entry itself.
                        item = cachedItem.Copy();
                    }

                    if (item == null)
                    {
                        Log.Debug("Item " + docId + " does not exist in cache, need to fetch from DB");
                        isUpdated = true;
                    }
                    else
                    {
                        //We found it in the cache so we need to verify that it was updated
                        isUpdated = !IsItemUpdated(docId, item.TStamp);
                        //One of the SubItems could have been updated as well so uf isUpdated is false,
                        //We force the Items to be refreshed if the SubItems were updated.
                        if (!isUpdated && item.SubItems != null)
                        {
                            // isUpdated is true when the entry must be reloaded, meaning
                            // IsItemUpdated returned false. One stale sub-item forces its parent
                            // to reload, and the loop stops at the first stale one.
                            foreach (Item subitem in item.SubItems)
                            {
                                isUpdated = !IsItemUpdated(subitem.DocID, subitem.TStamp);
                                if (isUpdated)
                                {
                                    break;
                                }
                            }
                        }
                    }

                    //if item doesn't exists in the cache, or it was updated in the DB after it was cached, it needs to be fetched from the DB
                    if (isUpdated)
                    {
                        docIDsDB.Add(docId);
                    }
                    //Otherwise, it can be taken from the cache
                    else
                    {
                        res.Add(item);
                    }
                }
            }

            // Database results are appended after the cache hits, so the list is out of the
            // caller's order until the sort below.
            if (docIDsDB.Count > 0)
            {
                Log.Debug("Getting Items " + String.Join(",", docIDsDB) + " from DB");
                res.AddRange(GetItemsFromDB(principal, userID, docIDsDB, showSubItems, ignoreDelegationPermissions, selected, isInArciveDB));
            }
            long selectedTeamId = selected != null ? selected.TeamID : -1;
            if (res != null)
            {
                // Puts the items back in the order of docIDs, whichever source each one came from.
                res = SortItemsAccordingToDocIDsList(docIDs, res);

                // Templates are read as a built-in admin principal (ID 1) rather than the caller,
                // so the field lookup is the same for every caller.
                PrincipalItem systemPrincipal = new PrincipalItem()
                {
                    PrincipalID = 1,
                    Role = UserRoleEnum.Admin.ToString()
                };

                var templFldDic = TemplateModal.Modal.GetTemplates(systemPrincipal).FieldsDic;

                for (int i = 0; i < res.Count; i++)
                {
                    Item item = res[i];
                    // Sub-items are replaced by an empty list, not null, when they were not
                    // requested.
                    if (!showSubItems)
                    {
                        item.SubItems = new List<Item>();
                    }

                    // The item is passed by ref and then written back, so a replaced instance also
                    // ends up in the list.
                    SetUserInfoToItem(ref item, userID, !ignoreDelegationPermissions, ref templFldDic, selectedTeamId);

                    res[i] = item;
                }
            }

            Log.Debug("Exiting GetItemsInner with item: " + String.Join(",", res));

            return res;
        }

        /// <summary>
        /// When ArchiveEnabled is set, each ID goes either to the archive or to the main database.
        /// A given isInArciveDB decides for all IDs at once; otherwise ArchiveLogic is asked for
        /// each ID. The archive name gets a trailing dot, so "X" becomes "X.", and that form is
        /// passed to the SQL builders.
        /// </summary>
        private List<Item> GetItemsFromDB(PrincipalItem principal, long userID, List<long> docIDs, bool showSubItems, bool ignoreDelegationPermissions, Selected selected, bool? isInArciveDB = null)
        {
            Log.Debug("Entering GetItemFromDB principalID: " + principal.PrincipalID + ", userID: " + userID + ", docID: " + String.Join(",", docIDs) + ", ignoreDelegationPermissions: " + ignoreDelegationPermissions);

            List<long> docIDsDB = new List<long>(docIDs);
            List<long> docIDsArchive = new List<long>();

            string dbName = "";
            bool archiveEnabled = SettingsModal.Modal.GetServerSettings("ArchiveEnabled", false);

            //Test if item is in archive DB
            if (archiveEnabled)
            {
                // Only when the archive is enabled is the main list rebuilt from scratch.
                // Otherwise every ID stays in it and dbName remains empty.
                docIDsDB = new List<long>();
                dbName = SettingsModal.Modal.GetServerSettings("ArchiveDatabaseName", "");
                if (!String.IsNullOrWhiteSpace(dbName))
                {
                    dbName = dbName + ".";
                }

                foreach (Int64 docId in docIDs)
                {
                    bool isDocInArchive = isInArciveDB.HasValue ? isInArciveDB.Value : ArchiveLogic.Modal.IsInArchiveDB(docId);

                    if (isDocInArchive)
                    {
                        docIDsArchive.Add(docId);
                    }
                    else
                    {
                        docIDsDB.Add(docId);
                    }
                }
            }
            DynamicParameters parameters = new DynamicParameters();
            string sqlItem = GetItemsBaseSql(principal, userID, docIDsDB, selected, out parameters, "");

            // The main query passes isInArciveDB through unchanged, while the archive query below
            // always passes true along with dbName.
            List<Item> res = GetItemsFromSql(sqlItem, parameters, docIDsDB, userID, principal, ignoreDelegationPermissions, isInArciveDB);

            if (docIDsArchive.Count > 0)
            {
                sqlItem = GetItemsBaseSql(principal, userID, docIDsArchive, selected, out parameters, dbName);

                // Archive results are appended after the main ones, and GetItemsInner restores the
                // requested order afterwards.
                res.AddRange(GetItemsFromSql(sqlItem, parameters, docIDsArchive, userID, principal, ignoreDelegationPermissions, true, dbName));
            }

            Log.Debug("Exiting GetItemsFromDB for docIDs: " + String.Join(",", docIDs));

            return res;
        }

        #endregion
    }
}
