/*
 * Bundles a user's settings into twelve typed tables plus a set of scalar settings. Each table
 * class adds its columns in its constructor, each row class reads and writes those columns by
 * name, and the data set's accessors fetch the tables by the same names. The scalar settings are
 * not columns: they are kept in ExtendedProperties as invariant-culture strings, written by
 * SetProperty and read back by GetProperty with a default per setting. CanExcel derives a flag
 * from the first Permissions row.
 */
using System;
using System.Data;
using System.Runtime.Serialization;
using System.Globalization;
using SelraNia.Common.DataSets;
using SelraNia.Common.Types;

namespace SelraNia.Common.ClientDataSets
{
	/// <summary>The user settings as the client receives and sends them: UI, document defaults, status filter, permissions, user details, e-mails, notifications, favorites and delegates. Filled by DataUtil.GetSettingsDataSet, saved by PrincipalCommands.UpdateSettings.</summary>
	[Serializable]
	public partial class CSettingsDataSet : DataSet
	{
		public CSettingsDataSet()
		{
			InitTables();
		}

		/// <summary>
		/// Passing false stops the base constructor from building the XML-format schema, because
		/// InitTables creates the twelve tables here. The data is then read into those tables, and
		/// the extended properties, which hold every scalar setting below, are restored last.
		/// </summary>
		protected CSettingsDataSet(SerializationInfo info, StreamingContext context) : base(info, context, false)
		{
			// For the binary format, the base constructor has already restored tables and data,
			// and InitTables would try to add tables whose names already exist.
			if (IsBinarySerialized(info, context))
				return;
			InitTables();
			GetSerializationData(info, context);
			TypedDataSetSerialization.RestoreExtendedProperties(this, info);
		}

		/// <summary>
		/// Adds all twelve tables under fixed names. Each accessor below casts the table found
		/// under its name, so a name changed in a table constructor must change in its accessor
		/// too.
		/// </summary>
		private void InitTables()
		{
			DataSetName = "CSettingsDataSet";
			Tables.Add(new UIDataTable());
			Tables.Add(new DocumentsDataTable());
			Tables.Add(new StatusFilterDataTable());
			Tables.Add(new PermissionsDataTable());
			Tables.Add(new UserDetailsDataTable());
			Tables.Add(new AdditionalEmailsDataTable());
			Tables.Add(new EmailNotificationDataTable());
			Tables.Add(new FavoriteTemplatesDataTable());
			Tables.Add(new FavoriteSearchesDataTable());
			Tables.Add(new FavoriteReportsDataTable());
			Tables.Add(new DelegateOfDataTable());
			Tables.Add(new MyDelegatesDataTable());
		}

		/// <summary>
		/// Like every table accessor here, returns null when the name is missing, because the
		/// collection indexer gives null and the cast passes it through.
		/// </summary>
		public UIDataTable UI
		{
			get { return (UIDataTable)Tables["UI"]; }
		}

		public DocumentsDataTable Documents
		{
			get { return (DocumentsDataTable)Tables["Documents"]; }
		}

		public StatusFilterDataTable StatusFilter
		{
			get { return (StatusFilterDataTable)Tables["StatusFilter"]; }
		}

		public PermissionsDataTable Permissions
		{
			get { return (PermissionsDataTable)Tables["Permissions"]; }
		}

		public UserDetailsDataTable UserDetails
		{
			get { return (UserDetailsDataTable)Tables["UserDetails"]; }
		}

		public AdditionalEmailsDataTable AdditionalEmails
		{
			get { return (AdditionalEmailsDataTable)Tables["AdditionalEmails"]; }
		}

		public EmailNotificationDataTable EmailNotification
		{
			get { return (EmailNotificationDataTable)Tables["EmailNotification"]; }
		}

		public FavoriteTemplatesDataTable FavoriteTemplates
		{
			get { return (FavoriteTemplatesDataTable)Tables["FavoriteTemplates"]; }
		}

		public FavoriteSearchesDataTable FavoriteSearches
		{
			get { return (FavoriteSearchesDataTable)Tables["FavoriteSearches"]; }
		}

		public FavoriteReportsDataTable FavoriteReports
		{
			get { return (FavoriteReportsDataTable)Tables["FavoriteReports"]; }
		}

		public DelegateOfDataTable DelegateOf
		{
			get { return (DelegateOfDataTable)Tables["DelegateOf"]; }
		}

		public MyDelegatesDataTable MyDelegates
		{
			get { return (MyDelegatesDataTable)Tables["MyDelegates"]; }
		}

		[Serializable]
		public class UIDataTable : TypedDataTable<UIRow>
		{
			protected UIDataTable(SerializationInfo info, StreamingContext context) : base(info, context)
			{
			}

			/// <summary>
			/// No key is set, so nothing here stops more than one UI row from being added.
			/// </summary>
			public UIDataTable() : base("UI")
			{
				AddColumn("Language", typeof(string));
				AddColumn("DateFormat", typeof(string));
				AddColumn("UseHTMLEditor", typeof(bool));
			}


			/// <summary>
			/// Takes the values by position: language, dateFormat, useHTMLEditor, in the
			/// constructor's column order.
			/// </summary>
			public UIRow AddUIRow(string language, string dateFormat, bool useHTMLEditor)
			{
				return AddTypedRow(language, dateFormat, useHTMLEditor);
			}

			public void AddUIRow(UIRow row)
			{
				Rows.Add(row);
			}

			/// <summary>
			/// Creates a detached row; it joins the table only through AddUIRow(row).
			/// </summary>
			public UIRow NewUIRow()
			{
				return (UIRow)NewRow();
			}

			public void RemoveUIRow(UIRow row)
			{
				Rows.Remove(row);
			}
		}

		public class UIRow : TypedDataRow
		{
			/// <summary>
			/// Internal, as for every row class here: outside this assembly, rows come only from
			/// the tables' New...Row and Add...Row methods.
			/// </summary>
			internal UIRow(DataRowBuilder builder) : base(builder)
			{
			}

			public string Language { get { return GetValue<string>("Language", null); } set { this["Language"] = value; } }

			public string DateFormat { get { return GetValue<string>("DateFormat", null); } set { this["DateFormat"] = value; } }

			public bool UseHTMLEditor { get { return GetValue<bool>("UseHTMLEditor"); } set { this["UseHTMLEditor"] = value; } }
		}

		[Serializable]
		public class DocumentsDataTable : TypedDataTable<DocumentsRow>
		{
			protected DocumentsDataTable(SerializationInfo info, StreamingContext context) : base(info, context)
			{
			}

			/// <summary>
			/// Documents has 25 columns, but the named AddDocumentsRow gives values to only the
			/// first 19. The six columns after HideClosed are set through the row properties.
			/// </summary>
			public DocumentsDataTable() : base("Documents")
			{
				AddColumn("CopyParentVals", typeof(bool));
				AddColumn("TaskTemplate", typeof(long));
				AddColumn("DecisionTemplate", typeof(long));
				AddColumn("MeetingTemplate", typeof(long));
				AddColumn("WithAttachments", typeof(bool));
				AddColumn("WithResponse", typeof(bool));
				AddColumn("WithViewDue", typeof(bool));
				AddColumn("WithCViewDue", typeof(bool));
				AddColumn("ReminderRecipientHours", typeof(int));
				AddColumn("ReminderSelfTasksToMeHours", typeof(int));
				AddColumn("ReminderSelfTasksFromMeHours", typeof(int));
				AddColumn("PrivacyMyDelegates", typeof(bool));
				AddColumn("PrivacyRecipientDelegates", typeof(bool));
				AddColumn("PublishStatus", typeof(bool));
				AddColumn("RecycleDisplayDays", typeof(int));
				AddColumn("RoleFilter", typeof(int));
				AddColumn("LocationFieldID", typeof(int));
				AddColumn("MeetingDateFieldID", typeof(int));
				AddColumn("HideClosed", typeof(bool));
				AddColumn("TaskOwnerCanClose", typeof(bool));
				AddColumn("TaskOwnerCanEditCC", typeof(bool));
				AddColumn("TaskOwnerCanForward", typeof(bool));
				AddColumn("TaskOwnerCanReject", typeof(bool));
				AddColumn("TaskDontCopySubjectFromParent", typeof(bool));
				AddColumn("MeetingDistributionCanEditDistribution", typeof(bool));
			}


			/// <summary>
			/// Each argument is paired with a column by name, not position, so the constructor's
			/// column order does not matter here. TaskOwnerCanClose, TaskOwnerCanEditCC,
			/// TaskOwnerCanForward, TaskOwnerCanReject, TaskDontCopySubjectFromParent and
			/// MeetingDistributionCanEditDistribution get no value from this call; set them on the
			/// returned row.
			/// </summary>
			public DocumentsRow AddDocumentsRow(bool copyParentVals, long taskTemplate, long decisionTemplate, long meetingTemplate, bool withAttachments, bool withResponse, bool withViewDue, bool withCViewDue, int reminderRecipientHours, int reminderSelfTasksToMeHours, int reminderSelfTasksFromMeHours, bool privacyMyDelegates, bool privacyRecipientDelegates, bool publishStatus, int recycleDisplayDays, int roleFilter, int locationFieldID, int meetingDateFieldID, bool hideClosed)
			{
				return AddNamedRow(new[] { "CopyParentVals", "TaskTemplate", "DecisionTemplate", "MeetingTemplate", "WithAttachments", "WithResponse", "WithViewDue", "WithCViewDue", "ReminderRecipientHours", "ReminderSelfTasksToMeHours", "ReminderSelfTasksFromMeHours", "PrivacyMyDelegates", "PrivacyRecipientDelegates", "PublishStatus", "RecycleDisplayDays", "RoleFilter", "LocationFieldID", "MeetingDateFieldID", "HideClosed" }, copyParentVals, taskTemplate, decisionTemplate, meetingTemplate, withAttachments, withResponse, withViewDue, withCViewDue, reminderRecipientHours, reminderSelfTasksToMeHours, reminderSelfTasksFromMeHours, privacyMyDelegates, privacyRecipientDelegates, publishStatus, recycleDisplayDays, roleFilter, locationFieldID, meetingDateFieldID, hideClosed);
			}

			public void AddDocumentsRow(DocumentsRow row)
			{
				Rows.Add(row);
			}

			public DocumentsRow NewDocumentsRow()
			{
				return (DocumentsRow)NewRow();
			}

			public void RemoveDocumentsRow(DocumentsRow row)
			{
				Rows.Remove(row);
			}
		}

		/// <summary>
		/// None of the 25 columns has its own null test. Use DataRow.IsNull with the column name
		/// before relying on a column that AddDocumentsRow did not fill.
		/// </summary>
		public class DocumentsRow : TypedDataRow
		{
			internal DocumentsRow(DataRowBuilder builder) : base(builder)
			{
			}

			public bool CopyParentVals { get { return GetValue<bool>("CopyParentVals"); } set { this["CopyParentVals"] = value; } }

			/// <summary>
			/// The three template columns are long, the same type as FavoriteTemplates.TemplateID.
			/// </summary>
			public long TaskTemplate { get { return GetValue<long>("TaskTemplate"); } set { this["TaskTemplate"] = value; } }

			public long DecisionTemplate { get { return GetValue<long>("DecisionTemplate"); } set { this["DecisionTemplate"] = value; } }

			public long MeetingTemplate { get { return GetValue<long>("MeetingTemplate"); } set { this["MeetingTemplate"] = value; } }

			public bool WithAttachments { get { return GetValue<bool>("WithAttachments"); } set { this["WithAttachments"] = value; } }

			public bool WithResponse { get { return GetValue<bool>("WithResponse"); } set { this["WithResponse"] = value; } }

			public bool WithViewDue { get { return GetValue<bool>("WithViewDue"); } set { this["WithViewDue"] = value; } }

			public bool WithCViewDue { get { return GetValue<bool>("WithCViewDue"); } set { this["WithCViewDue"] = value; } }

			public int ReminderRecipientHours { get { return GetValue<int>("ReminderRecipientHours"); } set { this["ReminderRecipientHours"] = value; } }

			public int ReminderSelfTasksToMeHours { get { return GetValue<int>("ReminderSelfTasksToMeHours"); } set { this["ReminderSelfTasksToMeHours"] = value; } }

			public int ReminderSelfTasksFromMeHours { get { return GetValue<int>("ReminderSelfTasksFromMeHours"); } set { this["ReminderSelfTasksFromMeHours"] = value; } }

			public bool PrivacyMyDelegates { get { return GetValue<bool>("PrivacyMyDelegates"); } set { this["PrivacyMyDelegates"] = value; } }

			public bool PrivacyRecipientDelegates { get { return GetValue<bool>("PrivacyRecipientDelegates"); } set { this["PrivacyRecipientDelegates"] = value; } }

			public bool PublishStatus { get { return GetValue<bool>("PublishStatus"); } set { this["PublishStatus"] = value; } }

			public int RecycleDisplayDays { get { return GetValue<int>("RecycleDisplayDays"); } set { this["RecycleDisplayDays"] = value; } }

			public int RoleFilter { get { return GetValue<int>("RoleFilter"); } set { this["RoleFilter"] = value; } }

			/// <summary>
			/// These two field IDs are int columns, while the field IDs kept in ExtendedProperties
			/// below are read as long.
			/// </summary>
			public int LocationFieldID { get { return GetValue<int>("LocationFieldID"); } set { this["LocationFieldID"] = value; } }

			public int MeetingDateFieldID { get { return GetValue<int>("MeetingDateFieldID"); } set { this["MeetingDateFieldID"] = value; } }

			public bool HideClosed { get { return GetValue<bool>("HideClosed"); } set { this["HideClosed"] = value; } }

			public bool TaskOwnerCanClose { get { return GetValue<bool>("TaskOwnerCanClose"); } set { this["TaskOwnerCanClose"] = value; } }

			public bool TaskOwnerCanEditCC { get { return GetValue<bool>("TaskOwnerCanEditCC"); } set { this["TaskOwnerCanEditCC"] = value; } }

			public bool TaskOwnerCanForward { get { return GetValue<bool>("TaskOwnerCanForward"); } set { this["TaskOwnerCanForward"] = value; } }

			public bool TaskOwnerCanReject { get { return GetValue<bool>("TaskOwnerCanReject"); } set { this["TaskOwnerCanReject"] = value; } }

			public bool TaskDontCopySubjectFromParent { get { return GetValue<bool>("TaskDontCopySubjectFromParent"); } set { this["TaskDontCopySubjectFromParent"] = value; } }

			public bool MeetingDistributionCanEditDistribution { get { return GetValue<bool>("MeetingDistributionCanEditDistribution"); } set { this["MeetingDistributionCanEditDistribution"] = value; } }
		}

		[Serializable]
		public class StatusFilterDataTable : TypedDataTable<StatusFilterRow>
		{
			protected StatusFilterDataTable(SerializationInfo info, StreamingContext context) : base(info, context)
			{
			}

			/// <summary>
			/// No key is set, so the same status can appear in more than one row.
			/// </summary>
			public StatusFilterDataTable() : base("StatusFilter")
			{
				AddColumn("Status", typeof(int));
			}

			public DataColumn StatusColumn { get { return Columns["Status"]; } }

			/// <summary>
			/// Adds one row holding a single status value.
			/// </summary>
			public StatusFilterRow AddStatusFilterRow(int status)
			{
				return AddTypedRow(status);
			}

			public void AddStatusFilterRow(StatusFilterRow row)
			{
				Rows.Add(row);
			}

			public StatusFilterRow NewStatusFilterRow()
			{
				return (StatusFilterRow)NewRow();
			}

			public void RemoveStatusFilterRow(StatusFilterRow row)
			{
				Rows.Remove(row);
			}
		}

		public class StatusFilterRow : TypedDataRow
		{
			internal StatusFilterRow(DataRowBuilder builder) : base(builder)
			{
			}

			public int Status { get { return GetValue<int>("Status"); } set { this["Status"] = value; } }
			/// <summary>
			/// Tells a row with no status apart from one holding 0.
			/// </summary>
			public bool IsStatusNull() { return IsNull("Status"); }
		}

		[Serializable]
		public class PermissionsDataTable : TypedDataTable<PermissionsRow>
		{
			protected PermissionsDataTable(SerializationInfo info, StreamingContext context) : base(info, context)
			{
			}

			/// <summary>
			/// Only the first row is read by CanExcel; any further Permissions rows are ignored
			/// there.
			/// </summary>
			public PermissionsDataTable() : base("Permissions")
			{
				AddColumn("AllowChangeInheritFrom", typeof(bool));
				AddColumn("CanInviteGuest", typeof(bool));
				AddColumn("Operations", typeof(int));
				AddColumn("Modules", typeof(int));
			}


			/// <summary>
			/// Takes the values by position: allowChangeInheritFrom, canInviteGuest, operations,
			/// modules.
			/// </summary>
			public PermissionsRow AddPermissionsRow(bool allowChangeInheritFrom, bool canInviteGuest, int operations, int modules)
			{
				return AddTypedRow(allowChangeInheritFrom, canInviteGuest, operations, modules);
			}

			public void AddPermissionsRow(PermissionsRow row)
			{
				Rows.Add(row);
			}

			public PermissionsRow NewPermissionsRow()
			{
				return (PermissionsRow)NewRow();
			}

			public void RemovePermissionsRow(PermissionsRow row)
			{
				Rows.Remove(row);
			}
		}

		public class PermissionsRow : TypedDataRow
		{
			internal PermissionsRow(DataRowBuilder builder) : base(builder)
			{
			}

			public bool AllowChangeInheritFrom { get { return GetValue<bool>("AllowChangeInheritFrom"); } set { this["AllowChangeInheritFrom"] = value; } }

			public bool CanInviteGuest { get { return GetValue<bool>("CanInviteGuest"); } set { this["CanInviteGuest"] = value; } }

			public int Operations { get { return GetValue<int>("Operations"); } set { this["Operations"] = value; } }

			public int Modules { get { return GetValue<int>("Modules"); } set { this["Modules"] = value; } }
			/// <summary>
			/// CanExcel calls this before reading Modules and treats a null Modules as no module
			/// granted.
			/// </summary>
			public bool IsModulesNull() { return IsNull("Modules"); }
		}

		[Serializable]
		public class UserDetailsDataTable : TypedDataTable<UserDetailsRow>
		{
			protected UserDetailsDataTable(SerializationInfo info, StreamingContext context) : base(info, context)
			{
			}

			/// <summary>
			/// Starts with the same four columns as DelegateOf and MyDelegates but sets no key, so
			/// there is no FindByPrincipalID and PrincipalID may repeat.
			/// </summary>
			public UserDetailsDataTable() : base("UserDetails")
			{
				AddColumn("PrincipalID", typeof(long));
				AddColumn("TStamp", typeof(int));
				AddColumn("PrincipalName", typeof(string));
				AddColumn("Email", typeof(string));
				AddColumn("JobTitle", typeof(string));
				AddColumn("Department", typeof(string));
				AddColumn("InheritsFromName", typeof(string));
				AddColumn("InheritsFrom", typeof(long));
				AddColumn("IsWorkSpace", typeof(bool));
				AddColumn("UserType", typeof(int));
				AddColumn("WorkOffline", typeof(bool));
				AddColumn("UserClient", typeof(int));
				AddColumn("Signature", typeof(string));
			}

			public DataColumn PrincipalIDColumn { get { return Columns["PrincipalID"]; } }
			public DataColumn TStampColumn { get { return Columns["TStamp"]; } }
			public DataColumn PrincipalNameColumn { get { return Columns["PrincipalName"]; } }
			public DataColumn EmailColumn { get { return Columns["Email"]; } }

			/// <summary>
			/// Takes thirteen values by position in the constructor's order, principalID first and
			/// signature last. The string inheritsFromName comes before the long inheritsFrom.
			/// </summary>
			public UserDetailsRow AddUserDetailsRow(long principalID, int tStamp, string principalName, string email, string jobTitle, string department, string inheritsFromName, long inheritsFrom, bool isWorkSpace, int userType, bool workOffline, int userClient, string signature)
			{
				return AddTypedRow(principalID, tStamp, principalName, email, jobTitle, department, inheritsFromName, inheritsFrom, isWorkSpace, userType, workOffline, userClient, signature);
			}

			public void AddUserDetailsRow(UserDetailsRow row)
			{
				Rows.Add(row);
			}

			public UserDetailsRow NewUserDetailsRow()
			{
				return (UserDetailsRow)NewRow();
			}

			public void RemoveUserDetailsRow(UserDetailsRow row)
			{
				Rows.Remove(row);
			}
		}

		public class UserDetailsRow : TypedDataRow
		{
			internal UserDetailsRow(DataRowBuilder builder) : base(builder)
			{
			}

			public long PrincipalID { get { return GetValue<long>("PrincipalID"); } set { this["PrincipalID"] = value; } }

			public int TStamp { get { return GetValue<int>("TStamp"); } set { this["TStamp"] = value; } }

			public string PrincipalName { get { return GetValue<string>("PrincipalName", null); } set { this["PrincipalName"] = value; } }
			/// <summary>
			/// PrincipalName, JobTitle, Department and UserType have null tests. Email,
			/// InheritsFromName and Signature do not, so check those with DataRow.IsNull on the
			/// column name.
			/// </summary>
			public bool IsPrincipalNameNull() { return IsNull("PrincipalName"); }

			public string Email { get { return GetValue<string>("Email", null); } set { this["Email"] = value; } }

			public string JobTitle { get { return GetValue<string>("JobTitle", null); } set { this["JobTitle"] = value; } }
			public bool IsJobTitleNull() { return IsNull("JobTitle"); }

			public string Department { get { return GetValue<string>("Department", null); } set { this["Department"] = value; } }
			public bool IsDepartmentNull() { return IsNull("Department"); }

			public string InheritsFromName { get { return GetValue<string>("InheritsFromName", null); } set { this["InheritsFromName"] = value; } }

			public long InheritsFrom { get { return GetValue<long>("InheritsFrom"); } set { this["InheritsFrom"] = value; } }

			public bool IsWorkSpace { get { return GetValue<bool>("IsWorkSpace"); } set { this["IsWorkSpace"] = value; } }

			public int UserType { get { return GetValue<int>("UserType"); } set { this["UserType"] = value; } }
			/// <summary>
			/// Tells an unset UserType apart from a stored 0.
			/// </summary>
			public bool IsUserTypeNull() { return IsNull("UserType"); }

			public bool WorkOffline { get { return GetValue<bool>("WorkOffline"); } set { this["WorkOffline"] = value; } }

			public int UserClient { get { return GetValue<int>("UserClient"); } set { this["UserClient"] = value; } }

			public string Signature { get { return GetValue<string>("Signature", null); } set { this["Signature"] = value; } }
		}

		[Serializable]
		public class AdditionalEmailsDataTable : TypedDataTable<AdditionalEmailsRow>
		{
			protected AdditionalEmailsDataTable(SerializationInfo info, StreamingContext context) : base(info, context)
			{
			}

			/// <summary>
			/// One address per row with no key, so a repeated address is not rejected.
			/// </summary>
			public AdditionalEmailsDataTable() : base("AdditionalEmails")
			{
				AddColumn("Email", typeof(string));
			}

			public DataColumn EmailColumn { get { return Columns["Email"]; } }

			public AdditionalEmailsRow AddAdditionalEmailsRow(string email)
			{
				return AddTypedRow(email);
			}

			public void AddAdditionalEmailsRow(AdditionalEmailsRow row)
			{
				Rows.Add(row);
			}

			public AdditionalEmailsRow NewAdditionalEmailsRow()
			{
				return (AdditionalEmailsRow)NewRow();
			}

			public void RemoveAdditionalEmailsRow(AdditionalEmailsRow row)
			{
				Rows.Remove(row);
			}
		}

		public class AdditionalEmailsRow : TypedDataRow
		{
			internal AdditionalEmailsRow(DataRowBuilder builder) : base(builder)
			{
			}

			public string Email { get { return GetValue<string>("Email", null); } set { this["Email"] = value; } }
		}

		[Serializable]
		public class EmailNotificationDataTable : TypedDataTable<EmailNotificationRow>
		{
			protected EmailNotificationDataTable(SerializationInfo info, StreamingContext context) : base(info, context)
			{
			}

			/// <summary>
			/// Every column of this table has an Is...Null method on its row, so an unset flag can
			/// be told apart from a stored false.
			/// </summary>
			public EmailNotificationDataTable() : base("EmailNotification")
			{
				AddColumn("NotifyNewItem", typeof(bool));
				AddColumn("NotifyModified", typeof(bool));
				AddColumn("NotifyClosed", typeof(bool));
				AddColumn("NotifyClosedByOtherRecipient", typeof(bool));
				AddColumn("NotifyRejected", typeof(bool));
				AddColumn("NotifyReminder", typeof(bool));
				AddColumn("NotifyDailySummary", typeof(bool));
				AddColumn("NotificatioEmailAddress", typeof(string));
				AddColumn("NotificationOptions", typeof(int));
			}

			public DataColumn NotificatioEmailAddressColumn { get { return Columns["NotificatioEmailAddress"]; } }

			/// <summary>
			/// Takes the values by position: the seven bool flags from notifyNewItem to
			/// notifyDailySummary, then the address string, then the int options.
			/// </summary>
			public EmailNotificationRow AddEmailNotificationRow(bool notifyNewItem, bool notifyModified, bool notifyClosed, bool notifyClosedByOtherRecipient, bool notifyRejected, bool notifyReminder, bool notifyDailySummary, string notificatioEmailAddress, int notificationOptions)
			{
				return AddTypedRow(notifyNewItem, notifyModified, notifyClosed, notifyClosedByOtherRecipient, notifyRejected, notifyReminder, notifyDailySummary, notificatioEmailAddress, notificationOptions);
			}

			public void AddEmailNotificationRow(EmailNotificationRow row)
			{
				Rows.Add(row);
			}

			public EmailNotificationRow NewEmailNotificationRow()
			{
				return (EmailNotificationRow)NewRow();
			}

			public void RemoveEmailNotificationRow(EmailNotificationRow row)
			{
				Rows.Remove(row);
			}
		}

		public class EmailNotificationRow : TypedDataRow
		{
			internal EmailNotificationRow(DataRowBuilder builder) : base(builder)
			{
			}

			public bool NotifyNewItem { get { return GetValue<bool>("NotifyNewItem"); } set { this["NotifyNewItem"] = value; } }
			public bool IsNotifyNewItemNull() { return IsNull("NotifyNewItem"); }

			public bool NotifyModified { get { return GetValue<bool>("NotifyModified"); } set { this["NotifyModified"] = value; } }
			public bool IsNotifyModifiedNull() { return IsNull("NotifyModified"); }

			public bool NotifyClosed { get { return GetValue<bool>("NotifyClosed"); } set { this["NotifyClosed"] = value; } }
			public bool IsNotifyClosedNull() { return IsNull("NotifyClosed"); }

			public bool NotifyClosedByOtherRecipient { get { return GetValue<bool>("NotifyClosedByOtherRecipient"); } set { this["NotifyClosedByOtherRecipient"] = value; } }
			public bool IsNotifyClosedByOtherRecipientNull() { return IsNull("NotifyClosedByOtherRecipient"); }

			public bool NotifyRejected { get { return GetValue<bool>("NotifyRejected"); } set { this["NotifyRejected"] = value; } }
			public bool IsNotifyRejectedNull() { return IsNull("NotifyRejected"); }

			public bool NotifyReminder { get { return GetValue<bool>("NotifyReminder"); } set { this["NotifyReminder"] = value; } }
			public bool IsNotifyReminderNull() { return IsNull("NotifyReminder"); }

			public bool NotifyDailySummary { get { return GetValue<bool>("NotifyDailySummary"); } set { this["NotifyDailySummary"] = value; } }
			public bool IsNotifyDailySummaryNull() { return IsNull("NotifyDailySummary"); }

			public string NotificatioEmailAddress { get { return GetValue<string>("NotificatioEmailAddress", null); } set { this["NotificatioEmailAddress"] = value; } }
			public bool IsNotificatioEmailAddressNull() { return IsNull("NotificatioEmailAddress"); }

			public int NotificationOptions { get { return GetValue<int>("NotificationOptions"); } set { this["NotificationOptions"] = value; } }
			/// <summary>
			/// Tells unset options apart from a stored 0.
			/// </summary>
			public bool IsNotificationOptionsNull() { return IsNull("NotificationOptions"); }
		}

		[Serializable]
		public class FavoriteTemplatesDataTable : TypedDataTable<FavoriteTemplatesRow>
		{
			protected FavoriteTemplatesDataTable(SerializationInfo info, StreamingContext context) : base(info, context)
			{
			}

			/// <summary>
			/// Keyed on TemplateID, which FindByTemplateID searches.
			/// </summary>
			public FavoriteTemplatesDataTable() : base("FavoriteTemplates")
			{
				AddColumn("TemplateID", typeof(long));
				AddColumn("TStamp", typeof(int));
				AddColumn("Name", typeof(string));
				AddColumn("DocType", typeof(int));
				AddColumn("CanEdit", typeof(bool));
				SetKey("TemplateID");
			}

			public DataColumn TStampColumn { get { return Columns["TStamp"]; } }
			public DataColumn NameColumn { get { return Columns["Name"]; } }

			/// <summary>
			/// Takes the values by position: templateID, tStamp, name, docType, canEdit.
			/// </summary>
			public FavoriteTemplatesRow AddFavoriteTemplatesRow(long templateID, int tStamp, string name, int docType, bool canEdit)
			{
				return AddTypedRow(templateID, tStamp, name, docType, canEdit);
			}

			public void AddFavoriteTemplatesRow(FavoriteTemplatesRow row)
			{
				Rows.Add(row);
			}

			public FavoriteTemplatesRow NewFavoriteTemplatesRow()
			{
				return (FavoriteTemplatesRow)NewRow();
			}

			public void RemoveFavoriteTemplatesRow(FavoriteTemplatesRow row)
			{
				Rows.Remove(row);
			}

			public FavoriteTemplatesRow FindByTemplateID(long templateID)
			{
				return FindByKey(templateID);
			}
		}

		public class FavoriteTemplatesRow : TypedDataRow
		{
			internal FavoriteTemplatesRow(DataRowBuilder builder) : base(builder)
			{
			}

			public long TemplateID { get { return GetValue<long>("TemplateID"); } set { this["TemplateID"] = value; } }

			public int TStamp { get { return GetValue<int>("TStamp"); } set { this["TStamp"] = value; } }

			public string Name { get { return GetValue<string>("Name", null); } set { this["Name"] = value; } }
			public bool IsNameNull() { return IsNull("Name"); }

			public int DocType { get { return GetValue<int>("DocType"); } set { this["DocType"] = value; } }
			/// <summary>
			/// Tells a favorite with no DocType apart from one holding 0.
			/// </summary>
			public bool IsDocTypeNull() { return IsNull("DocType"); }

			public bool CanEdit { get { return GetValue<bool>("CanEdit"); } set { this["CanEdit"] = value; } }
		}

		[Serializable]
		public class FavoriteSearchesDataTable : TypedDataTable<FavoriteSearchesRow>
		{
			protected FavoriteSearchesDataTable(SerializationInfo info, StreamingContext context) : base(info, context)
			{
			}

			/// <summary>
			/// Keyed on SearchID, which FindBySearchID searches; each row holds only the ID, time
			/// stamp and name.
			/// </summary>
			public FavoriteSearchesDataTable() : base("FavoriteSearches")
			{
				AddColumn("SearchID", typeof(long));
				AddColumn("TStamp", typeof(int));
				AddColumn("Name", typeof(string));
				SetKey("SearchID");
			}

			public DataColumn TStampColumn { get { return Columns["TStamp"]; } }
			public DataColumn NameColumn { get { return Columns["Name"]; } }

			/// <summary>
			/// Takes the values by position: searchID, tStamp, name.
			/// </summary>
			public FavoriteSearchesRow AddFavoriteSearchesRow(long searchID, int tStamp, string name)
			{
				return AddTypedRow(searchID, tStamp, name);
			}

			public void AddFavoriteSearchesRow(FavoriteSearchesRow row)
			{
				Rows.Add(row);
			}

			public FavoriteSearchesRow NewFavoriteSearchesRow()
			{
				return (FavoriteSearchesRow)NewRow();
			}

			public void RemoveFavoriteSearchesRow(FavoriteSearchesRow row)
			{
				Rows.Remove(row);
			}

			public FavoriteSearchesRow FindBySearchID(long searchID)
			{
				return FindByKey(searchID);
			}
		}

		public class FavoriteSearchesRow : TypedDataRow
		{
			internal FavoriteSearchesRow(DataRowBuilder builder) : base(builder)
			{
			}

			public long SearchID { get { return GetValue<long>("SearchID"); } set { this["SearchID"] = value; } }

			public int TStamp { get { return GetValue<int>("TStamp"); } set { this["TStamp"] = value; } }

			public string Name { get { return GetValue<string>("Name", null); } set { this["Name"] = value; } }
			public bool IsNameNull() { return IsNull("Name"); }
		}

		[Serializable]
		public class FavoriteReportsDataTable : TypedDataTable<FavoriteReportsRow>
		{
			protected FavoriteReportsDataTable(SerializationInfo info, StreamingContext context) : base(info, context)
			{
			}

			/// <summary>
			/// Keyed on ReportID, which FindByReportID searches, with the same three-column layout
			/// as FavoriteSearches.
			/// </summary>
			public FavoriteReportsDataTable() : base("FavoriteReports")
			{
				AddColumn("ReportID", typeof(long));
				AddColumn("TStamp", typeof(int));
				AddColumn("Name", typeof(string));
				SetKey("ReportID");
			}

			public DataColumn TStampColumn { get { return Columns["TStamp"]; } }
			public DataColumn NameColumn { get { return Columns["Name"]; } }

			/// <summary>
			/// Takes the values by position: reportID, tStamp, name.
			/// </summary>
			public FavoriteReportsRow AddFavoriteReportsRow(long reportID, int tStamp, string name)
			{
				return AddTypedRow(reportID, tStamp, name);
			}

			public void AddFavoriteReportsRow(FavoriteReportsRow row)
			{
				Rows.Add(row);
			}

			public FavoriteReportsRow NewFavoriteReportsRow()
			{
				return (FavoriteReportsRow)NewRow();
			}

			public void RemoveFavoriteReportsRow(FavoriteReportsRow row)
			{
				Rows.Remove(row);
			}

			public FavoriteReportsRow FindByReportID(long reportID)
			{
				return FindByKey(reportID);
			}
		}

		public class FavoriteReportsRow : TypedDataRow
		{
			internal FavoriteReportsRow(DataRowBuilder builder) : base(builder)
			{
			}

			public long ReportID { get { return GetValue<long>("ReportID"); } set { this["ReportID"] = value; } }

			public int TStamp { get { return GetValue<int>("TStamp"); } set { this["TStamp"] = value; } }

			public string Name { get { return GetValue<string>("Name", null); } set { this["Name"] = value; } }
			public bool IsNameNull() { return IsNull("Name"); }
		}

		[Serializable]
		public class DelegateOfDataTable : TypedDataTable<DelegateOfRow>
		{
			protected DelegateOfDataTable(SerializationInfo info, StreamingContext context) : base(info, context)
			{
			}

			/// <summary>
			/// Keyed on PrincipalID, which FindByPrincipalID searches. MyDelegates has the same
			/// five columns and key, but a row belongs to one table, so moving it to the other
			/// means copying its values rather than adding the row.
			/// </summary>
			public DelegateOfDataTable() : base("DelegateOf")
			{
				AddColumn("PrincipalID", typeof(long));
				AddColumn("TStamp", typeof(int));
				AddColumn("PrincipalName", typeof(string));
				AddColumn("Email", typeof(string));
				AddColumn("AllowManageFolders", typeof(bool));
				SetKey("PrincipalID");
			}

			public DataColumn PrincipalIDColumn { get { return Columns["PrincipalID"]; } }
			public DataColumn TStampColumn { get { return Columns["TStamp"]; } }
			public DataColumn PrincipalNameColumn { get { return Columns["PrincipalName"]; } }
			public DataColumn EmailColumn { get { return Columns["Email"]; } }

			/// <summary>
			/// Takes the values by position: principalID, tStamp, principalName, email,
			/// allowManageFolders.
			/// </summary>
			public DelegateOfRow AddDelegateOfRow(long principalID, int tStamp, string principalName, string email, bool allowManageFolders)
			{
				return AddTypedRow(principalID, tStamp, principalName, email, allowManageFolders);
			}

			public void AddDelegateOfRow(DelegateOfRow row)
			{
				Rows.Add(row);
			}

			public DelegateOfRow NewDelegateOfRow()
			{
				return (DelegateOfRow)NewRow();
			}

			public void RemoveDelegateOfRow(DelegateOfRow row)
			{
				Rows.Remove(row);
			}

			public DelegateOfRow FindByPrincipalID(long principalID)
			{
				return FindByKey(principalID);
			}
		}

		public class DelegateOfRow : TypedDataRow
		{
			internal DelegateOfRow(DataRowBuilder builder) : base(builder)
			{
			}

			public long PrincipalID { get { return GetValue<long>("PrincipalID"); } set { this["PrincipalID"] = value; } }

			public int TStamp { get { return GetValue<int>("TStamp"); } set { this["TStamp"] = value; } }

			public string PrincipalName { get { return GetValue<string>("PrincipalName", null); } set { this["PrincipalName"] = value; } }
			public bool IsPrincipalNameNull() { return IsNull("PrincipalName"); }

			public string Email { get { return GetValue<string>("Email", null); } set { this["Email"] = value; } }

			public bool AllowManageFolders { get { return GetValue<bool>("AllowManageFolders"); } set { this["AllowManageFolders"] = value; } }
		}

		[Serializable]
		public class MyDelegatesDataTable : TypedDataTable<MyDelegatesRow>
		{
			protected MyDelegatesDataTable(SerializationInfo info, StreamingContext context) : base(info, context)
			{
			}

			/// <summary>
			/// Same five columns and PrincipalID key as DelegateOf.
			/// </summary>
			public MyDelegatesDataTable() : base("MyDelegates")
			{
				AddColumn("PrincipalID", typeof(long));
				AddColumn("TStamp", typeof(int));
				AddColumn("PrincipalName", typeof(string));
				AddColumn("Email", typeof(string));
				AddColumn("AllowManageFolders", typeof(bool));
				SetKey("PrincipalID");
			}

			public DataColumn PrincipalIDColumn { get { return Columns["PrincipalID"]; } }
			public DataColumn TStampColumn { get { return Columns["TStamp"]; } }
			public DataColumn PrincipalNameColumn { get { return Columns["PrincipalName"]; } }
			public DataColumn EmailColumn { get { return Columns["Email"]; } }

			/// <summary>
			/// Takes the values by position: principalID, tStamp, principalName, email,
			/// allowManageFolders.
			/// </summary>
			public MyDelegatesRow AddMyDelegatesRow(long principalID, int tStamp, string principalName, string email, bool allowManageFolders)
			{
				return AddTypedRow(principalID, tStamp, principalName, email, allowManageFolders);
			}

			public void AddMyDelegatesRow(MyDelegatesRow row)
			{
				Rows.Add(row);
			}

			public MyDelegatesRow NewMyDelegatesRow()
			{
				return (MyDelegatesRow)NewRow();
			}

			public void RemoveMyDelegatesRow(MyDelegatesRow row)
			{
				Rows.Remove(row);
			}

			public MyDelegatesRow FindByPrincipalID(long principalID)
			{
				return FindByKey(principalID);
			}
		}

		public class MyDelegatesRow : TypedDataRow
		{
			internal MyDelegatesRow(DataRowBuilder builder) : base(builder)
			{
			}

			public long PrincipalID { get { return GetValue<long>("PrincipalID"); } set { this["PrincipalID"] = value; } }

			public int TStamp { get { return GetValue<int>("TStamp"); } set { this["TStamp"] = value; } }

			public string PrincipalName { get { return GetValue<string>("PrincipalName", null); } set { this["PrincipalName"] = value; } }
			public bool IsPrincipalNameNull() { return IsNull("PrincipalName"); }

			public string Email { get { return GetValue<string>("Email", null); } set { this["Email"] = value; } }

			public bool AllowManageFolders { get { return GetValue<bool>("AllowManageFolders"); } set { this["AllowManageFolders"] = value; } }
		}

		/// <summary>
		/// Reads a scalar setting from ExtendedProperties, where SetProperty stores every value as
		/// a string. A missing key or a null entry yields defaultValue. An enum type is parsed by
		/// name or number; any other type goes through Convert.ChangeType. For example, a stored
		/// "300" under SubjectMaxChars returns 300, and an unset one returns 250. A string that
		/// does not convert to T throws instead of falling back to the default.
		/// </summary>
		private T GetProperty<T>(string name, T defaultValue)
		{
			object value = ExtendedProperties[name];
			if (value == null)
				return defaultValue;
			// Handled apart because Convert.ChangeType cannot turn a string into an enum type.
			if (typeof(T).IsEnum)
				return (T)Enum.Parse(typeof(T), value.ToString());
			// Uses the invariant culture, as SetProperty does, so a value written under one
			// regional setting reads back the same under another.
			return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Stores the value as its invariant-culture string, or null. For example, GroupFieldID 42
		/// becomes "42" and true becomes "True", and GetProperty turns both back. A null entry
		/// reads as the setting's default.
		/// </summary>
		private void SetProperty(string name, object value)
		{
			ExtendedProperties[name] = value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
		}
		/// <summary>
		/// Each scalar setting is one ExtendedProperties entry under its own name, with a default
		/// returned while the entry is missing or null. The defaults are 0 for
		/// TopDisplayedActivities, false for the flags except AllowNonTypeItems, 0 for the field
		/// IDs except LinearProgressConcurrentPublishFieldID, 250 for SubjectMaxChars, and null for
		/// the strings.
		/// </summary>
		public int TopDisplayedActivities { get { return GetProperty("TopDisplayedActivities", 0); } set { SetProperty("TopDisplayedActivities", value); } }
		public bool AllowChangeFromUser { get { return GetProperty("AllowChangeFromUser", false); } set { SetProperty("AllowChangeFromUser", value); } }
		public bool AllowSplitItem { get { return GetProperty("AllowSplitItem", false); } set { SetProperty("AllowSplitItem", value); } }
		public bool HasCreatorAdminRight { get { return GetProperty("HasCreatorAdminRight", false); } set { SetProperty("HasCreatorAdminRight", value); } }
		/// <summary>
		/// Defaults to true, unlike the other flags, so a data set where it was never set reports
		/// true.
		/// </summary>
		public bool AllowNonTypeItems { get { return GetProperty("AllowNonTypeItems", true); } set { SetProperty("AllowNonTypeItems", value); } }
		/// <summary>
		/// The 0L default makes T long. A plain 0 would make T int, and the stored value would be
		/// converted to int instead.
		/// </summary>
		public long GroupFieldID { get { return GetProperty("GroupFieldID", 0L); } set { SetProperty("GroupFieldID", value); } }
		/// <summary>
		/// The (string) cast is needed because a bare null gives no type from which to infer T.
		/// </summary>
		public string AttachmentsWhiteList { get { return GetProperty("AttachmentsWhiteList", (string)null); } set { SetProperty("AttachmentsWhiteList", value); } }
		/// <summary>
		/// 250 is returned only while nothing is stored; a stored 0 is returned as 0, not replaced
		/// by the default.
		/// </summary>
		public int SubjectMaxChars { get { return GetProperty("SubjectMaxChars", 250); } set { SetProperty("SubjectMaxChars", value); } }
		public string ThinClient { get { return GetProperty("ThinClient", (string)null); } set { SetProperty("ThinClient", value); } }
		public bool UseDateTime { get { return GetProperty("UseDateTime", false); } set { SetProperty("UseDateTime", value); } }
		public long RecurrenceFieldID { get { return GetProperty("RecurrenceFieldID", 0L); } set { SetProperty("RecurrenceFieldID", value); } }
		public long RecurrenceIntervalFieldID { get { return GetProperty("RecurrenceIntervalFieldID", 0L); } set { SetProperty("RecurrenceIntervalFieldID", value); } }
		public long RecurrenceDateFieldID { get { return GetProperty("RecurrenceDateFieldID", 0L); } set { SetProperty("RecurrenceDateFieldID", value); } }
		public string StartDateFromDocParent { get { return GetProperty("StartDateFromDocParent", (string)null); } set { SetProperty("StartDateFromDocParent", value); } }
		public string RecipientsFromDocParent { get { return GetProperty("RecipientsFromDocParent", (string)null); } set { SetProperty("RecipientsFromDocParent", value); } }
		public string CreatorFromDocParent { get { return GetProperty("CreatorFromDocParent", (string)null); } set { SetProperty("CreatorFromDocParent", value); } }
		/// <summary>
		/// The missing-value default here is -1, so a result of 0 means 0 was actually stored.
		/// </summary>
		public long LinearProgressConcurrentPublishFieldID { get { return GetProperty("LinearProgressConcurrentPublishFieldID", -1L); } set { SetProperty("LinearProgressConcurrentPublishFieldID", value); } }

		/// <summary>True when the user's licensed modules include the Excel add-in.</summary>
		public bool CanExcel
		{
			get
			{
				// Only the first Permissions row counts. No row, or a null Modules, gives false
				// without testing any bit.
				if (Permissions.Count == 0 || Permissions[0].IsModulesNull())
					return false;
				// True when Modules shares any bit with ExcelEnabled. For example, a Modules of 0
				// gives false whatever that flag's value.
				return (Permissions[0].Modules & (int)LicenseSettingsEnum.ExcelEnabled) != 0;
			}
		}
	}
}
