/*
 * Resolves which account the current web request belongs to and keeps that answer across requests.
 * Login checks credentials against a configured directory domain or through DashboardModal. It
 * then stores the User and PrincipalItem in the shared UserDic and PrincipalDic dictionaries and
 * writes an AES-encrypted cookie holding "id|username|password|domain". On later requests
 * GetPrincipal picks a source in a fixed order: the administrator flag, the LoginHeader setting,
 * the thread session for external forms, or the cookie with the thread session as fallback. It
 * then reads the cached principal or reloads and caches it. Negative IDs mark a missing or failed
 * login: -10 by default, -20 for a LoginHeader miss, -1 for an unknown name in the failure log.
 */
using SelraNia.Common.Logging;
using SelraNia.Common.Types;
using SelraNia.Mobile.WebLogic;
using static SelraNia.Server.AdminConsole.AdminModal;
using SelraNia.Server.Common.StaticFields;
using static SelraNia.Server.Common.StaticFields.StaticFields;
using SelraNia.Server.Logic;
using SelraNia.Server.Utilities;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Base;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using NPoco;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Principal;
using System.Web;
using System.Text;
using SelraNia.Server.Utilities.DirectoryTools;

namespace SelraNia.Server.Data.Dashboard.BusinessLogic
{
    public class PrincipalInfo : BaseModal
    {
        /// <summary>
        /// While this reads true, GetPrincipal skips every lookup and hands back a synthetic
        /// administrator with ID 1 and administrator rights.
        /// </summary>
        public static bool IsApplicationAdministrator
        {
            get { return StaticFields.ServerStaticFields.IsApplicationAdministrator; }
            set { StaticFields.ServerStaticFields.IsApplicationAdministrator = value; }
        }
        /// <summary>
        /// Assembly version of the assembly holding UserModal, read once when the type initialises;
        /// SetThreadSession stamps it on each session it creates.
        /// </summary>
        public static Version version = new UserModal().GetType().Assembly.GetName().Version;

        /// <summary>
        /// The same name is used to write, read and expire the login cookie, and as the key under
        /// which the cookie is put into the thread's context parameters.
        /// </summary>
        private const String CookieName = "L";
        private static SelraNia.Common.Logging.Log.InnerLog Log = SelraNia.Common.Logging.Log.ServerLog;

        public PrincipalInfo()
        {

        }

        /// <summary>
        /// The password is hashed first, and the service path authenticates with that hash. The
        /// directory path is used only when the request has no AUTH_USER and directory
        /// authentication is enabled; it swaps the plain password back in for the LDAP check. A
        /// domainID of -1, an ID not in DomainsForLogin, or any exception there leaves the
        /// principal at -10. Every attempt is logged, but only a positive ID gets a cookie. The
        /// returned LastLoginTime is converted to UTC.
        /// </summary>
        public static PrincipalItem Login(string username, string password, long domainID = -1)
        {
            // Only the password length is written, or -1 when it is null.
            Log.Debug("Login username " + username + ", password: " + (password == null ? -1 : password.Length) + ", dmain: " + domainID +
                ", isAnonymous: " + IsAnonymous() + ", AdAuth: " + SelraNia.Server.Common.StaticFields.StaticFields.DashboardStaticFields.IsADAuth);

            var hash = Server.Utilities.SaltedHash.ComputeHash(password);
            User user = new User(username, hash);
            var loginName = username;
            // -10 is the failure value; it survives unless a branch below replaces it.
            var principal = new PrincipalItem() { PrincipalID = -10 };
            if (IsAnonymous() && Server.Common.StaticFields.StaticFields.DashboardStaticFields.IsADAuth)
            {
                try
                {
                    if (domainID > -1)
                    {
                        Log.Debug("Login AD authentication with domain " + domainID + ", domains for login count: " + Server.Common.StaticFields.StaticFields.DashboardStaticFields.DomainsForLogin.Count);
                        LoginDomainItem domain_forLogin = Server.Common.StaticFields.StaticFields.DashboardStaticFields.DomainsForLogin.Find(d => d.ID == domainID);
                        if (domain_forLogin != null)
                        {
                            user.Password = password;
                            principal = GetPrincipalFromADAuthentication(user, domain_forLogin);
                            loginName = domain_forLogin.DBName + "\\" + user.Username;
                        }
                    }
                }
                catch (Exception ex1)
                {
                    Log.Debug("Login AD authentication failed!!!", ex1);
                }
            }
            else
            {
                principal = GetPrincipalFromService(user);
            }
            // The cookie stores user.Password as it stands: the salted hash on the service path,
            // and an empty string on the directory path, because GetPrincipalFromADAuthentication
            // clears it.
            if (principal.PrincipalID > 0)
            {
                SavePrincipalToCookie(user, principal);
            }

            WriteLoginAttemptToLog(principal, loginName);
            principal.LastLoginTime = principal.LastLoginTime.ToUniversalTime(); 
            return principal;
        }

        /// <summary>
        /// Used when the server already authenticated the request (AUTH_USER). With no AUTH_USER it
        /// returns null. An existing principal is returned only when its ID is above 1. Otherwise
        /// the directory entry for that name is read, a user is created from its email address and
        /// display name, and the new principal is re-read by ID. If the directory lookup yields
        /// null, whatever the first lookup returned is passed back, which may be null.
        /// </summary>
        internal static PrincipalItem GetPrincipalAndCreatedIfNotExist()
        {
            PrincipalItem principal = null;
            var userStr = ValidateUser();
            if (string.IsNullOrWhiteSpace(userStr))
                return principal;

            principal = DashboardModal.Modal.GetPrincipal(userStr);
            if (principal != null && principal.PrincipalID > 1)
            {
                return principal;
            }
            var userADs = UsersLogic.GetAdUserOrGroupMembersByStr(userStr);

            if (userADs != null)
            {
                var uUser = UsersLogic.CreateUser(userADs.EmailAddress, "", userADs.DisplayName, "");
                principal = DashboardModal.Modal.GetPrincipal(uUser.PrincipalID);
            }

            return principal;
        }

        /// <summary>
        /// Failures and successes are logged differently. A failure looks the attempted name up
        /// again: an unknown name is logged as ID -1 with the typed name, and a known one has its
        /// counter in UserLoginAttemptsDic increased. A success writes the pending count into the
        /// database row and resets it. Example: three failed attempts and then a success store
        /// LastFailedLoginAttempts = 3 and set the counter back to 0.
        /// </summary>
        private static void WriteLoginAttemptToLog(PrincipalItem principal, string username)
        {
            if (principal.PrincipalID < 0)
            {
                var newPrincipal = DashboardModal.Modal.GetPrincipal(username);
                if (newPrincipal.PrincipalID < 0)
                {
                    newPrincipal.PrincipalID = -1;
                    newPrincipal.PrincipalName = username;
                }
                else
                {
                    // The first failure for an account creates its counter at 0, so the increment
                    // below leaves it at 1.
                    if (!DashboardStaticFields.UserLoginAttemptsDic.ContainsKey(newPrincipal.PrincipalID))
                    {
                        DashboardStaticFields.UserLoginAttemptsDic.Add(newPrincipal.PrincipalID, 0);
                    }
                    DashboardStaticFields.UserLoginAttemptsDic[newPrincipal.PrincipalID]++;
                }


                FeatureLogic.Instance.LogFeatureUsage(FeatureCode.UserLoginFailed, newPrincipal.PrincipalID, newPrincipal.PrincipalName);

                return;
            }

            // The database row is loaded and saved directly, apart from the cached PrincipalItem,
            // so the login stamp reaches storage even if the cache is stale.
            var db = GetStaticDB();
            var p = db.SingleById<ABPrincipal>(principal.PrincipalID);
            var failedAttempts = 0;
            if (DashboardStaticFields.UserLoginAttemptsDic.ContainsKey(principal.PrincipalID))
            {
                failedAttempts = DashboardStaticFields.UserLoginAttemptsDic[principal.PrincipalID];
                DashboardStaticFields.UserLoginAttemptsDic[principal.PrincipalID] = 0;
            }
            p.LastFailedLoginAttempts = failedAttempts;
            // Local server time is stored here, while Login returns its own LastLoginTime
            // converted to UTC.
            p.LastLoginTime = DateTime.Now;
            db.Save(p);

            FeatureLogic.Instance.LogFeatureUsage(FeatureCode.UserLoginSucceeded, principal.PrincipalID, principal.PrincipalName);
        }

        /// <summary>
        /// Resolves the principal through GetPrincipal without refresh, so a cached entry is used
        /// if present. Only an explicit Timeout is logged as a timeout; every other value counts as
        /// a manual logout.
        /// </summary>
        private static void WriteLogoutToLog(LogoutTypeEnum logoutType)
        {
            var principal = GetPrincipal(false, false);
            FeatureCode featureCode = FeatureCode.UserLogoutManual;
            if (logoutType == LogoutTypeEnum.Timeout)
            {
                featureCode = FeatureCode.UserLogoutTimeout;
            }

            FeatureLogic.Instance.LogFeatureUsage(featureCode, principal.PrincipalID, principal.PrincipalName);
        }
        private static PrincipalItem GetPrincipalFromADAuthentication(User user, LoginDomainItem domainItem)
        {
            PrincipalItem principal = new PrincipalItem();
            principal.PrincipalID = -10;
            LdapAuthentication ldap_authen = new LdapAuthentication(user, domainItem);
            if (ldap_authen.IsAuthenticated())
            {
                var username = string.IsNullOrEmpty(domainItem.DBName) ? user.Username : domainItem.DBName + "\\" + user.Username;
                principal = DashboardModal.Modal.GetPrincipal(username, true, true);
                user.Password = string.Empty;
            }
            if (principal.PrincipalID > 0)
            {
                Save(user, principal);
            }
            return principal;
        }

        /// <summary>
        /// DashboardModal checks the username together with the stored password value, which is the
        /// hash from Login. Successful results are cached through Save so later requests can skip
        /// this call.
        /// </summary>
        private static PrincipalItem GetPrincipalFromService(User user)
        {
            PrincipalItem principal = DashboardModal.Modal.GetPrincipal(user.Username, user.Password, true, true);
            if (principal.PrincipalID > 0)
            {
                Save(user, principal);
            }
            return principal;
        }

        /// <summary>
        /// The logout is logged first, while the current request can still be resolved to a
        /// principal. The returned PrincipalItem is a fresh empty instance.
        /// </summary>
        public static PrincipalItem Logout(LogoutTypeEnum logoutType = LogoutTypeEnum.Manual)
        {
            WriteLogoutToLog(logoutType);
            RemoveCookie(-1);
            return new PrincipalItem();
        }

        /// <summary>
        /// The server setting only switches the feature on. The user name always comes from the
        /// request parameter named "LoginHeader", and the setting's value is only logged. A missing
        /// setting, a null result or ID -1 all become -20; other negative IDs are passed through
        /// unchanged.
        /// </summary>
        public static PrincipalItem GetPrincipalIDLoginHeader()
        {
            PrincipalItem principal = null;
            var loginHeader = SettingsModal.Modal.GetServerSettings("LoginHeader", "");
            if (!string.IsNullOrEmpty(loginHeader))
            {
                var userAuthentication = HttpContextUtils.GetParameterFromContextParams("LoginHeader", "").Trim();
                Log.Debug("GetPrincipalIDLoginHeader LoginHeader: " + loginHeader + " = " + userAuthentication);

                principal = DashboardModal.Modal.GetPrincipal(userAuthentication, true, false);
            }
            if (principal == null || principal.PrincipalID == -1)
            {
                principal = new PrincipalItem();
                principal.PrincipalID = -20;
            }
            return principal;
        }

        /// <summary>
        /// The cookie is decrypted with the key from GetCode. It must split into at least four
        /// fields: ID, username, password and domain. Fewer fields leave the ID at -10. An
        /// unparsable ID field becomes 0, which is not stored and which GetPrincipal treats as not
        /// logged in. A positive ID missing from UserDic is re-added from the cookie, so a request
        /// can recover credentials the dictionary no longer holds. Any exception gives -10.
        /// </summary>
        public static long GetPrincipalIDFromCookie()
        {
            long principalID = -10;
            try
            {
                HttpCookie cookie = HttpContextUtils.GetParameterFromContextParams(CookieName,
                    (HttpCookie)null);
                if (cookie != null && !string.IsNullOrEmpty(cookie.Value))
                {
                    Log.Debug("Found Login Cookie - trying to decrypt");
                    // With UseIpEncryption on, the key includes the client address, so a cookie
                    // written from another address is read with a different key.
                    string principalIDstr = Crypto.DecryptStringAES(cookie.Value, GetCode());
                    if (!string.IsNullOrEmpty(principalIDstr))
                    {
                        Log.Debug("Found Login Cookie - decryption succedded");
                        string[] infoArr = principalIDstr.Split(new string[] { "|" },
                            StringSplitOptions.None);
                        if (infoArr.Length > 3)
                        {
                            Log.Debug("Found Login Cookie - values are verified");
                            string principalIDs = infoArr[0];
                            long.TryParse(principalIDs, out principalID);
                            string username = infoArr[1];
                            string password = infoArr[2];
                            string domain = infoArr[3];
                            User userInfoFromCookie = new User(username, password, domain);
                            lock (ServerStaticFields.UserDic)
                            {
                                if (!ServerStaticFields.UserDic.ContainsKey(principalID)
                                    && principalID > 0)
                                {
                                    Log.Debug("Found Login Cookie - principal ID was added to list");
                                    ServerStaticFields.UserDic.Add(principalID,
                                        userInfoFromCookie);
                                }
                            }
                        }
                    }
                    // The renewal pushes the expiry a year ahead. It is re-sent only when the
                    // response already carries a cookie of this name; errors are logged and do not
                    // affect the returned ID.
                    if (cookie.Expires.AddDays(1) > DateTime.Now)
                    {
                        cookie.Expires = DateTime.Now.AddYears(1);
                        try
                        {
                            if (HttpContext.Current.Response.Cookies.AllKeys.Contains(CookieName))
                            {
                                HttpContext.Current.Response.Cookies.Add(cookie);
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Error("Error setting new cookie", ex);
                        }
                    }
                }
                else
                {
                    // With no login cookie, an identity placed in the context parameters is
                    // authenticated through the service path instead. On success Save caches it
                    // and its ID is returned.
                    ABWebIdentity abWebIdentity = HttpContextUtils.GetParameterFromContextParams("ABWebIdentity",
                        (ABWebIdentity)null);
                    if (abWebIdentity != null)
                    {
                        var principal = GetPrincipalFromService(new User { Username = abWebIdentity.Name, Password = abWebIdentity.Password });
                        if (principal != null && principal.PrincipalID > 0)
                        {
                            principalID = principal.PrincipalID;
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                principalID = -10;
                Log.Error("Error Decrypting Login Cookie", ex);
            }
            return principalID;
        }

        /// <summary>
        /// The session's AccountID is taken as the principal ID, and that principal is loaded into
        /// PrincipalDic if absent, so GetPrincipal can then read it from the cache. No session or
        /// any exception gives -10.
        /// </summary>
        public static long GetPrincipalIDFromThreadSession()
        {
            long principalID = -10;
            try
            {
                CommonSessionInfo currentSession = CommonSessionInfo.GetThreadSession();
                Log.Debug("GetPrincipalIDFromThreadSession threadSession: " + currentSession);
                if (currentSession != null)
                {
                    principalID = currentSession.AccountID;
                    Log.Debug("GetPrincipalIDFromThreadSession principalID: " + principalID);
                    lock (ServerStaticFields.PrincipalDic)
                    {
                        if (!ServerStaticFields.PrincipalDic.ContainsKey(principalID))
                        {
                            PrincipalItem principal = DashboardModal.Modal.GetPrincipal(
                                principalID);
                            ServerStaticFields.PrincipalDic[principalID] = principal;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                principalID = -10;
                Log.Error("Error GetPrincipalIDFromThreadSession", ex);
            }
            return principalID;
        }


        /// <param name="loadDispatcherSettings">Whether the dispatcher settings come with the principal; the principal of this version carries none of them beside IsDispatcherSettingsChangeAllowed, so there is nothing more to load.</param>
        /// <param name="inTransaction">Whether the read takes part in the caller's transaction; the principal is read on a connection of its own (GetDB) either way.</param>
        public static PrincipalItem GetPrincipal(bool refresh = false, bool showViewDelegates = false, bool loadDispatcherSettings = true, bool inTransaction = false)
        {
			PrincipalItem principal = null;
            // The administrator short-circuit comes before any request inspection, so it holds
            // even for requests with no cookie or session.
            if (IsApplicationAdministrator)
            {
                Log.Debug("PrincipalInfo.IsApplicationAdministrator flag is active, Exiting GetPrincipal");
                var administrator = new PrincipalItem { PrincipalID = 1, Role = UserRoleEnum.Administrator.ToString() };
                UsersLogic.SetRights(administrator);
                return administrator;
            }

            // Anonymous here means the web server supplied no AUTH_USER. Such requests identify
            // the user by header, session or cookie. Otherwise DashboardModal resolves the
            // server-authenticated user in the else branch.
            if (IsAnonymous())
            {
                Log.Debug("PrincipalInfo.IsAnonymous returned true");
                long principalID = 0;
                var loginHeader = SettingsModal.Modal.GetServerSettings("LoginHeader", "");
                Log.Debug("LoginHeader =" + loginHeader);
                if (!string.IsNullOrEmpty(loginHeader))
                {
                    Log.Debug("Getting principal from login header");
                    principal = GetPrincipalIDLoginHeader();
                }
                else
                {
                    var isExternalForms = HttpContextUtils.GetParameterFromContextParams<string>(
                        "IsExternalForm", null) != null;
                    if (isExternalForms)
                    {
                        Log.Debug("External forms - Getting principalId from session");
                        principalID = GetPrincipalIDFromThreadSession();
                        Log.Debug("principalID from session: " + principalID);
                    }
                    else
                    {
                        Log.Debug("Getting principalID from cookie");
                        principalID = GetPrincipalIDFromCookie();
                        Log.Debug("principalID from cookie: " + principalID);
                        // A missing, unreadable or invalid cookie gives a negative ID, and the
                        // thread session is tried next. A cookie ID of 0 is not negative, so it
                        // skips this fallback.
                        if (principalID < 0)
                        {
                            principalID = GetPrincipalIDFromThreadSession();
                            Log.Debug("principalID from session: " + principalID);
                        }
                    }
                    if (principalID > 0)
                    {
                        // The cache check and the fallback lookup use separate lock blocks, so
                        // another thread may update the entry in between; the last writer wins.
                        var isRetrieveFromCache = false;
                        lock (ServerStaticFields.PrincipalDic)
                        {
							// With refresh set, the cached entry is ignored and the principal is
							// rebuilt from the stored User.
							if (ServerStaticFields.PrincipalDic.ContainsKey(principalID) && !refresh)
							{
								Log.Debug("Getting principal from principal dic");
								principal = ServerStaticFields.PrincipalDic[principalID];
								isRetrieveFromCache = true;
							}
                        }
                        if (!isRetrieveFromCache)
                        {
                            Log.Debug("Getting user from users dic");
                            var found = false;
                            User user = new User();
                            lock (ServerStaticFields.UserDic)
                            {
                                if (ServerStaticFields.UserDic.ContainsKey(principalID))
                                {
                                    user = ServerStaticFields.UserDic[principalID];
                                    found = true;

                                }
                            }

                            // If UserDic has no entry for the ID, principal stays null and becomes
                            // an empty PrincipalItem at the end.
                            if (found)
                            {
                                // Entries with a password (service logins, where it is the hash)
                                // are re-authenticated. Directory logins, whose password is empty,
                                // are loaded by ID.
                                if (!string.IsNullOrEmpty(user.Username) && !string.IsNullOrEmpty(user.Password))
                                {
                                    Log.Debug("Getting principal from service");
                                    principal = GetPrincipalFromService(user);
                                }
                                else
                                {
                                    Log.Debug("Getting principal from dashboard modal");
                                    principal = DashboardModal.Modal.GetPrincipal(principalID, refresh, true);
                                }
                                // Only valid results are cached, so a failed reload does not
                                // overwrite a good entry.
                                if (principal.PrincipalID > 0)
                                {
                                    Log.Debug("saving principal to principal dic");
                                    lock (ServerStaticFields.PrincipalDic)
                                    {
                                        ServerStaticFields.PrincipalDic[principalID] = principal;
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // IDs of 0 or below get a guest principal carrying the system language, so
                        // the UI can still be localised.
                        Log.Debug("Creating default principal");
                        var dafaultCul = GetSystemLang();
                        principal = new PrincipalItem { PrincipalID = -10, Lang = dafaultCul};
                    }
                }
            }
            else
            {
                // Only this branch passes showViewDelegates through.
                principal = DashboardModal.Modal.GetPrincipal(refresh, showViewDelegates);
            }

            // Callers never receive null from this method.
            principal = principal ?? new PrincipalItem();
            if (principal.PrincipalID <= 0)
            {
                Log.Debug("Exiting PrincipalInfo.GetPrincipal, principalID: " + principal.PrincipalID);
            }
            return principal;
        }

        /// <summary>
        /// The language is read from the Interface field of the principal row with ID 0.
        /// </summary>
        public static string GetSystemLang()
        {
            var db = GetStaticDB();
            var principalSystem = db.SingleById<ABPrincipal>(0);
            return principalSystem.Interface;
        }
        /// <summary>
        /// Reading the cookie can also refill UserDic as a side effect, so the lookup that follows
        /// usually finds the entry. It returns null when no valid cookie ID is stored.
        /// </summary>
        public static User GetUser()
        {
            User user = null;
            long principalID = GetPrincipalIDFromCookie();
            user = GetUser(principalID);
            return user;
        }

        /// <summary>
        /// Returns null when the ID has no entry. The stored User object itself is returned, not a
        /// copy made here.
        /// </summary>
        public static User GetUser(long principalID)
        {
            User user = null;
            lock (ServerStaticFields.UserDic)
            {
                if (ServerStaticFields.UserDic.ContainsKey(principalID))
                {
                    user = ServerStaticFields.UserDic[principalID];
                }
            }
            return user;
        }

        /// <summary>
        /// The plaintext layout must match the "|"-separated fields parsed in
        /// GetPrincipalIDFromCookie. The cookie is also put into the thread's context parameters,
        /// so later reads in the same request see the login before the browser sends the cookie
        /// back. Failures are logged, not rethrown.
        /// </summary>
        public static void SavePrincipalToCookie(User user, PrincipalItem principal)
        {
            var plainText = principal.PrincipalID + "|" + user.Username + "|" + user.Password + "|" + user.Domain;
            var value = SelraNia.Mobile.WebLogic.Crypto.EncryptStringAES(plainText, GetCode());
            HttpCookie cookie = new HttpCookie(CookieName)
            {
                Value = value,
                Expires = DateTime.Now.AddYears(1)
            };
            try
            {
                HttpContext.Current.Response.Cookies.Add(cookie);
                Log.Debug("Added principal to cookie");

                Log.Debug("Getting context parmas");
                var contextParams = HttpContextUtils.GetContextParamsFromThread();
                Log.Debug("Setting cookie to context parmas");
                contextParams[CookieName] = cookie;
                Log.Debug("Saving context params to thread");
                HttpContextUtils.SetHttpContextDataToCurrentThread(contextParams);
                Log.Debug("Finished saving context params to thread");
            }
            catch (Exception ex)
            {
                Log.Error("Error adding principal to cookie", ex);
            }
        }

        /// <summary>
        /// An empty value with an expiry one month in the past makes the browser discard the
        /// cookie; the server-side dictionaries are not touched.
        /// </summary>
        public static void RemoveCookie(long principalID)
        {
            var cookie = new HttpCookie(CookieName)
            {
                Value = "",
                Expires = DateTime.Now.AddMonths(-1),
            };
            try
            {
                HttpContext.Current.Response.Cookies.Add(cookie);
            }
            catch (Exception ex)
            {
                Log.Error("Error removing cookie " + CookieName, ex);
            }
        }


        /// <summary>
        /// Clears the principal from PrincipalDic and from the entity cache under both its login
        /// name and its ID, so no lookup path returns the stale item.
        /// </summary>
        public static void RemoveFromCache(PrincipalItem principal)
        {
            lock (ServerStaticFields.PrincipalDic)
            {
                if (ServerStaticFields.PrincipalDic.ContainsKey(principal.PrincipalID))
                {
                    ServerStaticFields.PrincipalDic.Remove(principal.PrincipalID);
                }
            }
            EntityBaseCache<PrincipalItem>.RemoveItem(principal.LoginName);
            EntityBaseCache<PrincipalItem>.RemoveItem(principal.PrincipalID);
        }

        /// <summary>
        /// Returns the server-authenticated name, or "" when there is none, which matches
        /// IsAnonymous returning true.
        /// </summary>
        public static string ValidateUser()
        {
            var user = HttpContextUtils.GetParameterFromContextParams("AUTH_USER", "");
            return user;
        }

        /// <summary>
        /// Installs the session that GetPrincipalIDFromThreadSession later reads; its accountID
        /// becomes the resolved principal ID.
        /// </summary>
        public static void SetThreadSession(long accountID, long userID)
        {
            CommonSessionInfo threadSession = new CommonSessionInfo(accountID, userID, true,
                version);
            CommonSessionInfo.SetThreadSession(threadSession);
        }

        public static bool IsAnonymous()
        {
            bool isAnonymous = false;
            isAnonymous = string.IsNullOrEmpty(HttpContextUtils.GetParameterFromContextParams("AUTH_USER", ""));
            return isAnonymous;
        }

        /// <summary>
        /// An existing entry is first removed through RemoveFromCache, which also clears the entity
        /// cache, so Add does not throw on a duplicate key. The nested lock on PrincipalDic there
        /// does not deadlock, because Monitor locks are re-entrant for the same thread.
        /// </summary>
        public static void SaveToPrincipalDic(PrincipalItem principalItem)
        {
            lock (ServerStaticFields.PrincipalDic)
            {
                if (ServerStaticFields.PrincipalDic.ContainsKey(principalItem.PrincipalID))
                {
                    RemoveFromCache(principalItem);
                }
                ServerStaticFields.PrincipalDic.Add(principalItem.PrincipalID, principalItem);
            }
        }

        /// <summary>
        /// Inserts or overwrites both entries for the principal's ID, each under its own dictionary
        /// lock. Both branches have the same effect as an indexer assignment.
        /// </summary>
        private static void Save(User user, PrincipalItem principalItem)
        {
            lock (ServerStaticFields.UserDic)
            {
                if (!ServerStaticFields.UserDic.ContainsKey(principalItem.PrincipalID))
                {
                    ServerStaticFields.UserDic.Add(principalItem.PrincipalID, user);
                }
                else
                {
                    ServerStaticFields.UserDic[principalItem.PrincipalID] = user;
                }
            }
            lock (ServerStaticFields.PrincipalDic)
            {
                if (!ServerStaticFields.PrincipalDic.ContainsKey(principalItem.PrincipalID))
                {
                    ServerStaticFields.PrincipalDic.Add(principalItem.PrincipalID, principalItem);
                }
                else
                {
                    ServerStaticFields.PrincipalDic[principalItem.PrincipalID] = principalItem;
                }
            }
        }

        private static string GetCode()
        {
            string url = GetUserCode();
            return "COOKIE_KEY_PLACEHOLDER" + url;
        }

        private static string GetUserCode()
        {
            bool useIp = SettingsModal.Modal.GetServerSettings("UseIpEncryption", false);
            // Only dots are removed, so an IPv6 address keeps its colons in the key.
            var ip = useIp ? GetVisitorIPAddress().Replace(".", "") : "";
            Log.Debug("IP: " + ip);
            return ip;
        }

        /// <summary>
        /// Tries X-Forwarded-For, then REMOTE_ADDR, then UserHostAddress. When none is set, or the
        /// value is the IPv6 loopback "::1", it falls back to an address of this server. When
        /// GetLan is passed true and a client address was found, the client address is still
        /// returned.
        /// </summary>
        public static string GetVisitorIPAddress(bool GetLan = false)
        {
            var ip = HttpContextUtils.GetParameterFromContextParams("HTTP_X_FORWARDED_FOR", "");
            Log.Debug("HTTP_X_FORWARDED_FOR: " + ip);

            if (string.IsNullOrEmpty(ip))
            {
                ip = HttpContextUtils.GetParameterFromContextParams("REMOTE_ADDR", "");
                Log.Debug("REMOTE_ADDR: " + ip);
            }
            if (string.IsNullOrEmpty(ip))
            {
                ip = HttpContextUtils.GetParameterFromContextParams("UserHostAddress", "");
                Log.Debug("UserHostAddress: " + ip);
            }
            if (string.IsNullOrEmpty(ip) || ip.Trim() == "::1")
            {
                GetLan = true;
                ip = string.Empty;
            }

            if (GetLan && string.IsNullOrEmpty(ip))
            {
                string sLocalHostname = Dns.GetHostName();
                IPHostEntry ipHostEntry = Dns.GetHostEntry(sLocalHostname);

                IPAddress[] localIPs = ipHostEntry.AddressList;

                try
                {
                    ip = localIPs[localIPs.Length - 2].ToString();
                }
                catch
                {
                    try
                    {
                        ip = localIPs[0].ToString();
                    }
                    catch
                    {
                        try
                        {
                            localIPs = Dns.GetHostAddresses(sLocalHostname);
                            ip = localIPs[0].ToString();
                        }
                        catch
                        {
                            ip = "127.0.0.1";
                        }
                    }
                }
            }

            return ip;
        }

        /// <summary>
        /// Handles HTTP Basic authentication only. The decoded "user:pass" is split so the username
        /// ends at the first colon, while the password keeps any later colons. Invalid base64 makes
        /// Convert.FromBase64String throw, and nothing here catches it. Negotiate, NTLM and any
        /// other scheme give null.
        /// </summary>
        public static User LoginScreen()
        {
            var Response = HttpContext.Current.Response;
            string authHeader = HttpContext.Current.Request.Headers["Authorization"];
            if (authHeader != null)
            {
                if (authHeader.StartsWith("Basic"))
                {
                    authHeader = authHeader.Substring("Basic".Length).Trim();
                    byte[] credentialBuffer = Convert.FromBase64String(authHeader);
                    authHeader = System.Text.Encoding.UTF8.GetString(credentialBuffer);
                    var username = authHeader.Split(':')[0];
                    var password = authHeader.Split(new[] { ':' }, 2)[1];
                    return new User(username, password);
                }
                if (authHeader.StartsWith("Negotiate"))
                {
                    authHeader = authHeader.Substring("Negotiate".Length).Trim();
                }
                if (authHeader.StartsWith("NTLM"))
                {
                    authHeader = authHeader.Substring("NTLM".Length).Trim();
                }
                return null;
            }
            else
            {
                // tell the client to show the login window
                Response.StatusCode = 401;
                // Together with the 401 status, this challenge makes a browser prompt for a
                // username and password and resend them in a Basic header.
                Response.Headers.Add("WWW-Authenticate", "Basic realm=\"SelraNia\"");
                return null;
            }
        }
    }
}
