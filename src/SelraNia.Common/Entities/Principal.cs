/*
 * Exposes a user or group record and its related tables as typed properties, and answers which
 * groups hold the principal and who may act on it. Create picks User or Group from the
 * PrincipalType column. Containing groups are read from the database at most once per instance for
 * each of the direct and nested lists, and are handed out as copies. E-mail properties merge the
 * PrimaryEmail column with the ABEmails rows, and Properties parses the settings XML once.
 * HasRight checks identity, ownership, owner-group membership and impersonation, in that order.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using SelraNia.Common.DataSets;
using SelraNia.Common.Types;

namespace SelraNia.Common.Entities
{
	/// <summary>
	/// A user or group as the principal cache holds it (the ABPrincipals record and its related tables).
	/// Values the record does not carry as columns default as the getters say.
	/// </summary>
	public class Principal : Entity
	{
		/// <summary>The statuses a task filter covers when it filters nothing.</summary>
		public static readonly StatusEnum[] ALL_TASK_FILTER_STATUSES = (StatusEnum[])Enum.GetValues(typeof(StatusEnum));

		/// <summary>
		/// Built on first use from the Properties column and kept for the life of the instance.
		/// </summary>
		private SettingsCollection properties;
		/// <summary>
		/// Recursive and direct containing groups, each filled by ReadContainingGroups on first
		/// request.
		/// </summary>
		private long[] nestedGroups;
		private long[] directGroups;

		public Principal(PrincipalDataSet data) : base(data)
		{
		}

		/// <summary>Creates a User or a Group as the record's principal type says.</summary>
		public static Principal Create(PrincipalDataSet data)
		{
			// No data set or no principal row gives null rather than an entity.
			if (data == null || data.ABPrincipals.Count == 0)
				return null;
			DataRow row = data.ABPrincipals[0];
			// A DBNull principal type counts as a user, so only an explicit group type produces a
			// Group.
			PrincipalTypeEnum type = row.IsNull("PrincipalType") ? PrincipalTypeEnum.User : (PrincipalTypeEnum)Convert.ToInt32(row["PrincipalType"]);
			if (IsGroup(type))
				return new Group(data);
			return new User(data);
		}

		public static bool IsGroup(PrincipalTypeEnum type)
		{
			return type == PrincipalTypeEnum.Group;
		}

		public static string CreatePrettyEmailAddress(string name, string email)
		{
			if (string.IsNullOrEmpty(email))
				return string.Empty;
			if (string.IsNullOrEmpty(name) || name == email)
				return email;
			// Double quotes in the name become apostrophes so the quoted display name stays
			// intact, and the address follows in angle brackets. An empty name, or one equal to
			// the address, returns the address alone.
			return string.Format("\"{0}\" <{1}>", name.Replace("\"", "'"), email);
		}

		protected PrincipalDataSet PrincipalData
		{
			// A cast of Data, which holds the PrincipalDataSet the constructor received.
			get { return (PrincipalDataSet)Data; }
		}

		public bool IsGroup()
		{
			return IsGroup(PrincipalType);
		}

		/// <summary>
		/// A missing or DBNull type reads as User, matching Create.
		/// </summary>
		public PrincipalTypeEnum PrincipalType { get { return Get("PrincipalType", PrincipalTypeEnum.User); } set { Set("PrincipalType", value); } }
		public string PrincipalName { get { return Get("PrincipalName", string.Empty); } set { Set("PrincipalName", value); } }
		public long Owner { get { return Get("Owner", 0L); } set { Set("Owner", value); } }
		public long InheritsFrom { get { return Get("InheritsFrom", 0L); } set { Set("InheritsFrom", value); } }
		public string LdapID { get { return Get("LdapID", (string)null); } set { Set("LdapID", value); } }
		public string Interface { get { return Get("Interface", (string)null); } set { Set("Interface", value); } }
		public string DateFormat { get { return Get("DateFormat", (string)null); } set { Set("DateFormat", value); } }
		public string Signature { get { return Get("Signature", (string)null); } set { Set("Signature", value); } }
		public AuthenticationType Authentication { get { return Get("Authentication", default(AuthenticationType)); } set { Set("Authentication", value); } }
		public bool AllowChangeInheritFrom { get { return Get("AllowChangeInheritFrom", false); } set { Set("AllowChangeInheritFrom", value); } }
		public bool CanInviteGuest { get { return Get("CanInviteGuest", false); } set { Set("CanInviteGuest", value); } }
		public bool CopyFromParent { get { return Get("CopyFromParent", false); } set { Set("CopyFromParent", value); } }
		public int DaysInRecycle { get { return Get("DaysInRecycle", 0); } set { Set("DaysInRecycle", value); } }
		public DelegatePrivacyFlags DefaultDelegatePrivacy { get { return Get("DefaultDelegatePrivacy", default(DelegatePrivacyFlags)); } set { Set("DefaultDelegatePrivacy", value); } }
		public OptionsFlags DefaultTaskOptions { get { return Get("DefaultTaskOptions", default(OptionsFlags)); } set { Set("DefaultTaskOptions", value); } }
		public long DefaultTemplateTask { get { return Get("DefaultTemplateTask", 0L); } set { Set("DefaultTemplateTask", value); } }
		public long DefaultTemplateDecision { get { return Get("DefaultTemplateDecision", 0L); } set { Set("DefaultTemplateDecision", value); } }
		public long DefaultTemplateMeeting { get { return Get("DefaultTemplateMeeting", 0L); } set { Set("DefaultTemplateMeeting", value); } }
		public EmailNotificationOptionsEnum EmailNotificationOptions { get { return Get("EmailNotificationOptions", default(EmailNotificationOptionsEnum)); } set { Set("EmailNotificationOptions", value); } }
		public EmailNotificationOptionsEnum DelegateEmailNotificationOptions { get { return Get("DelegateEmailNotificationOptions", default(EmailNotificationOptionsEnum)); } set { Set("DelegateEmailNotificationOptions", value); } }
		public EmailNotificationOptionsEnum DocumentsEmailNotificationOptions { get { return Get("DocumentsEmailNotificationOptions", default(EmailNotificationOptionsEnum)); } set { Set("DocumentsEmailNotificationOptions", value); } }
		public bool NotifyClosed { get { return Get("NotifyClosed", false); } set { Set("NotifyClosed", value); } }
		public bool NotifyClosedByOtherRecipient { get { return Get("NotifyClosedByOtherRecipient", false); } set { Set("NotifyClosedByOtherRecipient", value); } }
		public bool NotifyModified { get { return Get("NotifyModified", false); } set { Set("NotifyModified", value); } }
		public string NotifyTypes { get { return Get("NotifyTypes", string.Empty); } set { Set("NotifyTypes", value); } }
		public string NotificationEmailAddress { get { return Get("NotificationEmailAddress", (string)null); } set { Set("NotificationEmailAddress", value); } }
		public string DelegateNotificationEmailAddress { get { return Get("DelegateNotificationEmailAddress", (string)null); } set { Set("DelegateNotificationEmailAddress", value); } }
		public bool IsWorkSpace { get { return Get("IsWorkSpace", false); } set { Set("IsWorkSpace", value); } }
		/// <summary>
		/// UseHTMLEditor defaults to true when the column is absent; the other flags here default
		/// to false.
		/// </summary>
		public bool UseHTMLEditor { get { return Get("UseHTMLEditor", true); } set { Set("UseHTMLEditor", value); } }
		public bool WorkOffline { get { return Get("WorkOffline", false); } set { Set("WorkOffline", value); } }
		public int RoleFilter { get { return Get("RoleFilter", 0); } set { Set("RoleFilter", value); } }
		public int PublicReminderTaskCreatedByMe { get { return Get("PublicReminderTaskCreatedByMe", 0); } set { Set("PublicReminderTaskCreatedByMe", value); } }
		public int PrivateReminderTaskCreatedByMe { get { return Get("PrivateReminderTaskCreatedByMe", 0); } set { Set("PrivateReminderTaskCreatedByMe", value); } }
		public int PrivateReminderTaskIRecieve { get { return Get("PrivateReminderTaskIRecieve", 0); } set { Set("PrivateReminderTaskIRecieve", value); } }

		/// <summary>The statuses the principal's task filter shows (stored as a comma separated list of status numbers).</summary>
		public StatusEnum[] StatusFilter
		{
			get
			{
				string value = Get("StatusFilter", (string)null);
				// An empty or missing filter means every status.
				if (string.IsNullOrEmpty(value))
					return ALL_TASK_FILTER_STATUSES;
				// Entries are split on commas, trimmed and parsed as status numbers, so "1, 3"
				// gives the statuses numbered 1 and 3; empty entries such as a trailing comma are
				// skipped.
				return value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => (StatusEnum)int.Parse(s.Trim())).ToArray();
			}
		}

		public string EmailPrimary
		{
			get
			{
				string email = Get("PrimaryEmail", (string)null);
				// Without a PrimaryEmail value, the first entry of Emails is used, or an empty
				// string when there are none.
				if (string.IsNullOrEmpty(email))
				{
					string[] emails = Emails;
					email = emails.Length > 0 ? emails[0] : string.Empty;
				}
				return email;
			}
			set { Set("PrimaryEmail", value); }
		}

		public string[] Emails
		{
			get
			{
				List<string> emails = new List<string>();
				if (PrincipalData != null)
					foreach (DataRow row in PrincipalData.ABEmails.Rows)
						if (row.RowState != DataRowState.Deleted && !row.IsNull("Email"))
							emails.Add((string)row["Email"]);
				string primary = Get("PrimaryEmail", (string)null);
				// The primary address goes first when the ABEmails rows do not already list it; if
				// they do, it keeps its place there.
				if (!string.IsNullOrEmpty(primary) && !emails.Contains(primary))
					emails.Insert(0, primary);
				return emails.ToArray();
			}
		}

		public string PrettyEmailAddress
		{
			// Built from PrincipalName and EmailPrimary, and empty when the principal has no
			// address.
			get { return CreatePrettyEmailAddress(PrincipalName, EmailPrimary); }
		}

		public SettingsCollection Properties
		{
			get
			{
				if (properties == null)
				{
					string xml = Get("Properties", (string)null);
					properties = string.IsNullOrEmpty(xml) ? new SettingsCollection() : new SettingsCollection(xml);
				}
				return properties;
			}
		}

		public string GetProperty(string section, string key, string defaultValue)
		{
			string value = Properties[section][key];
			// An empty or missing setting returns the default.
			return string.IsNullOrEmpty(value) ? defaultValue : value;
		}

		/// <summary>The folders the principal owns.</summary>
		public List<Folder> Folders
		{
			get
			{
				if (PrincipalData == null)
					return new List<Folder>();
				// Folder IDs come from the ABFolders rows and are resolved through FolderCache.
				return FolderCache.GetFolders(PrincipalData.ABFolders.Select(r => r.FolderID).ToArray());
			}
		}

		/// <summary>The groups that hold this principal, directly or (with recursive) through nested groups.</summary>
		public long[] GetContainingGroups(bool recursive = true, bool includeSelf = false)
		{
			// Each mode caches its own array, so asking for direct groups after nested ones still
			// runs one more query.
			long[] groups = recursive ? (nestedGroups ?? (nestedGroups = ReadContainingGroups(true))) : (directGroups ?? (directGroups = ReadContainingGroups(false)));
			if (!includeSelf)
				return (long[])groups.Clone();
			List<long> result = new List<long> { EntityID };
			// With includeSelf, the principal's own ID comes first and is not repeated if the
			// groups list also contains it.
			result.AddRange(groups.Where(g => g != EntityID));
			return result.ToArray();
		}

		/// <summary>Reads the groups once per cached principal (the cache drops the principal when it changes).</summary>
		private long[] ReadContainingGroups(bool recursive)
		{
			EntityIDDataSet groups = SelraNia.Server.Data.PrincipalCommands.GetContainingGroups(EntityID, recursive);
			// A null result reads as no groups, and duplicate IDs are dropped.
			return groups == null ? new long[0] : groups.IDS.Select(r => r.EntityID).Distinct().ToArray();
		}

		/// <summary>
		/// True when the given principal may act on this principal with the right: the principal itself, its owner,
		/// or a member of the owning group, as the owner chain says.
		/// </summary>
		public bool HasRight(Principal principal, UserAccessRightsEnum right)
		{
			// A null principal holds no right, not even None.
			if (principal == null)
				return false;
			// None is granted to every non-null principal.
			if (right == UserAccessRightsEnum.None)
				return true;
			// The principal itself and the principal named in Owner hold every right.
			if (principal.EntityID == EntityID || principal.EntityID == Owner)
				return true;
			// Membership in the owning group, direct or nested, also grants every right; an Owner
			// of 0 skips this test.
			if (Owner != 0 && Array.IndexOf(principal.GetContainingGroups(true, false), Owner) >= 0)
				return true;
			User user = principal as User;
			// Otherwise only a user with CanImpersonate passes, and never for Administrator.
			return user != null && user.CanImpersonate && right != UserAccessRightsEnum.Administrator;
		}

		public override string ToString()
		{
			return PrincipalName;
		}
	}
}
