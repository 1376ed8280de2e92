/*
 * Looks up users and groups for the dashboard from a principal list that is cached in memory, and
 * falls back to SQL for group-limited searches, e-mail lookups, notification options and job title
 * updates. Most read methods go through the Users or UsersDic properties, which reload the shared
 * static list from ABPrincipals when the "isUserInCache" marker in EntityBaseCache is gone or the
 * list is empty. The GetUsersByStr overloads form a chain: the group-list overload calls the
 * single-group overload once per group, and that overload splits the text on a delimiter and sends
 * each part either to the in-memory search or to GetUsersNyStrForGroup. Results are labelled
 * "MyDomain" or "OtherDomain" by comparing each principal's SubDomainID with the requested
 * subdomain and with LicenseLogic.License.SubDomainID.
 */
namespace SelraNia.Server.Data.Dashboard
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SqlClient;
    using System.Linq;
    using SelraNia.Common.Logging;
    using SelraNia.Common.Types;
    using SelraNia.Shared.Web.Common;
    using SelraNia.Shared.Web.Common.Entities;
    using SelraNia.Shared.Web.Common.Entities.Enums;
    using SelraNia.Shared.Web.Common.Helpers;
    using Dapper;
    using NPoco;
    using static SelraNia.Server.AdminConsole.AdminModal;
    using TopSql = SelraNia.Shared.Web.Common.Entities.TopSql;

    /// <summary>
    /// Reached through the lazily created static Modal instance, while the principal cache it fills
    /// lives in static members shared by every instance.
    /// </summary>
    public class UserModal : Data.Dashboard.BaseModal
    {
        #region Initializations

        public static UserModal _Modal { get; set; }

        /// <summary>
        /// Creates the instance on first read with no lock, and then returns that same object on
        /// every later read.
        /// </summary>
        public static UserModal Modal
        {
            get
            {
                if (_Modal == null)
                {
                    _Modal = new UserModal();
                }
                return _Modal;
            }
        }

        /// <summary>
        /// Serializes cache reloads in LoadUsersIdNeeded. It is an instance field while the lists
        /// are static, so the serialization only holds among callers that share one instance, such
        /// as Modal.
        /// </summary>
        public object LockerObject = new object();

        public UserModal()
        {
        }

        /// <summary>
        /// One cached row per principal, filled by the query in LoadUsersIdNeeded. Name and email
        /// are never null because that query maps NULL to an empty string.
        /// </summary>
        public class UserForFind
        {
            public long PrincipalID { get; set; }

            public string PrincipalName { get; set; }
            public string PrimaryEmail { get; set; }

            /// <summary>
            /// Is -1 when the principal has no ABUsers row. The search code treats that value as a
            /// non-user principal.
            /// </summary>
            public UserTypesEnum UserType { get; set; }

            /// <summary>
            /// Is -1 when the principal has no ABUsers row or the row has no subdomain. The domain
            /// rules read -1 as the license's own domain.
            /// </summary>
            public long SubDomainID { get; set; }
            /// <summary>
            /// Holds a JSON object of string properties, or null or empty. GetADDataValues parses
            /// it on every search.
            /// </summary>
            public string ADData { get; set; }
        }

        /// <summary>
        /// Keyed by PrincipalName with case-insensitive comparison. If two principals share a name,
        /// the one loaded later replaces the earlier one.
        /// </summary>
        public Dictionary<string, UserForFind> UsersDic
        {
            get
            {
                LoadUsersIdNeeded();
                return UsersForFindDic;
            }
        }
        public List<UserForFind> Users
        {
            get
            {
                LoadUsersIdNeeded();
                return UsersForFind;
            }
        }

        /// <summary>
        /// Replaced as a whole list on reload, so a caller that already holds the old list keeps
        /// reading it unchanged.
        /// </summary>
        private static List<UserForFind> UsersForFind { get; set; } = new List<UserForFind>();
        private static Dictionary<string, UserForFind> UsersForFindDic { get; set; } = new Dictionary<string, UserForFind>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Reloads when the marker item has expired or been removed (see RemoveFromCache), or when
        /// the list is empty. Otherwise it returns at once.
        /// </summary>
        private void LoadUsersIdNeeded()
        {
            lock (LockerObject)
            {
                UserForFind isUserInCache = EntityBaseCache<UserForFind>.GetItem("isUserInCache");
                if (isUserInCache == null || UsersForFind.Count == 0)
                {
                    // The LEFT JOIN keeps principals without an ABUsers row, giving them UserType
                    // -1 and SubDomainID -1. PrincipalID > 1 leaves out the two lowest IDs.
                    string sql = @"
SELECT DISTINCT
	P.PrincipalID
	,ISNULL(P.PrincipalName, '') PrincipalName
	,ISNULL(P.PrimaryEmail, '') PrimaryEmail
	,CASE 
		WHEN U.UserType IS NULL THEN -1
		ELSE U.UserType
	END AS UserType
	,ISNULL(U.SubDomainID, -1) AS SubDomainID,
P.ADData
FROM ABPrincipals P 
WITH (INDEX(IX_ABPrincipals_Dashbord))
LEFT JOIN dbo.ABUsers U 
ON P.PrincipalID = U.PrincipalID
WHERE P.PrincipalID > 1";
                    Database db = GetStaticDB();
                    // The marker is saved before the fetch, so if the fetch throws, the marker
                    // still stands and only the empty-list check will trigger another reload.
                    EntityBaseCache<UserForFind>.SaveItem("isUserInCache", new UserForFind() { PrincipalName = "Cache placeholder" }, 5, true);
                    UsersForFind = db.Fetch<UserForFind>(sql);

                    if (UsersForFindDic == null)
                        UsersForFindDic = new Dictionary<string, UserForFind>(StringComparer.OrdinalIgnoreCase);

                    // Adds or overwrites entries by name. Nothing is cleared from the dictionary
                    // first.
                    UsersForFind.ForEach(i => UsersForFindDic[i.PrincipalName] = i);
                }
            }
        }
        /// <summary>
        /// Removes only the marker. The lists stay as they are until the next access to Users or
        /// UsersDic reloads them.
        /// </summary>
        public void RemoveFromCache()
        {
            EntityBaseCache<UserForFind>.RemoveItem("isUserInCache");
        }
        #endregion Initializations

        /// <summary>
        /// Splits on commas and drops empty parts, but does not trim them, so " Bob" in "Ann, Bob"
        /// only matches a name that starts with a space.
        /// </summary>
        public List<IDNameItem> GetUsersByNames(string names)
        {
            List<string> namesList = names.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries).ToList();
            return GetUsersByNames(namesList);
        }

        /// <summary>
        /// Looks up each name case-insensitively and skips unknown names without notice. A name
        /// given twice produces two items.
        /// </summary>
        public List<IDNameItem> GetUsersByNames(List<string> names)
        {
            List<IDNameItem> users = new List<IDNameItem>();

            names.ForEach(i =>
            {
                if (UsersDic.ContainsKey(i))
                {
                    UserForFind user = UsersDic[i];
                    users.Add(new IDNameItem(user.PrincipalID, user.PrincipalName));
                }
            });

            return users;
        }

        /// <summary>
        /// Returns one entry per distinct matching value, with the IDs of all users holding that
        /// value joined by commas. If onlyByMail is set, the value is PrimaryEmail; otherwise it is
        /// the propertyName key inside the user's ADData JSON.
        /// </summary>
        public List<idText> GetADDataValues(string str, string propertyName, bool onlyByMail = false)
        {
            List<idText> users = new List<idText>();

            for (int i = 0; i < Users.Count; i++)
            {
                string adDataValue = "";
                if (onlyByMail)
                {
                    adDataValue = Users[i].PrimaryEmail;
                }
                else
                {
                    string aDData = Users[i].ADData;
                    if (aDData != null && aDData != "")
                    {
                        Dictionary<string, string> dic = new Dictionary<string, string>();
                        // The JSON must deserialize into a string-to-string dictionary. Users
                        // whose ADData lacks the key keep the empty value.
                        dic = JSONHelper.ToObject<Dictionary<string, string>>(aDData);
                        if (dic.Keys.Contains(propertyName))
                        {
                            adDataValue = dic[propertyName];
                        }
                    }
                }

                // Matches the search text anywhere in the value, ignoring case. An empty str
                // matches every user, including those whose value is empty.
                if (adDataValue.IndexOf(str, StringComparison.OrdinalIgnoreCase) != -1)
                {
                    idText userValue = users.FirstOrDefault(it => it.text == adDataValue);
                    if (userValue == null)
                    {
                        users.Add(new idText()
                        {
                            id = Users[i].PrincipalID.ToString(),
                            text = adDataValue
                        });
                    }
                    else
                    {
                        // Example: users 12 and 15 both have the value "Sales" and str is "sal".
                        // The first adds an entry with id "12"; the second extends it to "12,15".
                        userValue.id += "," + Users[i].PrincipalID.ToString();
                    }
                }
            }

            return users;
        }

        /// <summary>
        /// Returns the users visible to the delegate, cached per delegateID, and optionally
        /// narrowed to members of groups taken from WebModal's GroupMembersIndirect.
        /// </summary>
        public List<DataUserForList> GetUsersData(long delegateID, long groupID = -1, bool limitToTeamMembers = false, bool refresh = false, bool obbedexIntegration = false)
        {
            List<DataUserForList> Users = new List<DataUserForList>();

            // With refresh set, the cache entry for this delegate is dropped first, so the stored
            // procedure runs again.
            if (refresh)
            {
                EntityBaseCache<DataUserForList>.RemoveItems(delegateID);
            }

            Users = EntityBaseCache<DataUserForList>.GetItems(delegateID);

            if (Users == null)
            {
                Database db = GetDB(false);
                PrincipalItem delegatee = DashboardModal.Modal.GetPrincipal(delegateID);
                long subDomainID = delegatee.SubDomainID;
                bool allowCrossDomainsUsers = SettingsModal.Modal.GetServerSettings<bool>("AllowCrossDomainUsers", true);      
                // The stored procedure is scoped to the delegatee's subdomain and to the
                // AllowCrossDomainUsers setting (default true). Its result is cached under
                // delegateID.
                Sql sql = TopSql.StoredProcedures.SelraNia.GetUsersData(subDomainID, allowCrossDomainsUsers, false);
                Users = db.Fetch<DataUserForList>(sql);
                EntityBaseCache<DataUserForList>.SaveItems(delegateID, Users);
            }

            // Team filtering needs both limitToTeamMembers and a positive groupID. The
            // obbedexIntegration filter needs groupID <= 0 and keeps members of any group in the
            // delegate's set. Any other combination returns the full cached list.
            if (limitToTeamMembers || obbedexIntegration)
            {
                List<GroupMember> groupMembers = null;

                GroupItem group = WebModal.Modal.GetGroups(delegateID);
                if (limitToTeamMembers && groupID > 0)
                {
                    groupMembers = group.GroupMembersIndirect.Where(g => g.GroupID == groupID).ToList();
                }
                else if (obbedexIntegration && groupID <= 0)
                {
                    groupMembers = new List<GroupMember>(group.GroupMembersIndirect);
                }

                if ((limitToTeamMembers && groupID > 0) || (obbedexIntegration && groupID <= 0))
                {
                    List<DataUserForList> users = new List<DataUserForList>();
                    if (groupMembers != null)
                    {
                        HashSet<long> groupMembersIDsSet = new HashSet<long>();
                        var groupMemberIDs = groupMembers.Select(gm => gm.MemberID).Distinct();
                        foreach (long gmID in groupMemberIDs)
                        {
                            if (!groupMembersIDsSet.Contains(gmID))
                            {
                                groupMembersIDsSet.Add(gmID);
                            }
                        }


                        // Builds a new filtered list rather than changing the cached one, so a
                        // later call without filtering still gets every user.
                        users = Users.Where(u => groupMembersIDsSet.Contains(u.PrincipalID)).ToList();
                    }

                    Users = users;
                }
            }

            return Users;
        }

        /// <summary>
        /// Resolves IDs against the in-memory cache. IDs not found there are dropped, and the
        /// output follows the cache's order, not the order of ids.
        /// </summary>
        public List<idTextWithGroup> GetUsersByIDs(List<long> ids, long subDomainID = -1)
        {
            Log.ServerLog.Debug($"Entering GetUsersByIDs, ids: [{string.Join(",", ids)}], subDomainID: {subDomainID}");

            // -1 means "use the license's own subdomain". This default then controls the MyDomain
            // check below.
            if (subDomainID == -1)
            {
                subDomainID = LicenseLogic.License.SubDomainID;
            }

            List<UserForFind> Users = this.Users;

            HashSet<long> idsSet = new HashSet<long>();
            foreach (long id in ids)
            {
                if (!idsSet.Contains(id))
                {
                    idsSet.Add(id);
                }
            }

            var funcIds = Users.Where(x => idsSet.Contains(x.PrincipalID));

            List<UserForFind> users = funcIds.ToList();

            // MyDomain when the user's SubDomainID equals the requested one, or when the request
            // is for the license subdomain and the user's SubDomainID is -1. The && binds tighter
            // than ||.
            List<idTextWithGroup> UsersIdText = users.ConvertAll(i => new idTextWithGroup
            {
                id = i.PrincipalID.ToString(),
                text = i.PrincipalName + (!string.IsNullOrEmpty(i.PrimaryEmail) ? " (" + i.PrimaryEmail + ")" : ""),
                Group = (i.SubDomainID == subDomainID || (subDomainID == LicenseLogic.License.SubDomainID) && i.SubDomainID == -1) ? "MyDomain" : "OtherDomain"
            });


            Log.ServerLog.Debug($"Exiting GetUsersByIDs, user names: [" + string.Join(",", UsersIdText.Select(x => x.text)) + "]");

            return UsersIdText;
        }

        /// <summary>
        /// Reads straight from the database, not the cache. The query has no filter, so every
        /// ABPrincipals row is returned.
        /// </summary>
        public List<IDNameItem> GetUsersIDName(long delegateID)
        {
            Log.ServerLog.DebugFormat("Entering GetUsersIDName delegateID:{0}", delegateID);
            List<IDNameItem> Users = new List<IDNameItem>();
            try
            {
                Database db = GetDB(false);
                PrincipalItem delegatee = DashboardModal.Modal.GetPrincipal(delegateID);

                string sql = @"
SELECT 
		P.PrincipalID AS ID
		,P.PrincipalName AS Name
	FROM ABPrincipals P
";

                Users = db.Fetch<IDNameItem>(sql);
            }
            catch (Exception ex)
            {
                Log.ServerLog.Error("GetUsersIDName failed!!");
                // Logs the failure and then rethrows, so callers still see the exception.
                throw ex;
            }

            Log.ServerLog.DebugFormat("Exiting GetUsersIDName Users Count: {0}", Users.Count);

            return Users;
        }

        /// <summary>
        /// Searches the cached principals by name, and by email too when SearchUsersByEmail is on.
        /// It filters by principal kind and domain, then builds "Name (email)" display items.
        /// Exceptions are logged and swallowed, and whatever list was built so far is returned,
        /// which is usually empty.
        /// </summary>
        public List<idTextWithGroup> GetUsersByStr(string str, FindPrincipalTypeEnum findPrincipalTypeEnum = FindPrincipalTypeEnum.GetOnlyUsers, bool limitToTeamMembers = false, bool isFromAdminConsole = false, long subDomainID = -1)
        {
            Log.ServerLog.Debug($"Entering GetUsersByStr parameters are: str:  {str} , findPrincipalTypeEnum: {findPrincipalTypeEnum}, subDomainID: {subDomainID}");

            // Counts finished stages so the error log can show how far the search got before it
            // threw.
            long step = 1;

            List<idTextWithGroup> UserIdTexts = new List<idTextWithGroup>();
            try
            {
                if (subDomainID == -1)
                {
                    subDomainID = LicenseLogic.License.SubDomainID;
                }

                step++;

                bool searchByEmail = SettingsModal.Modal.GetServerSettings<bool>("SearchUsersByEmail", false);
                bool allowCrossDomainsUsers = SettingsModal.Modal.GetServerSettings<bool>("AllowCrossDomainUsers", true);

                // Copies the list so that the RemoveAll and FindAll steps below do not shrink the
                // shared cache.
                List<UserForFind> users = new List<UserForFind>(Users);
                step++;

                // Drops the Execption and SelfDelegate user types from every kind of search.
                users.RemoveAll(i => i.UserType == UserTypesEnum.Execption || i.UserType == UserTypesEnum.SelfDelegate);
                step++;

                // Matching below already ignores case. The lowered text is what reaches the email
                // fallback at the end.
                str = str.ToLower();
                if (searchByEmail)
                {
                    users = users.FindAll(i => i.PrincipalName.IndexOf(str, StringComparison.OrdinalIgnoreCase) != -1 || i.PrimaryEmail.IndexOf(str, StringComparison.OrdinalIgnoreCase) != -1);
                }
                else
                {
                    users = users.FindAll(i => i.PrincipalName.IndexOf(str, StringComparison.OrdinalIgnoreCase) != -1);
                }
                step++;

                // UserType -1 marks principals with no ABUsers row. GetOnlyUsers removes those
                // rows and super users, GetOnlyGroups removes only the -1 rows, and
                // GetOnlyUsersAndGroups changes anything only when cross-domain users are
                // disabled.
                switch (findPrincipalTypeEnum)
                {
                    case FindPrincipalTypeEnum.GetOnlyUsersAndGroups:
                        if (!allowCrossDomainsUsers)
                        {
                            // Each -1 principal is taken out and added back only if at least one
                            // of its members passes the subdomain test. The loop stops at the
                            // first member that passes.
                            List<UserForFind> groupUsers = users.Where(i => (int)i.UserType == -1).ToList();
                            users.RemoveAll(i => (int)i.UserType == -1);
                            foreach (UserForFind user in groupUsers)
                            {
                                List<Members> members = DashboardModal.Modal.GetGroupMembers(user.PrincipalID, false);
                                foreach (Members member in members)
                                {
                                    PrincipalItem memberUserDetails = DashboardModal.Modal.GetPrincipal(member.ID, false, false);
                                    if ((memberUserDetails.SubDomainID == subDomainID) ||
                                        ((memberUserDetails.SubDomainID == LicenseLogic.License.SubDomainID && subDomainID <= 0) || (memberUserDetails.SubDomainID == -1 && subDomainID == LicenseLogic.License.SubDomainID)))
                                    {
                                        // Stamping the requested subdomain makes the re-added
                                        // entry survive the domain filter below and be labelled
                                        // MyDomain.
                                        user.SubDomainID = subDomainID;
                                        users.Add(user);
                                        break;
                                    }
                                }
                            }
                        }
                        break;
                    case FindPrincipalTypeEnum.GetOnlyUsers:
                        users.RemoveAll(i => (int)i.UserType == -1 || i.UserType == UserTypesEnum.SuperUser);
                        break;
                    case FindPrincipalTypeEnum.GetOnlyGroups:
                        users.RemoveAll(i => (int)i.UserType == -1);
                        break;
                    default:
                        break;
                }

                step++;
                // Truncates to 50 before the domain filter, so fewer than 50 results can come back
                // even when more principals match.
                users = users.Take(50).ToList();

                if (!isFromAdminConsole && !allowCrossDomainsUsers)
                {
                    // Keeps an entry only if its SubDomainID equals subDomainID, or if subDomainID
                    // is the license subdomain and the entry's value is -1. For example, with
                    // license subdomain 3: a request for 3 keeps entries with 3 and -1, while a
                    // request for 5 keeps only 5.
                    users.RemoveAll(i => i.SubDomainID != subDomainID && (subDomainID != LicenseLogic.License.SubDomainID || (subDomainID == LicenseLogic.License.SubDomainID && !(i.SubDomainID == -1))));
                }
                step++;

                UserIdTexts = users.ConvertAll(i => new idTextWithGroup
                {
                    id = i.PrincipalID.ToString(),
                    text = i.PrincipalName + (!string.IsNullOrEmpty(i.PrimaryEmail) ? " (" + i.PrimaryEmail + ")" : ""),
                    Group = (i.SubDomainID == subDomainID || (subDomainID == LicenseLogic.License.SubDomainID) && i.SubDomainID == -1) ? "MyDomain" : "OtherDomain"
                });
                step++;

                string titles = string.Join(",", UserIdTexts.Select(x => x.text));
                Log.ServerLog.Debug($"Exiting GetUsersByStr TOP 50 PrincipalNames: {titles}");

                // When nothing matched and the text is a valid address, it is returned as its own
                // item, with the address as the id instead of a principal ID.
                if (UserIdTexts.Count == 0 && IsEmailValid(str))
                {
                    UserIdTexts.Add(new idTextWithGroup { id = str, text = str, Group = "MyDomain" });
                }
            }
            catch (Exception ex)
            {
                // Reads Users again while logging, which can trigger a cache reload from inside
                // the catch block.
                Log.ServerLog.Error($"GetUsersByStr failed for string {str}, searchType: {findPrincipalTypeEnum}, error location: {step}, users count: {Users.Count}", ex);
            }

            return UserIdTexts;
        }
        /// <summary>
        /// Runs the single-group search once per group ID and merges the results, keeping the first
        /// item for each id in the order found.
        /// </summary>
        public List<idTextWithGroup> GetUsersByStr(string str, FindPrincipalTypeEnum findPrincipalTypeEnum = FindPrincipalTypeEnum.GetOnlyUsers, List<long> groupIDs = null, bool limitToTeamMembers = false, long subDomainID = -1)
        {
            // set default List for groups IDs if null, we send a list with a group of ID -1 to support the not limiting on group for loop below
            List<idTextWithGroup> requestUsers = new List<idTextWithGroup>();
            List<idTextWithGroup> retUsers = new List<idTextWithGroup>();
            HashSet<string> addedUsers = new HashSet<string>();
            // A single -1 entry means "no group", so the single-group overload takes its non-team
            // path.
            if (groupIDs == null)
            {
                groupIDs = new List<long>() { -1 };
            }

            foreach (long groupID in groupIDs)
            {

                requestUsers.AddRange(GetUsersByStr(str, findPrincipalTypeEnum, groupID, limitToTeamMembers, subDomainID));

            }

            foreach (idTextWithGroup user in requestUsers)
            {
                if (!addedUsers.Contains(user.id))
                {
                    addedUsers.Add(user.id);
                    retUsers.Add(user);
                }
            }

            return retUsers;
        }
        /// <summary>
        /// Splits the text on the UserSearchDelimiter setting (default ";") and searches each
        /// trimmed part. A group-limited team search goes to SQL; any other search uses the
        /// in-memory overload plus an email lookup.
        /// </summary>
        public List<idTextWithGroup> GetUsersByStr(string str, FindPrincipalTypeEnum findPrincipalTypeEnum = FindPrincipalTypeEnum.GetOnlyUsers,  long groupID = -1, bool limitToTeamMembers = false, long subDomainID = -1)
        {
            List<string> strUsers = new List<string>() { str };
            List<idTextWithGroup> UserIdTexts = new List<idTextWithGroup>();

            bool severalUsers = false;
            string searchUsersDelimiter = SettingsModal.Modal.GetServerSettings<string>("UserSearchDelimiter", ";");
            if (!string.IsNullOrEmpty(searchUsersDelimiter) && str.Contains(searchUsersDelimiter))
            {
                severalUsers = true;
                strUsers = str.Split(new[] { searchUsersDelimiter }, StringSplitOptions.RemoveEmptyEntries).ToList();
            }

            foreach (string item in strUsers)
            {
                string strItem = item.Trim();
                List<idTextWithGroup> users = new List<idTextWithGroup>();
                // SQL is used only when groupID is positive and limitToTeamMembers is set. The
                // in-memory search has no group membership filter.
                if (!(groupID > 0 && limitToTeamMembers))
                {
                    users = GetUsersByStr(strItem, findPrincipalTypeEnum, limitToTeamMembers, false, subDomainID);

                    // Covers inputs such as a display name with an address that matched nothing by
                    // name. The first whitespace-separated word containing "@" is used as the
                    // address.
                    if (users.Count == 0 && strItem.Contains("@"))
                    {
                        List<string> strItemWords = strItem.Split(new[] { " " }, StringSplitOptions.RemoveEmptyEntries).ToList();
                        List<string> mailAddresses = strItemWords.Where(s => s.Contains("@")).ToList();
                        if (mailAddresses.Count > 0)
                        {
                            string fixedMail = mailAddresses[0].Replace("<", "").Replace(">", "").Replace("[", "").Replace("]", "").Replace("{", "").Replace("}", "").Replace("(", "").Replace(")", "");
                            Database db = GetDB(false);
                            List<TopSql.ABEmail> aBEmails = db.FetchWhere<TopSql.ABEmail>(e => e.Email == fixedMail);
                            if (aBEmails.Count > 0)
                            {
                                // Only the first matching ABEmails row is used, even if several
                                // principals share the address.
                                PrincipalItem user = DashboardModal.Modal.GetPrincipal(aBEmails[0].PrincipalID, false, false);
                                if (user != null)
                                {
                                    users.Add(new idTextWithGroup
                                    {
                                        id = user.PrincipalID.ToString(),
                                        text = user.PrincipalName + (!string.IsNullOrEmpty(user.Email) ? " (" + user.Email + ")" : ""),
                                        Group = (user.SubDomainID == subDomainID || (subDomainID == LicenseLogic.License.SubDomainID) && user.SubDomainID == -1) ? "MyDomain" : "OtherDomain"
                                    });
                                }
                            }
                            else
                            {
                                // An address not found in ABEmails is still returned as a
                                // free-form recipient if it passes IsEmailValid.
                                if (this.IsEmailValid(fixedMail))
                                {
                                    users.Add(new idTextWithGroup
                                    {
                                        id = fixedMail,
                                        text = fixedMail,
                                        Group = "MyDomain"
                                    });
                                }
                            }
                        }
                    }
                }
                else
                {
                    users = GetUsersNyStrForGroup(strItem, findPrincipalTypeEnum, limitToTeamMembers, subDomainID, groupID);
                }

                // Only a multi-part search turns an empty part into an "Error" item with id "-1"
                // and the original text, so the caller can point out that part. A single search
                // just returns an empty list.
                if (severalUsers)
                {
                    if (users.Count == 0)
                    {
                        users.Add(new idTextWithGroup
                        {
                            id = "-1",
                            text = strItem,
                            Group = "Error"
                        });
                    }
                }

                UserIdTexts.AddRange(users);
            }

            return UserIdTexts;
        }

        /// <summary>
        /// Same kind of search as the in-memory overload, but run in SQL so it can join group
        /// membership. The inner joins to ABUsers and to the primary ABEmails row leave out
        /// principals without a user row or a primary email.
        /// </summary>
        private List<idTextWithGroup> GetUsersNyStrForGroup(string str, FindPrincipalTypeEnum findPrincipalTypeEnum, bool limitToTeamMembers, long subDomainID, long groupID)
        {
            Log.ServerLog.Debug($"Entering GetUsersNyStrForGroup parameters are: str: {str}, findPrincipalTypeEnum: {findPrincipalTypeEnum}, groupID: {groupID}, subDomainID: {subDomainID}");

            if (subDomainID == -1)
            {
                subDomainID = LicenseLogic.License.SubDomainID;
            }

            bool searchByEmail = SettingsModal.Modal.GetServerSettings<bool>("SearchUsersByEmail", false);
            bool allowCrossDomainsUsers = SettingsModal.Modal.GetServerSettings<bool>("AllowCrossDomainUsers", true);

            // The text is bound as the @Str parameter and wrapped in wildcards, so it matches
            // anywhere in the name, or in the primary email when SearchUsersByEmail is on.
            string PrincipalNameECPfilter = " P.PrincipalName LIKE N'%' + @Str + '%' ";
            if (searchByEmail)
            {
                PrincipalNameECPfilter = "(" + PrincipalNameECPfilter + " OR EP.Email LIKE N'%' + @Str + '%')";
            }

            // The excluded user type values are inlined into NOT IN as numbers taken from the
            // enum.
            List<long> notPrincipalIDs = new List<long>() { (long)UserTypesEnum.Execption };

            string addWhere = "";
            // With cross-domain users disabled, a non-license subdomain must match exactly. The
            // license subdomain also admits -1.
            if (!allowCrossDomainsUsers)
            {
                if (subDomainID != LicenseLogic.License.SubDomainID)
                {
                    addWhere = @"AND (U.SubDomainID = @SubDomainID)
            ";
                }
                else
                {
                    addWhere = @"AND (U.SubDomainID = NULL OR U.SubDomainID = -1 OR U.SubDomainID = @SubDomainID)
            ";
                }
            }

            var parames = new { Str = str, SubDomainID = subDomainID, GroupID = groupID };

            // The inner query picks up to 50 distinct principals. The outer query builds "Name
            // (Email)" and returns the raw subdomain as text in Group, which is relabelled after
            // the fetch.
            string sql1 = @"
	SELECT
		TOP 50
		A.PrincipalID AS id
		,A.PrincipalName + ' (' + A.Email + ')' AS [text]
        ,CAST(ISNULL(A.SubDomainID, -1) AS NVARCHAR(50)) AS [Group]
	FROM
	(
		SELECT DISTINCT
			TOP 50
			P.PrincipalID
			,P.PrincipalName
			,EP.Email
            ,U.SubDomainID
		FROM ABPrincipals P
		WITH (INDEX(IX_ABPrincipals_Dashbord))
		INNER JOIN dbo.ABUsers U ON P.PrincipalID = U.PrincipalID
		INNER JOIN dbo.ABEmails EP 
		WITH (INDEX(IX_ABEmails_Dashboard_FindUsers))
		ON EP.PrincipalID = P.PrincipalID AND EP.IsPrimary = 1
		WHERE U.UserType NOT IN(" + string.Join(",", notPrincipalIDs) + @")
		AND " + PrincipalNameECPfilter + @"
		" + addWhere;

            if (findPrincipalTypeEnum == FindPrincipalTypeEnum.GetOnlyUsers)
            {
                sql1 += @"AND P.PrincipalType = 1";
            }

            // Narrows to direct rows of ABGroupMembersRelations for @GroupID.
            if (groupID != -1 && limitToTeamMembers)
            {
                sql1 += @"
		AND (P.PrincipalID IN 
		(
			SELECT GM.MemberID
			FROM dbo.ABGroupMembersRelations GM
			WHERE GM.GroupID = @GroupID
		))";
            }

            sql1 += @"
	) AS A
";

            // The UseSQLRecompile setting adds a query hint that makes SQL Server compile a fresh
            // plan on each run.
            if (SettingsModal.Modal.GetServerSettings<bool>("UseSQLRecompile", false))
            {
                sql1 += "   OPTION(RECOMPILE)\r\n";
            }

            Database db = GetDB(false);

            Log.GetLog().Debug($"Getting users from DB, sql: \r\n{sql1}");
            List<idTextWithGroup> UserIdTexts = db.Query<idTextWithGroup>(sql1, parames).ToList();
            foreach (idTextWithGroup userIdText in UserIdTexts)
            {
                long subD = -1;
                Int64.TryParse(userIdText.Group, out subD);
                // Applies the same MyDomain rule as the in-memory search. If TryParse fails, subD
                // becomes 0.
                userIdText.Group = (subD == subDomainID || (subDomainID == LicenseLogic.License.SubDomainID) && subD == -1) ? "MyDomain" : "OtherDomain";

            }
            string titles = string.Join(",", UserIdTexts.Select(x => x.text));
            Log.ServerLog.Debug($"Exiting GetUsersByStr TOP 50 PrincipalNames: {titles}");

            // Same fallback as the in-memory search: a valid address with no matches comes back as
            // its own item.
            if (UserIdTexts.Count == 0 && IsEmailValid(str))
            {
                UserIdTexts.Add(new idTextWithGroup { id = str, text = str, Group = "MyDomain" });
            }

            return UserIdTexts;
        }

        /// <summary>
        /// Checks a quoted or dot-atom local part (no leading, trailing or doubled dots), an "@",
        /// and a domain whose last label is letters, ignoring case. The pattern is rebuilt on every
        /// call.
        /// </summary>
        public bool IsEmailValid(string email)
        {
            System.Text.RegularExpressions.Regex rEMail = new System.Text.RegularExpressions.Regex(@"^(?!\.)(""([^""\r\\]|\\[""\r\\])*""|([-a-z0-9!#$%&'*+/=?^_`{|}~]|(?<!\.)\.)*)(?<!\.)@[a-z0-9][\w\.-]*[a-z0-9]\.[a-z][a-z\.]*[a-z]$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            return rEMail.IsMatch(email);
        }

        /// <summary>
        /// Collects notification option rows for principals reached by the given addresses. UNION
        /// removes rows that are exact duplicates.
        /// </summary>
        public List<DelegateNotificationOptionsItems> GetUsersNotificationOptions(List<string> userEmails)
        {
            Log.GetLog().Debug("Entering GetUsersNotificationOptions");
            Database db = GetDB(false);

            // The joined string is only used in the log message. The query receives the list
            // itself.
            string ids = userEmails.Count > 0 ? string.Join(",", userEmails) : "";


            Log.GetLog().DebugFormat("GetUsersNotificationOptions - getting notification options for users {0}", ids);
            // Four branches: users whose own address matches, members of matched type 2 principals
            // used as groups, holders of rights over matched users, and holders of rights over
            // members of matched groups. The last two take options from the ABPrincipalRights row,
            // not from the principal.
            string sql = @"SELECT 
	P.PrincipalID, 
	P.PrincipalName,
	E.Email AS PrincipalEmail,
	P.PrincipalID AS DelegateID, 
	P.PrincipalName AS DelegateName,
	E.Email AS DelegateEmail,
	ISNULL(P.EmailNotificationOptions, 0) AS EmailNotificationOptions, 
	ISNULL(P.DocumentsEmailNotificationOptions, 0) AS DocumentsEmailNotificationOptions 
FROM ABPrincipals P
INNER JOIN ABEmails E ON E.PrincipalID = P.PrincipalID AND E.Email IN (@0)
WHERE P.PrincipalType = 1
UNION
SELECT 
	P.PrincipalID, 
	P.PrincipalName,
	P.PrimaryEmail,
	P.PrincipalID,
	P.PrincipalName,
	P.PrimaryEmail,
	ISNULL(P.EmailNotificationOptions, 0),
	ISNULL(P.DocumentsEmailNotificationOptions, 0)
FROM ABPrincipals P
INNER JOIN ABGroupMembers GM ON GM.MemberID = P.PrincipalID
INNER JOIN ABPrincipals G ON G.PrincipalID = GM.GroupID AND G.PrincipalType = 2
WHERE G.PrincipalID IN (SELECT PrincipalID FROM ABEmails WHERE Email IN (@0))
UNION
SELECT 
	PR.PrincipalIDWithRights, 
	P.PrincipalName,
	P.PrimaryEmail,
	PR.PrincipalID,
	P1.PrincipalName,
	E.Email,
	ISNULL(PR.EmailNotificationOptions, 0), 
	ISNULL(PR.DocumentsEmailNotificationOptions, 0)
FROM ABPrincipalRights PR
INNER JOIN ABPrincipals P ON P.PrincipalID = PR.PrincipalIDWithRights
INNER JOIN ABPrincipals P1 ON P1.PrincipalID = PR.PrincipalID
INNER JOIN ABEmails E ON E.PrincipalID = PR.PrincipalID AND Email IN (@0)
WHERE P.PrincipalType = 1 AND P1.PrincipalType = 1
UNION
SELECT 
	PR.PrincipalIDWithRights, 
	P.PrincipalName,
	P.PrimaryEmail,
	PR.PrincipalID,
	P1.PrincipalName,
	P1.PrimaryEmail,
	ISNULL(PR.EmailNotificationOptions, 0), 
	ISNULL(PR.DocumentsEmailNotificationOptions, 0)
FROM ABPrincipalRights PR
INNER JOIN ABPrincipals P ON P.PrincipalID = PR.PrincipalIDWithRights
INNER JOIN ABPrincipals P1 ON P1.PrincipalID = PR.PrincipalID
INNER JOIN ABGroupMembers GM ON GM.MemberID = P1.PrincipalID
INNER JOIN ABPrincipals G ON G.PrincipalID = GM.GroupID AND G.PrincipalType = 2
WHERE G.PrincipalID IN (SELECT PrincipalID FROM ABEmails WHERE Email IN (@0))";

            // userEmails is passed as the single @0 argument, which NPoco expands into a parameter
            // list for each IN clause.
            List<DelegateNotificationOptionsItems> result = db.Fetch<DelegateNotificationOptionsItems>(sql, userEmails);
            Log.GetLog().Debug("Exiting GetUsersNotificationOptions");
            return result;
        }

        /// <summary>
        /// Maps principal IDs to names with one query. An empty list returns an empty dictionary
        /// without touching the database.
        /// </summary>
        public Dictionary<long, string> GetPrincipalIDNamesDic(List<long> ids)
        {
            string idsStr = string.Join(",", ids);
            Log.GetLog().DebugFormat("Entering GetPrincipalIDNamesDic, ids: {0}", "[" + idsStr + "]");

            Dictionary<long, string> result = new Dictionary<long, string>();
            if (ids.Count > 0)
            {
                Database db = GetDB(false);

                // The IDs are longs, so joining them into the IN list yields only numbers and
                // commas.
                string sql = $"SELECT PrincipalID AS ID, PrincipalName AS Name FROM ABPrincipals WHERE PrincipalID IN ({idsStr})";
                List<IDNameItem> items = db.Fetch<IDNameItem>(sql);

                // IDs that do not exist are simply missing from the result.
                result = items.ToDictionary(x => x.ID, x => x.Name);
            }

            Log.GetLog().Debug("Exiting GetPrincipalIDNamesDic");
            return result;
        }

        /// <summary>
        /// Updates JobTitle for each item that has a positive ID and a non-empty name. Returns how
        /// many items qualified, or 0 after a failure.
        /// </summary>
        public int SetUsersJobByID(List<IDNameItem> data)
        {
            int c = 0;
            try
            {
                SqlConnection conn = WebModal.Modal.GetConn();

                List<IDNameItem> items = new List<IDNameItem>();
                foreach (IDNameItem item in data)
                {
                    // The count is of items sent, not of rows updated, so an ID with no ABUsers
                    // row still counts.
                    if (item.ID > 0 && !string.IsNullOrEmpty(item.Name))
                    {
                        items.Add(item);
                        c++;
                    }
                }
                if (items.Count > 0)
                {
                    // Dapper runs the UPDATE once for each element of items, binding @ID and @Name
                    // from its properties.
                    conn.Execute("UPDATE ABUsers SET JobTitle = @Name WHERE PrincipalID = @ID", items, commandType: CommandType.Text);
                }
            }
            catch (Exception ex)
            {
                Log.ServerLog.Error("SetUsersJobByID failed!!", ex);
                // Any failure, including partway through the batch, reports 0, even though earlier
                // updates may already have been applied.
                c = 0;
            }

            return c;
        }
    }
}
