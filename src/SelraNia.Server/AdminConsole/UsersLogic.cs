using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using NPoco;
using SelraNia.Common.Entities.Objects;
using SelraNia.Common.Logging;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Server.Utilities;
using SelraNia.Server.Utilities.DirectoryTools;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Admin;
using SelraNia.Shared.Web.Common.Entities.Base;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using SelraNia.Shared.Web.Common.Helpers;
using KeyValue = SelraNia.Common.Entities.KeyValue;
using User = SelraNia.Shared.Web.Common.Entities.Admin.User;
using ClientType = SelraNia.Common.Types.ClientType;
using UserType = SelraNia.Common.Types.UserType;

namespace SelraNia.Server.AdminConsole
{
	/// <summary>
	/// The admin console's users and groups: reading and saving principals (ABPrincipals, ABUsers, ABEmails,
	/// ABGroupMembers, ABPrincipalRights, ABManagerEmployee), their roles (the netsqlazman role items),
	/// the Active Directory sync through DirectorySeeker and the user transfer queue (ABTransferQueue).
	/// </summary>
	public class UsersLogic : BaseModal
	{
		/// <summary>
		/// These values also appear literally in GetFullPrincipal's SQL (PrincipalType = 2,
		/// Authentication = 1, UserType = 60). Changing one here needs that SQL changed too.
		/// </summary>
		private const int PrincipalTypeUser = 1;
		private const int PrincipalTypeGroup = 2;
		private const int AuthenticationNT = 1;
		private const int AuthenticationForms = 2;
		private const int UserTypeDisabled = 60;
		private const long NotifyOnlyRoleID = -2;

		private static readonly object rolesLock = new object();
		private static List<IDNameItem> userRoles;
		private static readonly Dictionary<long, List<IDNameItem>> rolesByRoleID = new Dictionary<long, List<IDNameItem>>();

		/// <summary>
		/// The field is named Log and hides the Log class here, so the class is written in full.
		/// </summary>
		private readonly Log.InnerLog Log = SelraNia.Common.Logging.Log.ServerLog;

		#region Settings

		/// <summary>AD sync reads the proxyAddresses (smtp:) of users as additional e-mails.</summary>
		public bool SyncProxyAddresses
		{
			get { return SettingsModal.Modal.GetServerSettings("SyncProxyAddresses", false); }
		}

		/// <summary>The AD attribute that marks a disabled user: "[attribute;value1,value2]".</summary>
		public string DisabledUserField
		{
			get { return SettingsModal.Modal.GetServerSettings("DisabledUserField", ""); }
		}

		/// <summary>The AD attribute that names a user's sub domain ("mail": by the e-mail's domain).</summary>
		public string SubDomainsField
		{
			get { return SettingsModal.Modal.GetServerSettings("SubDomainsField", ""); }
		}

		#endregion

		#region Roles

		/// <summary>
		/// The roles of the authorization store in their sort order (the role's attribute, as the users count orders them;
		/// LicenseLogic's cascading takes each role's parent from this order), plus NotifyOnly (-2), loaded once.
		/// </summary>
		public List<IDNameItem> UserRoles
		{
			get
			{
				lock (rolesLock)
				{
					// Loaded once per process: nothing in this class clears userRoles or
					// rolesByRoleID. The shared lists themselves are returned, so a caller that
					// changes one changes it for every caller.
					if (userRoles == null)
					{
						var db = GetDB(false);
						// Roles sort by their lowest numeric attribute value, then by name. A role
						// without attributes has a NULL minimum, which SQL Server sorts first. A
						// non-numeric attribute value makes the CAST, and so the whole query,
						// fail.
						var roles = db.Fetch<IDNameItem>(@"SELECT I.ItemId AS ID, I.Name FROM netsqlazman_ItemsTable (NOLOCK) I WHERE I.ItemType = 0
							ORDER BY (SELECT MIN(CAST(A.AttributeValue AS INT)) FROM netsqlazman_ItemAttributesTable (NOLOCK) A WHERE A.ItemId = I.ItemId), I.Name");
						// NotifyOnly (-2) is not in the store; it is appended last.
						roles.Add(new IDNameItem { ID = NotifyOnlyRoleID, Name = UserRoleEnum.NotifyOnly.ToString() });
						userRoles = roles;
					}
					return userRoles;
				}
			}
		}

		/// <summary>
		/// The roles a principal of the role has: the role and the roles it contains (netsqlazman_ItemsHierarchyTable),
		/// NotifyOnly for a principal without a role (0) and Group for a group (-1).
		/// </summary>
		public List<IDNameItem> GetRolesByRoleID(long roleID)
		{
			// 0 (no role) and -2 give NotifyOnly, and any other negative ID gives a group. These
			// lists are built anew on each call and never cached.
			if (roleID == 0 || roleID == NotifyOnlyRoleID)
			{
				return new List<IDNameItem> { new IDNameItem { ID = NotifyOnlyRoleID, Name = UserRoleEnum.NotifyOnly.ToString() } };
			}
			if (roleID < 0)
			{
				return new List<IDNameItem> { new IDNameItem { ID = roleID, Name = "Group" } };
			}
			lock (rolesLock)
			{
				List<IDNameItem> roles;
				if (rolesByRoleID.TryGetValue(roleID, out roles))
				{
					return roles;
				}
			}
			// The query runs outside the lock, so concurrent misses on one roleID may each query;
			// the later result is the one stored.
			var db = GetDB(true);
			// The anchor is cast so its column type matches the recursive part, which SQL Server
			// requires. DISTINCT drops a role reached by two paths. A cycle in the hierarchy stops
			// the query with an error at SQL Server's default limit of 100 recursions.
			var result = db.Fetch<IDNameItem>(@";WITH R (ItemId) AS
(
	SELECT CAST(@0 AS INT)
	UNION ALL
	SELECT H.ItemId FROM netsqlazman_ItemsHierarchyTable H INNER JOIN R ON H.MemberOfItemId = R.ItemId
)
SELECT DISTINCT I.ItemId AS ID, I.Name
FROM R
INNER JOIN netsqlazman_ItemsTable I ON I.ItemId = R.ItemId
WHERE I.ItemType = 0", roleID);
			lock (rolesLock)
			{
				rolesByRoleID[roleID] = result;
			}
			return result;
		}

		// Role names as the server holds them: the administrators of the licence's domain (Administrator in its SQL
		// and admin handlers, Admin in SecurityHelper), the administrators of a sub domain (LocalAdministrator in its SQL;
		// Super, SubDomainAdmin and ADOActionUser in its admin handlers), and the roles whose holders may manage a template
		// (GridLogic's process-manager roles: Administrator, Power, Pro, LocalAdministrator; Power alone builds lists from views).
		private static readonly string[] AdminRoles = { UserRoleEnum.Administrator.ToString(), UserRoleEnum.Admin.ToString() };
		private static readonly string[] SubDomainAdminRoles = { "LocalAdministrator", UserRoleEnum.Super.ToString(), UserRoleEnum.SubDomainAdmin.ToString(), UserRoleEnum.ADOActionUser.ToString() };
		private static readonly string[] TemplateRoles = { UserRoleEnum.Administrator.ToString(), "Power", "Pro", "LocalAdministrator" };

		/// <summary>Sets the principal's rights from its role and the roles the role contains (Roles), as it is loaded.</summary>
		public void SetRights(PrincipalItem principal)
		{
			// Each right builds on the one before, so the order of these lines matters. A Power
			// principal gets IsAdmin and IsAdminConsoleAllowed false, and CreateType, UpdateType
			// and IsReportingAllowed true.
			principal.IsAdmin = AdminRoles.Any(principal.HasRole);
			principal.IsAdminConsoleAllowed = principal.IsAdmin || SubDomainAdminRoles.Any(principal.HasRole);
			principal.IsDispatcherSettingsChangeAllowed = principal.IsAdminConsoleAllowed;
			principal.IsDocSettingsChangeAllowed = principal.IsAdminConsoleAllowed;
			principal.CreateType = principal.IsAdminConsoleAllowed || principal.HasRole("Power");
			principal.UpdateType = principal.CreateType || TemplateRoles.Any(principal.HasRole);
			principal.IsReportingAllowed = principal.UpdateType;
		}

		private long GetRoleID(string role)
		{
			var item = UserRoles.Find(i => string.Equals(i.Name, role, StringComparison.OrdinalIgnoreCase));
			return item == null ? -1 : item.ID;
		}

		/// <summary>Gives the user its role in the authorization store (NotifyOnly and Empty remove every role).</summary>
		public void AssignUserToRole(User user, bool recalculateSecurity)
		{
			Log.Debug("Entering AssignUserToRole, principalID: " + user.PrincipalID + ", role: " + user.Role);
			var db = GetDB(false);
			// Only role items (ItemType 0) are removed; the principal's other authorizations stay.
			// objectSid holds the principal ID cast to VARBINARY(85), as the INSERT below writes
			// it, and the CAST to BIGINT reads it back.
			db.Execute("DELETE FROM netsqlazman_AuthorizationsTable WHERE CAST(objectSid AS BIGINT) = @0 AND ItemId IN (SELECT ItemId FROM netsqlazman_ItemsTable WHERE ItemType = 0)", user.PrincipalID);
			long roleID = GetRoleID(user.Role);
			// Unknown roles (-1), NotifyOnly (-2) and disabled users get no role row. The grantor
			// (ownerSid) is the current principal.
			if (roleID > 0 && !user.IsDisabled)
			{
				db.Execute(@"INSERT INTO netsqlazman_AuthorizationsTable (ItemId, ownerSid, ownerSidWhereDefined, objectSid, objectSidWhereDefined, AuthorizationType)
					VALUES (@0, CAST(@1 AS VARBINARY(85)), 2, CAST(@2 AS VARBINARY(85)), 2, 1)", roleID, PrincipalInfo.GetPrincipal(false, false).PrincipalID, user.PrincipalID);
			}
			if (recalculateSecurity)
			{
				UpdateGroupMemmbersRight(user.PrincipalID);
			}
		}

		/// <summary>
		/// Dispatchers may act on items they do not own: principals the dispatcher console is set up for
		/// (ABDispatcherSettings / ABDispatcherButtons) and administrators.
		/// </summary>
		public bool IsUserDispatcherRights(long principalID)
		{
			var principal = DashboardModal.Modal.GetPrincipal(principalID, false, false);
			if (principal == null || principal.PrincipalID <= 0)
			{
				return false;
			}
			// An exact, case-sensitive comparison of the role name.
			if (principal.Role == UserRoleEnum.Administrator.ToString() || principal.Role == UserRoleEnum.SubDomainAdmin.ToString())
			{
				return true;
			}
			var db = GetDB(true);
			return db.ExecuteScalar<int>(@"SELECT CASE WHEN EXISTS (SELECT 1 FROM ABDispatcherSettings WHERE PrincipalID = @0)
				OR EXISTS (SELECT 1 FROM ABDispatcherButtons WHERE PrincipalID = @0) THEN 1 ELSE 0 END", principalID) == 1;
		}

		#endregion

		#region Read

		public FullPrincipal GetFullPrincipal(long principalID, bool includeGroups = false, long subdomainId = -1)
		{
			Log.Debug("Entering GetFullPrincipal, principalID: " + principalID);
			var db = GetDB(false);
			var fp = db.FirstOrDefault<FullPrincipal>(@"
SELECT P.PrincipalID, ISNULL(P.PrincipalName, '') PrincipalName, ISNULL(P.LoginName, '') LoginName, ISNULL(P.PrimaryEmail, '') Email,
	CASE WHEN P.PrincipalType = 2 THEN 'Group' WHEN IT.Name IS NOT NULL THEN IT.Name ELSE 'NotifyOnly' END AS [Role],
	CAST(CASE WHEN P.PrincipalType = 2 THEN 1 ELSE 0 END AS BIT) AS IsGroup,
	CAST(CASE WHEN P.Authentication = 1 THEN 1 ELSE 0 END AS BIT) AS IsNT,
	CAST(CASE WHEN U.ClientType = 2 THEN 1 ELSE 0 END AS BIT) AS IsWeb,
	CAST(CASE WHEN U.UserType = 60 THEN 1 ELSE 0 END AS BIT) AS IsDisabled,
	ISNULL(U.SubDomainID, -1) AS SubDomainID, ISNULL(U.IsExternal, 0) AS IsExternal, ISNULL(U.IsVirtual, 0) AS IsVirtual,
	ISNULL(U.Department, '') Department, ISNULL(U.JobTitle, '') JobTitle
FROM ABPrincipals (NOLOCK) P
LEFT JOIN ABUsers (NOLOCK) U ON U.PrincipalID = P.PrincipalID
LEFT JOIN netsqlazman_AuthorizationsTable (NOLOCK) AT ON CAST(AT.objectSid AS BIGINT) = P.PrincipalID
LEFT JOIN netsqlazman_ItemsTable (NOLOCK) IT ON IT.ItemId = AT.ItemId
WHERE P.PrincipalID = @0", principalID);
			if (fp == null)
			{
				return new FullPrincipal { PrincipalID = -1 };
			}
			// A principal is hidden only when it and subdomainId both name sub domains, they
			// differ, and subdomainId is not the main domain. Both the not-found and the hidden
			// case return PrincipalID -1.
			if (subdomainId != -1 && fp.SubDomainID != -1 && fp.SubDomainID != subdomainId && !IsMainDomain(subdomainId))
			{
				Log.Warn("GetFullPrincipal, principal " + principalID + " is not of sub domain " + subdomainId);
				return new FullPrincipal { PrincipalID = -1 };
			}
			// A user of the main domain (no SubDomainID) is of the main licence, by whose SubDomainID SaveUserOrGroup counts its role
			// (LicenseLogic.SubtractAndAddRole) and keeps an Administrator an Administrator, as the admin console's sub domain list names it.
			LicenseItem mainLicense = fp.SubDomainID == -1 ? AdminModal.LicenseLogic.License : null;
			if (mainLicense != null)
			{
				fp.SubDomainID = mainLicense.SubDomainID;
			}
			// The primary e-mail comes first; rows without IsPrimary count as not primary.
			fp.Emails = db.Fetch<string>("SELECT Email FROM ABEmails (NOLOCK) WHERE PrincipalID = @0 ORDER BY ISNULL(IsPrimary, 0) DESC", principalID);
			fp.Members = db.Fetch<long>("SELECT MemberID FROM ABGroupMembers (NOLOCK) WHERE GroupID = @0", principalID).ConvertAll(i => new Members { ID = i });
			// ABPrincipalRights: PrincipalIDWithRights acts for PrincipalID (SaveDelegateSettings, the delegates' mail); ABManagerEmployee: the direct manager of each employee.
			fp.MyDelegates = db.Fetch<long>("SELECT PrincipalIDWithRights FROM ABPrincipalRights (NOLOCK) WHERE PrincipalID = @0", principalID).ConvertAll(i => new DelegateItem { ID = i, IsDirect = true });
			fp.DelegatesOf = db.Fetch<long>("SELECT PrincipalID FROM ABPrincipalRights (NOLOCK) WHERE PrincipalIDWithRights = @0", principalID).ConvertAll(i => new DelegateItem { ID = i, IsDirect = true });
			fp.MyManagers = db.Fetch<long>("SELECT ManagerID FROM ABManagerEmployee (NOLOCK) WHERE EmployeeID = @0", principalID).ConvertAll(i => new DelegateItem { ID = i, IsDirect = true });
			fp.ManagersOf = db.Fetch<long>("SELECT EmployeeID FROM ABManagerEmployee (NOLOCK) WHERE ManagerID = @0", principalID).ConvertAll(i => new DelegateItem { ID = i, IsDirect = true });
			if (includeGroups)
			{
				fp.Groups = db.Fetch<long>("SELECT GroupID FROM ABGroupMembers (NOLOCK) WHERE MemberID = @0", principalID).ConvertAll(i => new Members { ID = i });
			}
			return fp;
		}

		private bool IsMainDomain(long subDomainID)
		{
			return subDomainID == -1 || subDomainID == AdminModal.LicenseLogic.License.SubDomainID;
		}

		/// <summary>The principals whose login name or any e-mail equals the user's (to find duplicates and existing users).</summary>
		public List<long> GetPrincipalIDs(User user)
		{
			var db = GetDB(false);
			var emails = EmailsOf(user);
			var sql = new Sql("SELECT P.PrincipalID FROM ABPrincipals (NOLOCK) P WHERE P.PrincipalType = @0", user.IsGroup ? PrincipalTypeGroup : PrincipalTypeUser);
			// PrincipalType is part of the filter, so a user never matches a group. With neither a
			// login nor an e-mail there is no match, and CreateUserOrGroup then inserts.
			if (!string.IsNullOrWhiteSpace(user.LoginName) && emails.Count > 0)
			{
				sql.Append("AND (P.LoginName = @0 OR P.PrincipalID IN (SELECT PrincipalID FROM ABEmails WHERE Email IN (@1)))", user.LoginName, emails);
			}
			else if (!string.IsNullOrWhiteSpace(user.LoginName))
			{
				sql.Append("AND P.LoginName = @0", user.LoginName);
			}
			else if (emails.Count > 0)
			{
				sql.Append("AND P.PrincipalID IN (SELECT PrincipalID FROM ABEmails WHERE Email IN (@0))", emails);
			}
			else
			{
				return new List<long>();
			}
			List<long> ids = db.Fetch<long>(sql).Distinct().ToList();
			// Side effect: a user without a sub domain (-1) takes the sub domain of the first
			// principal found.
			if (ids.Count > 0 && user.SubDomainID == -1)
			{
				user.SubDomainID = db.ExecuteScalar<long>("SELECT ISNULL(SubDomainID, -1) FROM ABUsers WHERE PrincipalID = @0", ids[0]);
			}
			return ids;
		}

		public List<long> GetPrincipalIDsBySubDomain(long subDomainID, bool includeDisabled)
		{
			var db = GetDB(false);
			var sql = new Sql("SELECT PrincipalID FROM ABUsers (NOLOCK) WHERE ISNULL(SubDomainID, -1) = @0", subDomainID);
			// The main domain also includes users stored with NULL: with main ID 5, both 5 and
			// NULL rows.
			if (IsMainDomain(subDomainID))
			{
				sql = new Sql("SELECT PrincipalID FROM ABUsers (NOLOCK) WHERE (ISNULL(SubDomainID, -1) = @0 OR ISNULL(SubDomainID, -1) = -1)", subDomainID);
			}
			if (!includeDisabled)
			{
				sql.Append("AND ISNULL(UserType, 0) <> @0", UserTypeDisabled);
			}
			return db.Fetch<long>(sql);
		}

		public long? GetPrincipalIDByUserDN(string userDN)
		{
			if (string.IsNullOrWhiteSpace(userDN))
			{
				return null;
			}
			// The DN is resolved to an e-mail through AD, and the first principal with that e-mail
			// is returned.
			string email = DirectorySeeker.GetEmailByDN(userDN);
			if (string.IsNullOrWhiteSpace(email))
			{
				return null;
			}
			var db = GetDB(false);
			var ids = db.Fetch<long>("SELECT PrincipalID FROM ABEmails (NOLOCK) WHERE Email = @0", email);
			return ids.Count > 0 ? ids[0] : (long?)null;
		}

		public List<long> GetManagers(long principalID)
		{
			var db = GetDB(false);
			// Read from the derived ABManagerEmployeeRelations, not from the direct
			// ABManagerEmployee rows.
			return db.Fetch<long>("SELECT ManagerID FROM ABManagerEmployeeRelations (NOLOCK) WHERE EmployeeID = @0", principalID);
		}

		public List<string> GetEmailsByPrincipalsID(List<long> principalsID)
		{
			// The early return keeps an empty IN list out of the query.
			if (principalsID == null || principalsID.Count == 0)
			{
				return new List<string>();
			}
			var db = GetDB(false);
			return db.Fetch<string>("SELECT ISNULL(PrimaryEmail, '') FROM ABPrincipals (NOLOCK) WHERE PrincipalID IN (@0)", principalsID)
				.Where(e => !string.IsNullOrWhiteSpace(e)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
		}

		/// <summary>Principal IDs for a comma separated list of principal names.</summary>
		public List<long> UsersIdsByStrNames(string names)
		{
			var list = SplitList(names);
			if (list.Count == 0)
			{
				return new List<long>();
			}
			var db = GetDB(false);
			return db.Fetch<long>("SELECT PrincipalID FROM ABPrincipals (NOLOCK) WHERE PrincipalName IN (@0)", list);
		}

		/// <summary>Principal IDs for a comma separated list of e-mails.</summary>
		public List<long> UsersIdsByStrEmails(string emails)
		{
			var list = SplitList(emails);
			if (list.Count == 0)
			{
				return new List<long>();
			}
			var db = GetDB(false);
			return db.Fetch<long>("SELECT DISTINCT PrincipalID FROM ABEmails (NOLOCK) WHERE Email IN (@0)", list);
		}

		private static List<string> SplitList(string value)
		{
			// "a, ,b" gives [a, b].
			return (value ?? "").Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries).Select(i => i.Trim()).Where(i => i.Length > 0).ToList();
		}

		public bool IsEmailValid(string email)
		{
			if (string.IsNullOrWhiteSpace(email))
			{
				return false;
			}
			try
			{
				var address = new MailAddress(email.Trim());
				return address.Address == email.Trim() && address.Host.Contains(".");
			}
			catch (FormatException)
			{
				return false;
			}
		}

		/// <summary>The sub domains of the licenses; withMain adds the main domain first.</summary>
		public List<IDNameItem> GetSubDomains(bool withMain)
		{
			var db = GetDB(false);
			var result = db.Fetch<IDNameItem>("SELECT SubDomainID AS ID, ISNULL(DomainName, '') AS Name FROM ABLicense (NOLOCK) ORDER BY DomainName");
			long mainID = AdminModal.LicenseLogic.License.SubDomainID;
			var main = result.Find(i => i.ID == mainID);
			// The main domain is taken out of the name order and, with withMain, put first. It is
			// named "Main" when it has no ABLicense row.
			result.RemoveAll(i => i.ID == mainID);
			if (withMain)
			{
				result.Insert(0, main ?? new IDNameItem { ID = mainID, Name = "Main" });
			}
			return result;
		}

		/// <summary>The admin grid rows: users and groups, all of them (principalIDs empty) or the ones given.</summary>
		public List<PrincipalBase> AdminGetUsersData(List<long> roles, bool showDisabled, List<long> principalIDs)
		{
			var db = GetDB(false);
			var sql = new Sql(DashboardModal.Modal.GetPrincipalBaseSql(true));
			sql.Append("WHERE P.PrincipalType IN (@0, @1)", PrincipalTypeUser, PrincipalTypeGroup);
			if (!showDisabled)
			{
				sql.Append("AND ISNULL(U.UserType, 0) <> @0", UserTypeDisabled);
			}
			if (principalIDs != null && principalIDs.Count > 0)
			{
				sql.Append("AND P.PrincipalID IN (@0)", principalIDs);
			}
			if (roles != null && roles.Count > 0)
			{
				// A principal without a role row matches NotifyOnly through -2. These clauses rely
				// on the aliases P, U and AT of the base SQL.
				sql.Append("AND ISNULL(AT.ItemId, @0) IN (@1)", NotifyOnlyRoleID, roles);
			}
			var cp = PrincipalInfo.GetPrincipal(false, false);
			// A SubDomainAdmin of a sub domain sees only that sub domain's principals; all other
			// callers see everything.
			if (cp != null && cp.Role == UserRoleEnum.SubDomainAdmin.ToString() && !IsMainDomain(cp.SubDomainID))
			{
				sql.Append("AND ISNULL(U.SubDomainID, -1) = @0", cp.SubDomainID);
			}
			return db.Fetch<PrincipalItem>(sql).ConvertAll(i => (PrincipalBase)i);
		}

		public AdminData GetData(PrincipalItem principal)
		{
			if (principal == null || !principal.IsAdminConsoleAllowed)
			{
				return new AdminData();
			}
			return new AdminData { Principals = AdminGetUsersData(new List<long>(), false, new List<long>()) };
		}

		public string GetDataJSON(PrincipalItem principal, List<long> roles, bool showDisabled)
		{
			// A principal without admin console rights gets empty data, and no query runs.
			var data = principal == null || !principal.IsAdminConsoleAllowed
				? new AdminData()
				: new AdminData { Principals = AdminGetUsersData(roles, showDisabled, new List<long>()) };
			return JSONHelper.ToJSONReadOnly(new ClientSuccess<AdminData>(data), true);
		}

		/// <summary>Finds users (type "User") or groups in Active Directory by a part of their name, login or e-mail.</summary>
		public List<User> FindUserByStr(string str, string type)
		{
			var result = new List<User>();
			if (string.IsNullOrWhiteSpace(str))
			{
				return result;
			}
			// Any type other than "Group", in any case, returns users.
			bool groups = string.Equals(type, "Group", StringComparison.OrdinalIgnoreCase);
			var seeker = new DirectorySeeker(SettingsModal.Modal.GetServerSettings("ADMaxResults", 50));
			foreach (DirectoryObject item in seeker.Seek(str.Trim(), false))
			{
				if (item.IsGroup == groups)
				{
					result.Add(item.GetUser());
				}
			}
			return result;
		}

		/// <summary>The AD user or group (with its members) whose account or e-mail is str.</summary>
		public DirectoryObject GetAdUserOrGroupMembersByStr(string str)
		{
			if (string.IsNullOrWhiteSpace(str))
			{
				return null;
			}
			var found = new DirectorySeeker().SeekWithMembers(str.Trim(), true);
			return found.Count > 0 ? found[0] : null;
		}

		public NotificationOptions GetNotificationsOptions(long principalID)
		{
			var db = GetDB(false);
			var options = db.FirstOrDefault<NotificationOptions>(@"SELECT ISNULL(EmailNotificationOptions, 0) EmailNotificationOptions,
				ISNULL(DocumentsEmailNotificationOptions, 0) DocumentsEmailNotificationOptions
				FROM ABPrincipals (NOLOCK) WHERE PrincipalID = @0", principalID);
			return options ?? new NotificationOptions();
		}

		#endregion

		#region Save

		/// <summary>Creates a user with its e-mail, or returns the one that has it already.</summary>
		public User CreateUser(string email, string loginName, string displayName, string password, long subDomainID = -1)
		{
			var user = new User
			{
				DisplayName = string.IsNullOrWhiteSpace(displayName) ? email : displayName,
				LoginName = loginName,
				UserName = loginName,
				SubDomainID = subDomainID,
				Role = SettingsModal.Modal.GetServerSettings("DefaultRole", UserRoleEnum.User.ToString()),
				ClientType = (ClientType)SettingsModal.Modal.GetServerSettings("DefaultClientType", (int)ClientType.Web),
				Type = UserType.User
			};
			if (!string.IsNullOrWhiteSpace(email))
			{
				user.AddEmail(email);
			}
			// A new user takes its role off the licence first, as SaveAdObjects and ImportLogic do; without one it is not created (PrincipalID 0, as ABPrincipal's caller tests).
			if (GetPrincipalIDs(user).Count == 0 && !AdminModal.LicenseLogic.SubtractRole(user.Role, user.SubDomainID == -1 ? AdminModal.LicenseLogic.License.SubDomainID : user.SubDomainID))
			{
				Log.Error("CreateUser, no licence for role " + user.Role + ", user " + user.DisplayName + " not created");
				return user;
			}
			user = CreateUserOrGroup(user, false, true);
			// An existing principal takes nothing off the licence and returns with Exists. Its
			// role and password stay unchanged.
			if (user.ErrorEnum != ErrorEnum.Exists && user.ErrorEnum != ErrorEnum.MoreThenOne)
			{
				if (!string.IsNullOrEmpty(password))
				{
					GetDB(false).Execute("UPDATE ABPrincipals SET PIN = @1 WHERE PrincipalID = @0", user.PrincipalID, SaltedHash.ComputeHash(password));
				}
				AssignUserToRole(user, false);
			}
			return user;
		}

		/// <summary>
		/// Inserts the user or group (ABPrincipals, ABUsers, ABEmails, the members of a group), or, when it exists
		/// and overwrite is set, updates it. ErrorEnum tells Exists / MoreThenOne when it was not saved.
		/// </summary>
		public User CreateUserOrGroup(User user, bool overwrite, bool addMembers, long subDomainID = -1)
		{
			if (subDomainID != -1)
			{
				user.SubDomainID = subDomainID;
			}
			List<long> existing = GetPrincipalIDs(user);
			// When several principals match by login or e-mail, nothing is saved.
			if (existing.Count > 1)
			{
				user.ErrorEnum = ErrorEnum.MoreThenOne;
				return user;
			}
			if (existing.Count == 1 && !overwrite)
			{
				user.PrincipalID = existing[0];
				user.ErrorEnum = ErrorEnum.Exists;
				return user;
			}
			// The members are saved first, each on its own connection: their reads of ABPrincipals and ABEmails would wait on this transaction's rows.
			var memberIDs = new List<long>();
			if (user.IsGroup && addMembers && user.Members != null)
			{
				// Members are saved only one level deep (addMembers false), in the group's sub
				// domain. An existing member comes back with Exists and its PrincipalID and joins
				// the group; one matching several principals has no ID and is left out.
				foreach (User member in user.Members)
				{
					var saved = CreateUserOrGroup(member, overwrite, false, user.SubDomainID);
					if (saved.PrincipalID > 0)
					{
						memberIDs.Add(saved.PrincipalID);
					}
				}
			}
			var db = GetDB(false);
			using (var tr = db.GetTransaction())
			{
				if (existing.Count == 1)
				{
					user.PrincipalID = existing[0];
					UpdatePrincipal(db, user);
				}
				else
				{
					user.PrincipalID = InsertPrincipal(db, user);
				}
				// The e-mails are replaced, so a user saved with none loses its stored ones.
				SaveEmails(db, user.PrincipalID, EmailsOf(user));
				if (user.IsGroup && addMembers && user.Members != null)
				{
					SaveGroupMembers(db, user.PrincipalID, memberIDs);
				}
				tr.Complete();
			}
			user.ErrorEnum = ErrorEnum.None;
			return user;
		}

		/// <summary>Creates an AD group and its members; errors go to errorList.</summary>
		public List<long> CreateGroup(User group, List<KeyValue> errorList, bool overwrite)
		{
			var ret = new List<long>();
			group.IsGroup = true;
			var saved = CreateUserOrGroup(group, overwrite, true);
			switch (saved.ErrorEnum)
			{
				case ErrorEnum.MoreThenOne:
					errorList.Add(new KeyValue(group.DisplayName, "MoreThenOne"));
					break;
				case ErrorEnum.Exists:
					errorList.Add(new KeyValue(group.DisplayName, "Exists"));
					break;
				default:
					ret.Add(saved.PrincipalID);
					// Group rights are recalculated only when the group was saved.
					UpdateGroupMemmbersRight(saved.PrincipalID);
					break;
			}
			return ret;
		}

		private long InsertPrincipal(Database db, User user)
		{
			// SCOPE_IDENTITY in the same batch gives the ID of this insert, not of one made by a
			// trigger.
			long id = db.ExecuteScalar<long>(@"INSERT INTO ABPrincipals (PrincipalName, LoginName, PrimaryEmail, PrincipalType, Authentication)
				VALUES (@0, @1, @2, @3, @4); SELECT CAST(SCOPE_IDENTITY() AS BIGINT)",
				user.DisplayName, user.LoginName ?? "", PrimaryEmail(user), user.IsGroup ? PrincipalTypeGroup : PrincipalTypeUser, user.IsNT ? AuthenticationNT : AuthenticationForms);
			// NULLIF stores the main domain (-1) as NULL.
			db.Execute(@"INSERT INTO ABUsers (PrincipalID, ClientType, UserType, SubDomainID, Department, JobTitle, IsExternal, IsVirtual)
				VALUES (@0, @1, @2, NULLIF(@3, -1), @4, @5, 0, 0)",
				id, (int)user.ClientType, user.IsDisabled ? UserTypeDisabled : (int)user.Type, user.SubDomainID, user.Department ?? "", user.JobTitle ?? "");
			Log.Debug("InsertPrincipal, new principal " + id + " (" + user.DisplayName + ")");
			return id;
		}

		private void UpdatePrincipal(Database db, User user)
		{
			db.Execute("UPDATE ABPrincipals SET PrincipalName = @1, LoginName = @2, PrimaryEmail = @3 WHERE PrincipalID = @0",
				user.PrincipalID, user.DisplayName, user.LoginName ?? "", PrimaryEmail(user));
			// Both -1 and the main licence's SubDomainID are stored as NULL, which is the main
			// domain. With main ID 5, the values 5 and -1 give NULL and 7 stays 7. A UserType of 0
			// keeps the stored one.
			db.Execute("UPDATE ABUsers SET Department = @1, JobTitle = @2, SubDomainID = NULLIF(NULLIF(@3, -1), @5), UserType = CASE WHEN @4 = 0 THEN UserType ELSE @4 END WHERE PrincipalID = @0",
				user.PrincipalID, user.Department ?? "", user.JobTitle ?? "", user.SubDomainID, user.IsDisabled ? UserTypeDisabled : (int)user.Type,
				// the main domain stays NULL, as SaveUserOrGroup keeps it
				MainSubDomainID);
		}

		// the main licence's SubDomainID, -1 where none is loaded
		private static long MainSubDomainID
		{
			// With no licence loaded, -1 turns the second NULLIF into a no-op.
			get { return AdminModal.LicenseLogic.License == null ? -1 : AdminModal.LicenseLogic.License.SubDomainID; }
		}

		private static List<string> EmailsOf(User user)
		{
			return (user.Emails ?? new List<EmailItem>()).Select(e => e == null ? null : e.Email).Where(e => !string.IsNullOrWhiteSpace(e)).ToList();
		}

		private static string PrimaryEmail(User user)
		{
			return EmailsOf(user).FirstOrDefault() ?? "";
		}

		// The first e-mail is the primary one (ABEmails.IsPrimary, which the dashboard's user search joins on).
		private static void SaveEmails(Database db, long principalID, List<string> emails)
		{
			// All the principal's e-mails are deleted first, even when emails is null.
			db.Execute("DELETE FROM ABEmails WHERE PrincipalID = @0", principalID);
			if (emails == null)
			{
				return;
			}
			bool isPrimary = true;
			// Duplicates are dropped ignoring case, keeping the first; only the first one written
			// is primary.
			foreach (string email in emails.Where(e => !string.IsNullOrWhiteSpace(e)).Distinct(StringComparer.OrdinalIgnoreCase))
			{
				db.Execute("INSERT INTO ABEmails (PrincipalID, Email, IsPrimary) VALUES (@0, @1, @2)", principalID, email.Trim(), isPrimary);
				isPrimary = false;
			}
		}

		private static void SaveGroupMembers(Database db, long groupID, List<long> memberIDs)
		{
			db.Execute("DELETE FROM ABGroupMembers WHERE GroupID = @0", groupID);
			foreach (long memberID in memberIDs.Distinct())
			{
				db.Execute("INSERT INTO ABGroupMembers (GroupID, MemberID) VALUES (@0, @1)", groupID, memberID);
			}
		}

		/// <summary>Saves what the admin console edits of a user or group.</summary>
		public void SaveUserOrGroup(FullPrincipal principal)
		{
			Log.Debug("Entering SaveUserOrGroup, principalID: " + principal.PrincipalID);
			var db = GetDB(false);
			using (var tr = db.GetTransaction())
			{
				var emails = principal.Emails != null && principal.Emails.Count > 0 ? principal.Emails : new List<string> { principal.Email };
				// The edited primary e-mail moves to the front so SaveEmails marks it primary. The
				// rest keep their order because OrderBy is stable: [b, a] with Email a gives [a,
				// b].
				emails = emails.OrderBy(e => string.Equals(e, principal.Email, StringComparison.OrdinalIgnoreCase) ? 0 : 1).ToList();
				db.Execute("UPDATE ABPrincipals SET PrincipalName = @1, LoginName = @2, PrimaryEmail = @3, Authentication = @4 WHERE PrincipalID = @0",
					principal.PrincipalID, principal.PrincipalName, principal.LoginName ?? "", emails.FirstOrDefault() ?? "", principal.IsNT ? AuthenticationNT : AuthenticationForms);
				// ClientType: a web user becomes Web, a stored Web user that is no longer web
				// becomes Project, and any other stored type stays. UserType: disabled sets 60, a
				// stored 60 that is no longer disabled becomes User, and any other stays. Example:
				// stored Web with IsWeb false gives Project.
				db.Execute(@"UPDATE ABUsers SET Department = @1, JobTitle = @2, SubDomainID = NULLIF(NULLIF(@3, -1), @11), IsExternal = @4, IsVirtual = @5,
					ClientType = CASE WHEN @6 = @10 THEN @10 WHEN ClientType = @10 THEN @6 ELSE ClientType END,
					UserType = CASE WHEN @7 = 1 THEN @8 WHEN UserType = @8 THEN @9 ELSE UserType END WHERE PrincipalID = @0",
					principal.PrincipalID, principal.Department ?? "", principal.JobTitle ?? "", principal.SubDomainID, principal.IsExternal, principal.IsVirtual,
					principal.IsWeb ? (int)ClientType.Web : (int)ClientType.Project, principal.IsDisabled ? 1 : 0, UserTypeDisabled, UserType.User, (int)ClientType.Web,
					// the main licence's SubDomainID (GetFullPrincipal gives it to a main-domain user) stays the main domain's NULL
					MainSubDomainID);
				if (principal.Role == "Group")
				{
					SaveGroupMembers(db, principal.PrincipalID, (principal.Members ?? new List<Members>()).ConvertAll(i => i.ID));
				}
				else
				{
					SaveEmails(db, principal.PrincipalID, emails);
				}
				tr.Complete();
			}
			// Role, delegates, managers and group rights are written after the commit, each in its
			// own transaction or in none. A failure here leaves the principal's fields already
			// saved.
			if (principal.Role != "Group")
			{
				AssignUserToRole(new User(principal), false);
				SaveDelegates(principal, false);
				// This is the reverse side of delegation: the rows where this principal acts for
				// others (PrincipalIDWithRights), replaced from DelegatesOf.
				ReplaceRows(db, "ABPrincipalRights", "PrincipalIDWithRights", "PrincipalID", principal.PrincipalID, principal.DelegatesOf);
				SaveManagers(principal);
			}
			// Runs for groups too: a group recalculates itself, a user the groups it belongs to.
			UpdateGroupMemmbersRight(principal.PrincipalID);
			// the principal is read again with what was saved (its role, rights and state), not kept from before
			PrincipalInfo.RemoveFromCache(new PrincipalItem { PrincipalID = principal.PrincipalID, LoginName = principal.LoginName ?? "" });
		}

		/// <summary>
		/// Saves the user's name, login, department, job title and e-mails, and when a password is given, its hash
		/// (ABPrincipals.PIN, what the dashboard login compares with SaltedHash.ComputeHash of the password).
		/// </summary>
		public void UpdateUserOrGroupInfo(User user)
		{
			var db = GetDB(false);
			using (var tr = db.GetTransaction())
			{
				var emails = EmailsOf(user);
				// The stored PrimaryEmail is read before UpdatePrincipal, which writes an empty
				// first e-mail for a user given no e-mails, and it is written back afterwards.
				// With no e-mails given, ABEmails is left as it was.
				string primaryEmail = emails.Count > 0 ? null : db.ExecuteScalar<string>("SELECT ISNULL(PrimaryEmail, '') FROM ABPrincipals WHERE PrincipalID = @0", user.PrincipalID);
				UpdatePrincipal(db, user);
				if (emails.Count > 0)
				{
					SaveEmails(db, user.PrincipalID, emails);
				}
				else
				{
					db.Execute("UPDATE ABPrincipals SET PrimaryEmail = @1 WHERE PrincipalID = @0", user.PrincipalID, primaryEmail ?? "");
				}
				if (!string.IsNullOrEmpty(user.Password))
				{
					string hash = SaltedHash.ComputeHash(user.Password);
					db.Execute("UPDATE ABPrincipals SET PIN = @1 WHERE PrincipalID = @0", user.PrincipalID, hash);
				}
				tr.Complete();
			}
		}

		/// <summary>Replaces the direct delegates of the principal (ABPrincipalRights).</summary>
		public void SaveDelegates(FullPrincipal delegator, bool recalculateSecurity = true)
		{
			var db = GetDB(false);
			using (var tr = db.GetTransaction())
			{
				ReplaceRows(db, "ABPrincipalRights", "PrincipalID", "PrincipalIDWithRights", delegator.PrincipalID, delegator.MyDelegates);
				tr.Complete();
			}
			if (recalculateSecurity)
			{
				UpdateGroupMemmbersRight(delegator.PrincipalID);
			}
		}

		/// <summary>
		/// Replaces the direct managers (MyManagers) and employees (ManagersOf, as SaveAdObjects fills them) of the principal
		/// in ABManagerEmployee, and rebuilds the derived ABManagerEmployeeRelations as ImportLogic does.
		/// </summary>
		public void SaveManagers(FullPrincipal principal)
		{
			var db = GetDB(false);
			using (var tr = db.GetTransaction())
			{
				ReplaceRows(db, "ABManagerEmployee", "EmployeeID", "ManagerID", principal.PrincipalID, principal.MyManagers);
				ReplaceRows(db, "ABManagerEmployee", "ManagerID", "EmployeeID", principal.PrincipalID, principal.ManagersOf);
				// The derived relations are rebuilt in the same transaction as the direct rows.
				db.Execute(";EXEC dbo.UpdateManagerEmployeeRelations");
				tr.Complete();
			}
		}

		// Replaces the rows of table whose keyColumn is principalID by one for each other principal of items (in otherColumn);
		// the rows that stay are kept as they are (ABPrincipalRights' notification options).
		private static void ReplaceRows(Database db, string table, string keyColumn, string otherColumn, long principalID, List<DelegateItem> items)
		{
			// The principal itself and repeated IDs are dropped. Only rows missing from the new
			// list are deleted and only absent ones inserted, so a row that stays keeps its other
			// columns. For principal 7 with rows 7-3 and 7-4 and items {4, 5, 7}: 7-3 is deleted,
			// 7-4 is kept and 7-5 is added. With no items, every row of the principal is deleted.
			var ids = (items ?? new List<DelegateItem>()).Select(i => i.ID).Where(i => i != principalID).Distinct().ToList();
			db.Execute("DELETE FROM " + table + " WHERE " + keyColumn + " = @0" + (ids.Count > 0 ? " AND " + otherColumn + " NOT IN (@1)" : ""), principalID, ids);
			foreach (long id in ids)
			{
				// The table and column names are joined into the SQL text; only the constant names
				// used in this class are passed.
				db.Execute("IF NOT EXISTS (SELECT 1 FROM " + table + " WHERE " + keyColumn + " = @0 AND " + otherColumn + " = @1) INSERT INTO " + table + " (" + keyColumn + ", " + otherColumn + ") VALUES (@0, @1)", principalID, id);
			}
		}

		public void SaveNotificationsOptions(List<long> principalIDs, NotificationOptions options)
		{
			if (principalIDs == null || principalIDs.Count == 0)
			{
				return;
			}
			var db = GetDB(false);
			db.Execute(@"UPDATE ABPrincipals SET EmailNotificationOptions = @0, DocumentsEmailNotificationOptions = @1 WHERE PrincipalID IN (@2)",
				options.EmailNotificationOptions, options.DocumentsEmailNotificationOptions, principalIDs);
		}

		/// <summary>
		/// Recalculates the rights that come from group membership (ABGroupMembersRelations) through the stored procedure
		/// UpdateGroupMembersRelationsForGroup: of the group, or of the groups the principal is a member of (-1: of every group).
		/// </summary>
		public void UpdateGroupMemmbersRight(long principalID)
		{
			var db = GetDB(false);
			// -1 selects every group. A group selects itself; any other principal selects the
			// groups it is a direct member of.
			var groupIDs = db.Fetch<long>(@"SELECT PrincipalID FROM ABPrincipals (NOLOCK) WHERE PrincipalType = @0
				AND (@1 = -1 OR PrincipalID = @1 OR PrincipalID IN (SELECT GroupID FROM ABGroupMembers (NOLOCK) WHERE MemberID = @1))", PrincipalTypeGroup, principalID);
			foreach (long groupID in groupIDs)
			{
				db.Execute(";EXEC dbo.UpdateGroupMembersRelationsForGroup @0", groupID);
			}
		}

		/// <summary>Moves the users of the main domain whose e-mail domain belongs to a sub domain's license to that sub domain.</summary>
		public string SetSubDomainsByEmailDomain(long subDomainID)
		{
			var main = AdminModal.LicenseLogic.License;
			LicenseItem license = null;
			if (main != null)
			{
				license = main.SubDomainID == subDomainID ? main : (main.SubLicenses ?? new List<LicenseItem>()).Find(l => l.SubDomainID == subDomainID);
			}
			if (license == null)
			{
				return "SubDomainNotFound";
			}
			// " @example.com " becomes "example.com", giving the pattern "%@example.com".
			var domains = (license.EmailDomains ?? new List<string>()).Select(i => i.Trim().TrimStart('@')).Where(i => i.Length > 0).ToList();
			if (domains.Count == 0)
			{
				return "NoEmailDomains";
			}
			var db = GetDB(false);
			int count = 0;
			foreach (string domain in domains)
			{
				// Every user with an e-mail in the domain is set, whatever its current sub domain.
				// count adds the rows of each domain, so a user matched by two domains is counted
				// twice.
				count += db.Execute(@"UPDATE ABUsers SET SubDomainID = @0 WHERE PrincipalID IN (SELECT PrincipalID FROM ABEmails WHERE Email LIKE @1)",
					subDomainID, "%@" + domain);
			}
			Log.Info("SetSubDomainsByEmailDomain, " + count + " users moved to sub domain " + subDomainID);
			return "";
		}

		#endregion

		#region Active Directory

		/// <summary>Reads the user or group again from Active Directory and saves it.</summary>
		public string SyncUserOrGroupFromActiveDirectory(long principalID)
		{
			var fp = GetFullPrincipal(principalID);
			if (fp.PrincipalID <= 0)
			{
				return "NotFound";
			}
			// Forms users are not synced; groups are, whatever their authentication.
			if (!fp.IsNT && fp.Role != "Group")
			{
				return "NotADUser";
			}
			var ad = GetAdUserOrGroupMembersByStr(string.IsNullOrWhiteSpace(fp.LoginName) ? fp.Email : fp.LoginName);
			if (ad == null)
			{
				return "NotFoundInAD";
			}
			var user = ad.GetUser();
			// Role and sub domain are kept from the server's copy, not taken from AD.
			user.Role = fp.Role;
			user.SubDomainID = fp.SubDomainID;
			CreateUserOrGroup(user, true, true);
			return "";
		}

		/// <summary>Syncs every AD user and group the server knows of; syncManagers also takes over the AD managers.</summary>
		public void SyncAllUsersAndGroupsWithActiveDirectory(bool syncManagers)
		{
			Log.Info("Entering SyncAllUsersAndGroupsWithActiveDirectory, syncManagers: " + syncManagers);
			var db = GetDB(false);
			// The LEFT JOIN gives one row per e-mail, so every login and e-mail of a known NT user
			// or group becomes a key. When a key repeats, the later row wins.
			var known = db.Fetch<KnownPrincipal>(@"SELECT P.PrincipalID, ISNULL(P.LoginName, '') LoginName, ISNULL(E.Email, '') Email
				FROM ABPrincipals P LEFT JOIN ABEmails E ON E.PrincipalID = P.PrincipalID WHERE P.Authentication = @0 OR P.PrincipalType = @1", AuthenticationNT, PrincipalTypeGroup);
			var usersDic = new Dictionary<string, FullPrincipal>(StringComparer.OrdinalIgnoreCase);
			foreach (var k in known)
			{
				var fp = new FullPrincipal { PrincipalID = k.PrincipalID, LoginName = k.LoginName, Email = k.Email };
				if (k.LoginName.Length > 0)
				{
					usersDic[k.LoginName] = fp;
				}
				if (k.Email.Length > 0)
				{
					usersDic[k.Email] = fp;
				}
			}
			var adObjects = new DirectorySeeker().GetAllUsers(usersDic);
			var idsByPath = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
			// First pass: each object is saved without members so it gets a principal ID. A
			// failure is logged and the rest go on.
			foreach (DirectoryObject ad in adObjects)
			{
				try
				{
					var user = ad.GetUser();
					var saved = CreateUserOrGroup(user, true, false);
					if (saved.PrincipalID > 0 && !string.IsNullOrEmpty(ad.Path))
					{
						// Every path, here and in the lookups below, goes through the same Replace
						// of ":636/", so keys and lookups agree.
						idsByPath[ad.Path.Replace(":636/", "")] = saved.PrincipalID;
					}
				}
				catch (Exception ex)
				{
					Log.Error("SyncAllUsersAndGroupsWithActiveDirectory failed for " + ad.LoginName, ex);
				}
			}
			// Second pass: by now every saved object has its ID, so members and managers are found
			// by path whatever order AD returned them in. Objects whose save failed are skipped,
			// as are members and managers not found here.
			foreach (DirectoryObject ad in adObjects)
			{
				long id;
				if (string.IsNullOrEmpty(ad.Path) || !idsByPath.TryGetValue(ad.Path.Replace(":636/", ""), out id))
				{
					continue;
				}
				if (ad.IsGroup)
				{
					var members = ad.Members.Select(m => m.Path == null ? -1 : (idsByPath.ContainsKey(m.Path.Replace(":636/", "")) ? idsByPath[m.Path.Replace(":636/", "")] : -1)).Where(m => m > 0).ToList();
					SaveGroupMembers(db, id, members);
				}
				else if (syncManagers && ad.Manager != null && ad.Manager.Path != null && idsByPath.ContainsKey(ad.Manager.Path.Replace(":636/", "")))
				{
					// The AD manager becomes the employee's only direct manager. An employee whose
					// manager is not found keeps its stored managers.
					ReplaceRows(db, "ABManagerEmployee", "EmployeeID", "ManagerID", id, new List<DelegateItem> { new DelegateItem { ID = idsByPath[ad.Manager.Path.Replace(":636/", "")] } });
				}
			}
			if (syncManagers)
			{
				// The derived relations are rebuilt once, after all direct managers are written.
				db.Execute(";EXEC dbo.UpdateManagerEmployeeRelations");
			}
			// -1 recalculates every group, since any membership may have changed.
			UpdateGroupMemmbersRight(-1);
			Log.Info("Exiting SyncAllUsersAndGroupsWithActiveDirectory, " + adObjects.Count + " objects");
		}

		private class KnownPrincipal
		{
			public long PrincipalID { get; set; }
			public string LoginName { get; set; }
			public string Email { get; set; }
		}

		#endregion

		#region Transfer queue

		private const string TransferSelect = @"SELECT T.*, ISNULL(S.PrincipalName, '') AS SourceUserName, ISNULL(D.PrincipalName, '') AS TargetUserName,
	ISNULL(C.PrincipalName, '') AS CreatedByName
FROM ABTransferQueue T
LEFT JOIN ABPrincipals S ON S.PrincipalID = T.SourceUser
LEFT JOIN ABPrincipals D ON D.PrincipalID = T.TargetUser
LEFT JOIN ABPrincipals C ON C.PrincipalID = T.CreatedBy ";

		/// <summary>Queues the transfer of a user's items to another user; the queue worker carries it out.</summary>
		public void AddToTransferQueue(ABTransferQueue queueData)
		{
			var db = GetDB(false);
			db.Execute(@"INSERT INTO ABTransferQueue (CreatedOn, ModifiedOn, CreatedBy, SourceUser, TargetUser, MoveReminders, AddActivity, CreateFolder, MoveDelegates, IsDelayed, Status, TransferType, ExtraInfo)
				VALUES (@0, @1, @2, @3, @4, @5, @6, @7, @8, @9, @10, @11, @12)",
				queueData.CreatedOn, queueData.ModifiedOn, queueData.CreatedBy, queueData.SourceUser, queueData.TargetUser,
				queueData.MoveReminders, queueData.AddActivity, queueData.CreateFolder, queueData.MoveDelegates, queueData.IsDelayed, queueData.Status,
				queueData.TransferType, queueData.ExtraInfo ?? "");
			Log.Info("AddToTransferQueue, from " + queueData.SourceUser + " to " + queueData.TargetUser);
		}

		/// <summary>The queued transfers, all or those of the user whose name contains filter.</summary>
		public List<TransferQueueTableItem> GetTransfers(string filter)
		{
			var db = GetDB(false);
			var sql = new Sql(TransferSelect);
			if (!string.IsNullOrWhiteSpace(filter))
			{
				// Matches the source or target name anywhere in it; the creator's name is not
				// searched.
				sql.Append("WHERE S.PrincipalName LIKE @0 OR D.PrincipalName LIKE @0", "%" + filter.Trim() + "%");
			}
			sql.Append("ORDER BY T.CreatedOn DESC");
			return db.Fetch<TransferQueueTableItem>(sql);
		}

		public TransferQueueTableItem UpdateTransferQueueStatus(long transferID, TransferQueueStatusEnum status)
		{
			var db = GetDB(false);
			// Status is stored as its number and ModifiedOn from the database server's clock. The
			// row is read back with names, or null for an unknown TransferID.
			db.Execute("UPDATE ABTransferQueue SET Status = @1, ModifiedOn = GETDATE() WHERE TransferID = @0", transferID, (long)status);
			return db.FirstOrDefault<TransferQueueTableItem>(new Sql(TransferSelect).Append("WHERE T.TransferID = @0", transferID));
		}

		public void DeleteByTransferID(long transferID)
		{
			var db = GetDB(false);
			db.Execute("DELETE FROM ABTransferQueue WHERE TransferID = @0", transferID);
		}

		#endregion
	}
}
