/*
 * Wraps an item's DocDataSet as an entity whose values come from the ABDocs row, with RowOf
 * falling back to the first ABTasks or ABMeetings row for columns ABDocs lacks. Rights,
 * principals, settings and custom fields are rebuilt from the non-deleted rows on every read, so a
 * property used twice reads the tables twice. Rights and per-user state are checked for the thread
 * session's account through CurrentAccountID, with group membership taken from PrincipalCache, and
 * the Can... properties combine those rights with status checks. Related items, attachments and
 * activities are id lists from the data set resolved through DocCache, AttachmentCache and
 * ActivityCache.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using SelraNia.Common.DataSets;
using SelraNia.Common.StateMachines;
using SelraNia.Common.Types;
using EntityState = SelraNia.Common.StateMachines.EntityState;

namespace SelraNia.Common.Entities
{
	/// <summary>
	/// An item (task, decision or meeting) as the doc cache holds it: the ABDocs record and the related tables of its DocDataSet.
	/// Rights and states are read for the current session's account unless a principal is given.
	/// </summary>
	public class Doc : Entity
	{
		/// <summary>
		/// FolderID falls back to the inbox when the account has no principal row;
		/// IsInRecycleFolder compares against the recycle id.
		/// </summary>
		public const long InboxFolderID = 100L;
		public const long RecycleFolderID = 101L;

		/// <summary>
		/// Filled on the first Properties read and kept, so later changes to the Properties column
		/// are not seen by this instance.
		/// </summary>
		private SettingsCollection properties;

		public Doc(DocDataSet data) : base(data)
		{
		}

		/// <summary>Creates the entity that matches the item type of the record: Task, Decision, Meeting or a plain Doc.</summary>
		public static Doc Create(DocDataSet data)
		{
			// No data set or no ABDocs row gives null rather than an empty entity.
			if (data == null || data.ABDocs.Count == 0)
				return null;
			DataRow row = data.ABDocs[0];
			// The type is compared by its enum name, ignoring case; a null DocType or any other
			// type gives a plain Doc.
			string type = row.IsNull("DocType") ? string.Empty : ((DocTypeEnum)Convert.ToInt32(row["DocType"])).ToString();
			if (string.Equals(type, "Task", StringComparison.OrdinalIgnoreCase))
				return new Task(data);
			if (string.Equals(type, "Decision", StringComparison.OrdinalIgnoreCase))
				return new Decision(data);
			if (string.Equals(type, "Meeting", StringComparison.OrdinalIgnoreCase))
				return new Meeting(data);
			return new Doc(data);
		}

		protected DocDataSet DocData
		{
			get { return (DocDataSet)Data; }
		}

		/// <summary>A value ABDocs doesn't hold (a task's or meeting's DueDate, Agenda, ...) is in its ABTasks or ABMeetings record.</summary>
		protected override DataRow RowOf(string name)
		{
			// For a column missing from ABDocs, e.g. a task's DueDate, the first ABTasks row is
			// used if it has rows and that column, then ABMeetings; if neither fits, the ABDocs
			// row is returned, which may be null.
			DataRow row = Row;
			if (DocData != null && (row == null || !row.Table.Columns.Contains(name)))
				foreach (DataTable details in new DataTable[] { DocData.ABTasks, DocData.ABMeetings })
					if (details.Rows.Count > 0 && details.Columns.Contains(name))
						return details.Rows[0];
			return row;
		}

		protected static long CurrentAccountID
		{
			get
			{
				CommonSessionInfo session = CommonSessionInfo.GetThreadSession();
				// Without a session the account is 0, so the right checks below only match rows
				// for principal 0.
				return session == null ? 0 : session.AccountID;
			}
		}

		#region record values

		public DocTypeEnum DocType { get { return Get("DocType", default(DocTypeEnum)); } set { Set("DocType", value); } }
		public int DetailsTimestamp { get { return Get("DetailsTStamp", 0); } set { Set("DetailsTStamp", value); } }
		/// <summary>
		/// With no FromUser value the creator is the sender.
		/// </summary>
		public long From { get { return Get("FromUser", CreatedBy); } set { Set("FromUser", value); } }
		public long CreatedByDelegate { get { return Get("CreatedByDelegate", 0L); } set { Set("CreatedByDelegate", value); } }
		public DateTime ModifiedOn { get { return Get("ModifiedOn", NULL_DATE); } set { Set("ModifiedOn", value); } }
		public long ModifiedBy { get { return Get("ModifiedBy", 0L); } set { Set("ModifiedBy", value); } }
		public string Subject { get { return Get("Subject", string.Empty); } set { Set("Subject", value); } }
		public string DescriptionText { get { return Get("DescriptionText", string.Empty); } set { Set("DescriptionText", value); } }
		public string DescriptionHtml { get { return Get("DescriptionHTML", (string)null); } set { Set("DescriptionHTML", value); } }
		public string Reference { get { return Get("Reference", string.Empty); } set { Set("Reference", value); } }
		public PriorityEnum Priority { get { return Get("Priority", default(PriorityEnum)); } set { Set("Priority", value); } }
		public DateTime InitiatorReminderUtc { get { return Get("InitiatorReminder", NULL_DATE); } set { Set("InitiatorReminder", value); } }
		public DateTime RecipientReminderUtc { get { return Get("RecipientReminder", NULL_DATE); } set { Set("RecipientReminder", value); } }
		public DateTime PublishedDate { get { return Get("PublishedDate", NULL_DATE); } set { Set("PublishedDate", value); } }
		public DateTime StartDate { get { return Get("StartDate", NULL_DATE); } set { Set("StartDate", value); } }
		public StatusEnum Status { get { return Get("Status", default(StatusEnum)); } set { Set("Status", value); } }
		public long CustomTemplateID { get { return Get("CustomTemplateID", 0L); } set { Set("CustomTemplateID", value); } }
		public SendMailEnum MailOptionKey { get { return Get("MailOptionKey", default(SendMailEnum)); } set { Set("MailOptionKey", value); } }
		public DelegatePrivacyFlags CreatorDelegatePrivacy { get { return Get("CreatorDelegatePrivacy", default(DelegatePrivacyFlags)); } set { Set("CreatorDelegatePrivacy", value); } }
		public DelegatePrivacyFlags DelegatePrivacy { get { return Get("DelegatePrivacy", default(DelegatePrivacyFlags)); } set { Set("DelegatePrivacy", value); } }
		public DocFlags Flags { get { return Get("Flags", default(DocFlags)); } set { Set("Flags", value); } }
		public bool HideFromAncestors { get { return Get("HideFromAncestors", false); } set { Set("HideFromAncestors", value); } }
		public bool HideFromParentRecipient { get { return Get("HideFromParentRecipient", false); } set { Set("HideFromParentRecipient", value); } }
		/// <summary>
		/// Read from the current user's own setting row; there is no setter because it lives in
		/// ABDocSettings, not ABDocs.
		/// </summary>
		public DateTime ScheduledToUtc { get { DocSetting setting = DocSettings.CurrentUserSettings; return setting == null ? NULL_DATE : setting.ScheduledTo; } }
		public string CalendarReference { get { return Get("CalendarReference", (string)null); } set { Set("CalendarReference", value); } }

		public int AttachmentCount
		{
			// The AttachmentCount column wins; without one the attachment rows are counted.
			get { return Get("AttachmentCount", DocData == null ? 0 : DocData.ABAttachments.Count); }
		}

		public SettingsCollection Properties
		{
			get
			{
				if (properties == null)
				{
					string xml = Get("Properties", (string)null);
					// An empty or missing Properties value gives an empty collection, so lookups
					// never hit null.
					properties = string.IsNullOrEmpty(xml) ? new SettingsCollection() : new SettingsCollection(xml);
				}
				return properties;
			}
		}

		/// <summary>A value of the item's properties (section/key), or the default when it is empty.</summary>
		public object GetProperty(string section, string key, string defaultValue)
		{
			string value = Properties[section][key];
			// An empty value falls back to the default as well as a missing one.
			return string.IsNullOrEmpty(value) ? defaultValue : value;
		}

		public FlowType GetFlowType()
		{
			return Get("FlowType", FlowType.None);
		}

		public SplitItem GetSplitItem()
		{
			return Get("SplitItem", SplitItem.None);
		}

		/// <summary>A quick document: an item of the QuickDoc type, or one flagged as such.</summary>
		public bool IsQuickDoc()
		{
			// Either the item type's name is QuickDoc or the IsQuickDoc column is set.
			return DocType.ToString() == "QuickDoc" || Get("IsQuickDoc", false);
		}

		public bool HasFlag(Enum flag)
		{
			// True only when every bit of the flag is set, e.g. flag 6 with Flags 4 is false; a
			// zero flag is always false.
			long value = Convert.ToInt64(flag);
			return (Convert.ToInt64(Flags) & value) == value && value != 0;
		}

		#endregion

		#region principals and rights

		public List<DocRight> DocAccessRights
		{
			get
			{
				// Deleted rows are skipped so pending deletions no longer count as rights.
				List<DocRight> rights = new List<DocRight>();
				if (DocData != null)
					foreach (DataRow row in DocData.ABDocRights.Rows)
						if (row.RowState != DataRowState.Deleted)
							rights.Add(new DocRight(row));
				return rights;
			}
		}

		public List<DocPrincipal> DocPrincipals
		{
			get
			{
				List<DocPrincipal> principals = new List<DocPrincipal>();
				if (DocData != null)
					foreach (DataRow row in DocData.ABDocPrincipals.Rows)
						if (row.RowState != DataRowState.Deleted)
							principals.Add(new DocPrincipal(row));
				return principals;
			}
		}

		public DocPrincipal DocPrincipalForUser(long principalID)
		{
			return DocPrincipals.FirstOrDefault(p => p.PrincipalID == principalID);
		}

		public DocSettings DocSettings
		{
			get
			{
				DocSettings settings = new DocSettings();
				if (DocData != null)
					foreach (DataRow row in DocData.ABDocSettings.Rows)
						if (row.RowState != DataRowState.Deleted)
							settings.Add(new DocSetting(row));
				return settings;
			}
		}

		/// <summary>The principals that hold the given right on the item, in their sort order.</summary>
		public long[] DocUsers(DocRightsEnum right)
		{
			// Rights are ordered by SortIndex before Distinct, so a principal listed twice keeps
			// its first position.
			return DocAccessRights.Where(r => r.AccessRight == right).OrderBy(r => r.SortIndex).Select(r => r.PrincipalID).Distinct().ToArray();
		}

		public long[] Recipients
		{
			get { return DocUsers(DocRightsEnum.Recipient); }
		}

		public long[] Viewers
		{
			get { return DocUsers(DocRightsEnum.Viewer); }
		}

		/// <summary>True when the principal holds the right directly or through one of its groups.</summary>
		public bool HasRight(long principalID, DocRightsEnum right)
		{
			// A direct right is checked first; group rights need the principal in the cache, and
			// an unknown principal without a direct right has none.
			List<DocRight> rights = DocAccessRights;
			if (rights.Exists(r => r.PrincipalID == principalID && r.AccessRight == right))
				return true;
			Principal principal = PrincipalCache.GetPrincipal(principalID);
			if (principal == null)
				return false;
			long[] groups = principal.GetContainingGroups(true, false);
			return rights.Exists(r => r.AccessRight == right && Array.IndexOf(groups, r.PrincipalID) >= 0);
		}

		public bool HasRight(Principal principal, DocRightsEnum right)
		{
			return principal != null && HasRight(principal.EntityID, right);
		}

		public bool HasAnyRight
		{
			get
			{
				// Like HasRight for the current account, but any right of any kind counts.
				long accountID = CurrentAccountID;
				List<DocRight> rights = DocAccessRights;
				if (rights.Exists(r => r.PrincipalID == accountID))
					return true;
				Principal principal = PrincipalCache.GetPrincipal(accountID);
				if (principal == null)
					return false;
				long[] groups = principal.GetContainingGroups(true, false);
				return rights.Exists(r => Array.IndexOf(groups, r.PrincipalID) >= 0);
			}
		}

		public StatusEnum UserStatus(long principalID)
		{
			DocPrincipal principal = DocPrincipalForUser(principalID);
			// Without a principal row the item's overall status stands in for the user's.
			return principal == null ? Status : principal.UserStatus;
		}

		public DateTime UserStatusDate(long principalID)
		{
			DocPrincipal principal = DocPrincipalForUser(principalID);
			return principal == null ? NULL_DATE : principal.StatusDate;
		}

		public long FolderID(long principalID)
		{
			DocPrincipal principal = DocPrincipalForUser(principalID);
			return principal == null ? InboxFolderID : principal.FolderID;
		}

		public bool HasNotifyOption(Principal principal, NotificationOptionsEnum option)
		{
			if (principal == null)
				return false;
			DocSetting setting = DocSettings[principal.EntityID];
			if (setting == null)
				return false;
			// Options are matched by name; any option other than the two closed ones is answered
			// by NotifyModified, and only an explicit True counts.
			switch (option.ToString())
			{
				case "NotifyClosed":
					return setting.NotifyClosed == TriStateBool.True;
				case "NotifyClosedByOtherRecipient":
					return setting.NotifyClosedByOtherRecipients == TriStateBool.True;
				default:
					return setting.NotifyModified == TriStateBool.True;
			}
		}

		public bool IsOwner { get { return HasRight(CurrentAccountID, DocRightsEnum.Owner); } }
		public bool IsCreator { get { return CreatedBy == CurrentAccountID; } }
		public bool IsRecipient { get { return HasRight(CurrentAccountID, DocRightsEnum.Recipient); } }
		public bool IsRecipientOrViewer { get { return IsRecipient || HasRight(CurrentAccountID, DocRightsEnum.Viewer); } }
		/// <summary>
		/// Creators count as admins even when they hold no owner right.
		/// </summary>
		public bool IsAdmin { get { return IsOwner || IsCreator; } }
		public bool IsAccessible { get { return HasAnyRight; } }
		public bool CanViewDoc { get { return HasAnyRight; } }
		public bool IsDraft { get { return Status == StatusEnum.TaskDraft || Status == StatusEnum.Draft || Status == StatusEnum.DecisionDraft; } }
		public bool TesArchive { get { return Get("TesArchive", false); } }

		public bool IsFinalized
		{
			get { return Status == StatusEnum.Complete || Status == StatusEnum.Closed || Status == StatusEnum.Cancelled; }
		}

		public bool IsInRecycleFolder
		{
			get { return FolderID(CurrentAccountID) == RecycleFolderID; }
		}

		public bool HideFromCurrentDelegate
		{
			get
			{
				CommonSessionInfo session = CommonSessionInfo.GetThreadSession();
				// A delegate is a session whose user differs from the account it acts for; it is
				// hidden only when the item's delegate privacy has the ByPrincipal flag.
				return session != null && session.UserID != session.AccountID && (DelegatePrivacy & DelegatePrivacyFlags.ByPrincipal) != 0;
			}
		}

		public bool HideFromCurrentRecipientDelegate
		{
			get { return HideFromCurrentDelegate && IsRecipient; }
		}

		/// <summary>
		/// The permissions combine the current account's rights with status: finalized items block
		/// most changes, drafts allow publishing and starting.
		/// </summary>
		public bool CanDelete { get { return IsOwner; } }
		public bool CanEdit { get { return IsOwner && !IsFinalized; } }
		public bool CanAddSubDocs { get { return CanViewDoc && !IsFinalized; } }
		public bool CanAddActivity { get { return CanViewDoc; } }
		public bool CanAddAttachments { get { return (IsOwner || IsRecipient) && !IsFinalized; } }
		public bool CanAddViewers { get { return IsOwner && !IsFinalized; } }
		public bool CanForward { get { return IsRecipient && !IsFinalized; } }
		/// <summary>
		/// Rejecting and completing look at the account's own status, so one recipient can act
		/// while another has already finished.
		/// </summary>
		public bool CanReject { get { return IsRecipient && !IsFinalized && UserStatus(CurrentAccountID) != StatusEnum.Rejected; } }
		public bool CanComplete { get { return IsRecipient && !IsFinalized && UserStatus(CurrentAccountID) != StatusEnum.Complete; } }
		public bool CanReopen { get { return IsOwner && IsFinalized; } }
		public bool CanPublish { get { return IsOwner && IsDraft; } }
		public bool CanRestore { get { return IsInRecycleFolder; } }
		/// <summary>
		/// The owner can undo a rejection as long as any principal row is rejected.
		/// </summary>
		public bool CanUnreject { get { return IsOwner && DocPrincipals.Exists(p => p.UserStatus == StatusEnum.Rejected); } }
		public bool CanMoveToRecycle { get { return CanViewDoc && !IsInRecycleFolder; } }
		public bool CanFreeze { get { return IsOwner && !IsFinalized && Status != StatusEnum.Frozen; } }
		public bool CanCancel { get { return IsOwner && !IsFinalized; } }
		public bool CanStart { get { return IsOwner && IsDraft; } }

		#endregion

		#region state machine

		public bool HasStateMachine
		{
			get
			{
				// Only items with a custom template can have a state machine, and only when that
				// template names one.
				if (CustomTemplateID <= 0)
					return false;
				Template template = TemplateCache.GetTemplate(CustomTemplateID);
				return template != null && template.StateMachineID > 0;
			}
		}

		public EntityState GetNextState(ActionName action)
		{
			long accountID = CurrentAccountID;
			// The role passed is Owner for owners and Recipient for everyone else, including
			// viewers.
			return SelraNia.Server.Utilities.StateMachineHelper.GetNextState(CustomTemplateID, Status,
				UserStatus(accountID), action, IsOwner ? DocRightsEnum.Owner : DocRightsEnum.Recipient);
		}

		#endregion

		#region related items

		public long[] ParentDocIDs
		{
			// Empty without a data set; duplicate parent rows give one id.
			get { return DocData == null ? new long[0] : DocData.V_DocParents.Select(r => r.ParentID).Distinct().ToArray(); }
		}

		public long[] ChildDocIDs
		{
			// Children follow their ordinal; a child listed twice keeps its first position.
			get { return DocData == null ? new long[0] : DocData.V_DocChildren.OrderBy(r => r.Ordinal).Select(r => r.ChildID).Distinct().ToArray(); }
		}

		public List<Doc> ParentDocs
		{
			get { return DocCache.GetDocs(ParentDocIDs); }
		}

		public List<Doc> ChildDocs
		{
			get { return DocCache.GetDocs(ChildDocIDs); }
		}

		public int GetChildOrdinal(long childID)
		{
			if (DocData == null)
				return 0;
			DocDataSet.V_DocChildrenRow row = DocData.V_DocChildren.FirstOrDefault(r => r.ChildID == childID);
			// 0 both for a child with ordinal 0 and for an id that is not a child.
			return row == null ? 0 : row.Ordinal;
		}

		public ICollection<ItemBriefInfo> SubItemsBriefInfo
		{
			get
			{
				long[] ids = ChildDocIDs;
				// No children means no query at all.
				return ids.Length == 0 ? new List<ItemBriefInfo>() : SelraNia.Server.Data.DocCommands.GetItemsBreifInfo(ids);
			}
		}

		public List<Attachment> Attachments
		{
			get
			{
				if (DocData == null)
					return new List<Attachment>();
				// Deleted attachment rows are left out before the cache is asked.
				return AttachmentCache.GetAttachments(DocData.ABAttachments.Where(r => r.RowState != DataRowState.Deleted).Select(r => Convert.ToInt64(r["AttachID"])).ToArray());
			}
		}

		public List<Activity> Activities
		{
			get
			{
				if (DocData == null)
					return new List<Activity>();
				// Every ABActivities row is passed on, whatever its row state.
				return ActivityCache.GetActivities(DocData.ABActivities.Select(r => Convert.ToInt64(r["ActivityID"])).ToArray());
			}
		}

		/// <summary>
		/// The newest activities older than lastActivityID, at most count of them (only user activities when responseOnly;
		/// with ensureResponse the current account's latest response is always included).
		/// </summary>
		/// <summary>The latest activities before lastActivityID (long.MinValue: from the newest); count below 0: all of them.</summary>
		public List<Activity> GetLatestActivities(long lastActivityID, int count, bool responseOnly, bool ensureResponse)
		{
			int currentlyShown = 0, totalAvailable = 0;
			// long.MinValue means start from the newest, since every id is below long.MaxValue; a
			// negative count means no limit.
			if (lastActivityID == long.MinValue)
				lastActivityID = long.MaxValue;
			if (count < 0)
				count = int.MaxValue;
			// The shown and available counts are discarded here.
			return GetLatestActivities(lastActivityID, count, responseOnly, ensureResponse, ref currentlyShown, ref totalAvailable);
		}

		public List<Activity> GetLatestActivities(long lastActivityID, int count, bool responseOnly, bool ensureResponse, ref int currentlyShown, ref int totalAvailable)
		{
			long accountID = CurrentAccountID;
			// Sorted newest first by id; with responseOnly only user activities remain.
			List<Activity> all = Activities.Where(a => !responseOnly || a.ActivityType == ActivityTypeEnum.UserActivity).OrderByDescending(a => a.EntityID).ToList();
			// The total counts all matching activities, not just those before lastActivityID.
			totalAvailable = all.Count;
			// E.g. ids 9, 7, 5, 3 with lastActivityID 7 and count 2 give 5 and 3; a count of 0
			// gives none.
			List<Activity> result = all.Where(a => a.EntityID < lastActivityID).Take(Math.Max(count, 0)).ToList();
			if (ensureResponse)
			{
				// The account's newest user activity is appended if missing, so the result can
				// hold count plus one entries and end out of date order.
				Activity response = all.FirstOrDefault(a => a.ActivityType == ActivityTypeEnum.UserActivity && a.CreatedBy == accountID);
				if (response != null && !result.Contains(response))
					result.Add(response);
			}
			currentlyShown = result.Count;
			return result;
		}

		public DocCustomFieldCollection DocCustomFields
		{
			get
			{
				// Rebuilt from the non-deleted rows on every read.
				DocCustomFieldCollection fields = new DocCustomFieldCollection();
				if (DocData != null)
					foreach (DataRow row in DocData.ABCustomFields.Rows)
						if (row.RowState != DataRowState.Deleted)
							fields.Add(new DocCustomField(row));
				return fields;
			}
		}

		/// <summary>The value of a field for a principal (0 = the value shared by all).</summary>
		public DocCustomField DocCustomFieldForUserAndField(long principalID, long fieldID)
		{
			// The field id is passed first, then the principal.
			return DocCustomFields.Find(fieldID, principalID);
		}

		#endregion

		public override string ToString()
		{
			// The runtime type name is used, e.g. "Task #42" for an item made by Create.
			return string.Format("{0} #{1}", GetType().Name, EntityID);
		}
	}
}
