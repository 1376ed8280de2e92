/*
 * Defines a typed DataSet that carries one item between client and server in eight named tables,
 * with typed row classes over them. Each table class declares its columns in the order its Add…Row
 * method passes values. Each row property reads its column through GetValue and writes through the
 * row indexer, and the paired IsXNull checks guard the nullable columns. Set-level counters, flags
 * and enums live in ExtendedProperties as invariant strings, through SetProperty and GetProperty.
 * PrimaryDoc picks the item's own Docs row, which the IsDraft, IsDocument and IsQuickDoc checks
 * use; AddDocChild and AddDocParent copy another set's primary row and users in as non-primary
 * rows.
 */
using System;
using System.Data;
using System.Runtime.Serialization;
using System.Globalization;
using SelraNia.Common.DataSets;
using SelraNia.Common.Entities;
using SelraNia.Common.Types;

namespace SelraNia.Common.ClientDataSets
{
	/// <summary>An item as the client receives and sends it: the item rows (the primary one and its children), the users they refer to, rights, activities, attachments, custom field values and parents. Filled by DataUtil.ConvertToClientDocDataSet and CDocDataSetConverter.</summary>
	[Serializable]
	public partial class CDocDataSet : DataSet
	{
		/// <summary>
		/// Builds the empty schema only, so ExtendedProperties starts empty and every property
		/// getter below returns its default until something is set; for example RemindMeDuration
		/// reads -1 and TotalActivities reads 0.
		/// </summary>
		public CDocDataSet()
		{
			// The table accessors below look tables up by name and cast them, so this call must
			// run before any of them is used.
			InitTables();
		}

		/// <summary>
		/// Deserialization constructor; the base is asked not to construct the schema itself (the
		/// false argument), so the tables come from InitTables here.
		/// </summary>
		protected CDocDataSet(SerializationInfo info, StreamingContext context) : base(info, context, false)
		{
			// When IsBinarySerialized reports a binary payload, the constructor returns at once,
			// before InitTables, GetSerializationData and the extended property restore.
			if (IsBinarySerialized(info, context))
				return;
			// The typed tables are added first so the data read by GetSerializationData lands in
			// tables of the typed classes that the accessors cast to.
			InitTables();
			GetSerializationData(info, context);
			// Runs last, after the tables and rows are in place; the property getters below read
			// their values from ExtendedProperties.
			TypedDataSetSerialization.RestoreExtendedProperties(this, info);
		}

		/// <summary>
		/// The order of the Add calls fixes the table indexes, Docs at 0 through
		/// AttachmentPermissions at 7, so code that reads Tables[0] (for example EntityCache.Stamp,
		/// if this set is cached there) gets the Docs table and the TStamp of its first row. It
		/// must run once per instance, because adding a second table named Docs to the same
		/// collection throws DuplicateNameException.
		/// </summary>
		private void InitTables()
		{
			DataSetName = "CDocDataSet";
			Tables.Add(new DocsDataTable());
			Tables.Add(new UsersDataTable());
			Tables.Add(new RightsDataTable());
			Tables.Add(new ActivitiesDataTable());
			Tables.Add(new AttachmentsDataTable());
			Tables.Add(new CustomFieldsDataTable());
			Tables.Add(new DocParentsDataTable());
			Tables.Add(new AttachmentPermissionsDataTable());
		}

		/// <summary>
		/// Each table accessor casts the table found by name; a missing table yields null, while a
		/// table of that name that is not of the typed class throws InvalidCastException.
		/// </summary>
		public DocsDataTable Docs
		{
			get { return (DocsDataTable)Tables["Docs"]; }
		}

		public UsersDataTable Users
		{
			get { return (UsersDataTable)Tables["Users"]; }
		}

		public RightsDataTable Rights
		{
			get { return (RightsDataTable)Tables["Rights"]; }
		}

		public ActivitiesDataTable Activities
		{
			get { return (ActivitiesDataTable)Tables["Activities"]; }
		}

		public AttachmentsDataTable Attachments
		{
			get { return (AttachmentsDataTable)Tables["Attachments"]; }
		}

		public CustomFieldsDataTable CustomFields
		{
			get { return (CustomFieldsDataTable)Tables["CustomFields"]; }
		}

		public DocParentsDataTable DocParents
		{
			get { return (DocParentsDataTable)Tables["DocParents"]; }
		}

		public AttachmentPermissionsDataTable AttachmentPermissions
		{
			get { return (AttachmentPermissionsDataTable)Tables["AttachmentPermissions"]; }
		}

		/// <summary>
		/// The table classes carry [Serializable] and a protected serialization constructor that
		/// only passes info and context to the base; the row classes carry neither.
		/// </summary>
		[Serializable]
		public class DocsDataTable : TypedDataTable<DocsRow>
		{
			protected DocsDataTable(SerializationInfo info, StreamingContext context) : base(info, context)
			{
			}

			/// <summary>
			/// The column order here is the order AddDocsRow passes its values in, and the order
			/// AddRelated relies on when it copies a whole row through ItemArray; inserting,
			/// removing or moving a column means changing AddDocsRow, its callers and every table
			/// built from this class in step.
			/// </summary>
			public DocsDataTable() : base("Docs")
			{
				AddColumn("DocID", typeof(long));
				AddColumn("DocType", typeof(int));
				// TStamp and DetailsTStamp are int columns; EntityCache compares stamps as strings
				// through Convert.ToString, so an int stamp of 17 is compared as "17".
				AddColumn("TStamp", typeof(int));
				AddColumn("DetailsTStamp", typeof(int));
				AddColumn("CreatedOn", typeof(DateTime));
				AddColumn("CreatedBy", typeof(long));
				AddColumn("FromUser", typeof(long));
				AddColumn("CreatedByDelegate", typeof(long));
				AddColumn("ModifiedOn", typeof(DateTime));
				AddColumn("ModifiedBy", typeof(long));
				AddColumn("Subject", typeof(string));
				AddColumn("DescriptionText", typeof(string));
				AddColumn("DescriptionHTML", typeof(string));
				AddColumn("Reference", typeof(string));
				AddColumn("Priority", typeof(int));
				AddColumn("InitiatorReminder", typeof(DateTime));
				AddColumn("PublishedDate", typeof(DateTime));
				AddColumn("StartDate", typeof(DateTime));
				AddColumn("Status", typeof(int));
				AddColumn("UserStatus", typeof(int));
				AddColumn("StatusDate", typeof(DateTime));
				AddColumn("CustomTemplateID", typeof(long));
				AddColumn("CustomTemplateName", typeof(string));
				AddColumn("MailOptionKey", typeof(int));
				AddColumn("CreatorDelegatePrivacy", typeof(int));
				AddColumn("DelegatePrivacy", typeof(int));
				AddColumn("AttachmentCount", typeof(int));
				AddColumn("HideFromAncestors", typeof(bool));
				AddColumn("HideFromParentRecipients", typeof(bool));
				AddColumn("MinutedBy", typeof(long));
				AddColumn("Agenda", typeof(string));
				AddColumn("ScratchPad", typeof(string));
				AddColumn("CompletionDate", typeof(DateTime));
				AddColumn("DecidedBy", typeof(string));
				AddColumn("DecidedOn", typeof(DateTime));
				AddColumn("DueDate", typeof(DateTime));
				AddColumn("OriginalDueDate", typeof(DateTime));
				AddColumn("Parents", typeof(string));
				AddColumn("Children", typeof(string));
				AddColumn("ParentsType", typeof(int));
				AddColumn("ChildrenType", typeof(int));
				AddColumn("IsDirty", typeof(bool));
				AddColumn("UserReminder", typeof(DateTime));
				AddColumn("FolderID", typeof(long));
				AddColumn("FolderPath", typeof(string));
				AddColumn("DeletionDate", typeof(DateTime));
				AddColumn("NotifyModified", typeof(bool));
				AddColumn("NotifyClosed", typeof(bool));
				AddColumn("NotifyClosedByOtherRecipients", typeof(bool));
				AddColumn("NotifyTypes", typeof(string));
				AddColumn("NoEditDue", typeof(bool));
				AddColumn("NoResponse", typeof(bool));
				AddColumn("NoViewDue", typeof(bool));
				AddColumn("NoCViewDue", typeof(bool));
				AddColumn("HideFromAdmins", typeof(bool));
				AddColumn("CanDelete", typeof(bool));
				AddColumn("CanEdit", typeof(bool));
				AddColumn("CanAddSubDocs", typeof(bool));
				AddColumn("CanAddActivity", typeof(bool));
				AddColumn("CanAddAttachments", typeof(bool));
				AddColumn("CanAddViewers", typeof(bool));
				AddColumn("CanForward", typeof(bool));
				AddColumn("CanReject", typeof(bool));
				AddColumn("CanComplete", typeof(bool));
				AddColumn("CanReopen", typeof(bool));
				AddColumn("CanPublish", typeof(bool));
				AddColumn("CanRestore", typeof(bool));
				AddColumn("CanUnreject", typeof(bool));
				AddColumn("CanMoveToRecycle", typeof(bool));
				AddColumn("IsPrimary", typeof(bool));
				AddColumn("PrincipalDeleted", typeof(bool));
				AddColumn("Recipients", typeof(string));
				AddColumn("CCList", typeof(string));
				AddColumn("Viewers", typeof(string));
				AddColumn("AddSubDocUsers", typeof(string));
				AddColumn("AddSubDocGroups", typeof(string));
				AddColumn("CanFreeze", typeof(bool));
				AddColumn("CanCancel", typeof(bool));
				AddColumn("CanStart", typeof(bool));
				AddColumn("UserDeletionDate", typeof(DateTime));
				AddColumn("AlertEveryModification", typeof(bool));
				AddColumn("GlobalAccess", typeof(bool));
				AddColumn("ScheduledTo", typeof(DateTime));
				AddColumn("CalendarReference", typeof(string));
				AddColumn("ActualWorkDuration", typeof(double));
				AddColumn("UserActualWorkDuration", typeof(string));
				AddColumn("Ordinal", typeof(int));
				AddColumn("EndDate", typeof(DateTime));
				AddColumn("IsQuickDoc", typeof(bool));
				AddColumn("NotifyClosedByRecipients", typeof(bool));
				// DocID is the column passed to SetKey; FindByDocID looks rows up through
				// FindByKey, and AddRelated uses that lookup to keep one row per DocID.
				SetKey("DocID");
			}

			/// <summary>
			/// Only four columns have accessors; the filter helpers at the end of the class build
			/// their Select strings from these columns' names, for example IsPrimaryColumn in
			/// GetChildDocRows.
			/// </summary>
			public DataColumn DocIDColumn { get { return Columns["DocID"]; } }
			public DataColumn TStampColumn { get { return Columns["TStamp"]; } }
			public DataColumn StatusColumn { get { return Columns["Status"]; } }
			public DataColumn IsPrimaryColumn { get { return Columns["IsPrimary"]; } }

			/// <summary>
			/// Every value is passed positionally to AddTypedRow in AddColumn order, and the
			/// DateTime and value-type parameters cannot be null, so a row added this way has a
			/// value in every one of those columns.
			/// </summary>
			public DocsRow AddDocsRow(long docID, int docType, int tStamp, int detailsTStamp, DateTime createdOn, long createdBy, long fromUser, long createdByDelegate, DateTime modifiedOn, long modifiedBy, string subject, string descriptionText, string descriptionHTML, string reference, int priority, DateTime initiatorReminder, DateTime publishedDate, DateTime startDate, int status, int userStatus, DateTime statusDate, long customTemplateID, string customTemplateName, int mailOptionKey, int creatorDelegatePrivacy, int delegatePrivacy, int attachmentCount, bool hideFromAncestors, bool hideFromParentRecipients, long minutedBy, string agenda, string scratchPad, DateTime completionDate, string decidedBy, DateTime decidedOn, DateTime dueDate, DateTime originalDueDate, string parents, string children, int parentsType, int childrenType, bool isDirty, DateTime userReminder, long folderID, string folderPath, DateTime deletionDate, bool notifyModified, bool notifyClosed, bool notifyClosedByOtherRecipients, string notifyTypes, bool noEditDue, bool noResponse, bool noViewDue, bool noCViewDue, bool hideFromAdmins, bool canDelete, bool canEdit, bool canAddSubDocs, bool canAddActivity, bool canAddAttachments, bool canAddViewers, bool canForward, bool canReject, bool canComplete, bool canReopen, bool canPublish, bool canRestore, bool canUnreject, bool canMoveToRecycle, bool isPrimary, bool principalDeleted, string recipients, string cCList, string viewers, string addSubDocUsers, string addSubDocGroups, bool canFreeze, bool canCancel, bool canStart, DateTime userDeletionDate, bool alertEveryModification, bool globalAccess, DateTime scheduledTo, string calendarReference, double actualWorkDuration, string userActualWorkDuration, int ordinal, DateTime endDate, bool isQuickDoc, bool notifyClosedByRecipients)
			{
				return AddTypedRow(docID, docType, tStamp, detailsTStamp, createdOn, createdBy, fromUser, createdByDelegate, modifiedOn, modifiedBy, subject, descriptionText, descriptionHTML, reference, priority, initiatorReminder, publishedDate, startDate, status, userStatus, statusDate, customTemplateID, customTemplateName, mailOptionKey, creatorDelegatePrivacy, delegatePrivacy, attachmentCount, hideFromAncestors, hideFromParentRecipients, minutedBy, agenda, scratchPad, completionDate, decidedBy, decidedOn, dueDate, originalDueDate, parents, children, parentsType, childrenType, isDirty, userReminder, folderID, folderPath, deletionDate, notifyModified, notifyClosed, notifyClosedByOtherRecipients, notifyTypes, noEditDue, noResponse, noViewDue, noCViewDue, hideFromAdmins, canDelete, canEdit, canAddSubDocs, canAddActivity, canAddAttachments, canAddViewers, canForward, canReject, canComplete, canReopen, canPublish, canRestore, canUnreject, canMoveToRecycle, isPrimary, principalDeleted, recipients, cCList, viewers, addSubDocUsers, addSubDocGroups, canFreeze, canCancel, canStart, userDeletionDate, alertEveryModification, globalAccess, scheduledTo, calendarReference, actualWorkDuration, userActualWorkDuration, ordinal, endDate, isQuickDoc, notifyClosedByRecipients);
			}

			/// <summary>
			/// Rows.Add takes a row made by NewDocsRow on this table; a row that already belongs to
			/// a table throws ArgumentException, so copying a row from another set goes through
			/// ImportRow or ItemArray as AddRelated does.
			/// </summary>
			public void AddDocsRow(DocsRow row)
			{
				Rows.Add(row);
			}

			/// <summary>
			/// The cast relies on this table creating DocsRow instances for its new rows; the row
			/// comes back detached and takes no part in the table until AddDocsRow adds it.
			/// </summary>
			public DocsRow NewDocsRow()
			{
				return (DocsRow)NewRow();
			}

			public void RemoveDocsRow(DocsRow row)
			{
				Rows.Remove(row);
			}

			/// <summary>
			/// Callers below test the result against null to mean that no row has this DocID.
			/// </summary>
			public DocsRow FindByDocID(long docID)
			{
				return FindByKey(docID);
			}
		}

		/// <summary>
		/// The constructor is internal, so rows of this class come only from the table's row
		/// creation, never from outside code.
		/// </summary>
		public class DocsRow : TypedDataRow
		{
			internal DocsRow(DataRowBuilder builder) : base(builder)
			{
			}

			/// <summary>
			/// String getters pass null as the second GetValue argument; value-type getters pass
			/// none, so for nullable columns callers check the matching IsXNull method before
			/// reading, as IsDraftStatus and PrimaryDoc do.
			/// </summary>
			public long DocID { get { return GetValue<long>("DocID"); } set { this["DocID"] = value; } }

			public int DocType { get { return GetValue<int>("DocType"); } set { this["DocType"] = value; } }
			public bool IsDocTypeNull() { return IsNull("DocType"); }

			/// <summary>
			/// The item's change stamp; see the note on the TStamp column about how it is compared.
			/// </summary>
			public int TStamp { get { return GetValue<int>("TStamp"); } set { this["TStamp"] = value; } }

			public int DetailsTStamp { get { return GetValue<int>("DetailsTStamp"); } set { this["DetailsTStamp"] = value; } }

			public DateTime CreatedOn { get { return GetValue<DateTime>("CreatedOn"); } set { this["CreatedOn"] = value; } }

			public long CreatedBy { get { return GetValue<long>("CreatedBy"); } set { this["CreatedBy"] = value; } }

			public long FromUser { get { return GetValue<long>("FromUser"); } set { this["FromUser"] = value; } }
			public bool IsFromUserNull() { return IsNull("FromUser"); }

			public long CreatedByDelegate { get { return GetValue<long>("CreatedByDelegate"); } set { this["CreatedByDelegate"] = value; } }

			public DateTime ModifiedOn { get { return GetValue<DateTime>("ModifiedOn"); } set { this["ModifiedOn"] = value; } }

			public long ModifiedBy { get { return GetValue<long>("ModifiedBy"); } set { this["ModifiedBy"] = value; } }

			/// <summary>
			/// Subject, Reference, DocType and StartDate are what AddDocParent copies into the
			/// DocParents table, each through its IsXNull check.
			/// </summary>
			public string Subject { get { return GetValue<string>("Subject", null); } set { this["Subject"] = value; } }
			public bool IsSubjectNull() { return IsNull("Subject"); }

			public string DescriptionText { get { return GetValue<string>("DescriptionText", null); } set { this["DescriptionText"] = value; } }
			public bool IsDescriptionTextNull() { return IsNull("DescriptionText"); }

			public string DescriptionHTML { get { return GetValue<string>("DescriptionHTML", null); } set { this["DescriptionHTML"] = value; } }
			public bool IsDescriptionHTMLNull() { return IsNull("DescriptionHTML"); }

			public string Reference { get { return GetValue<string>("Reference", null); } set { this["Reference"] = value; } }
			public bool IsReferenceNull() { return IsNull("Reference"); }

			public int Priority { get { return GetValue<int>("Priority"); } set { this["Priority"] = value; } }
			public bool IsPriorityNull() { return IsNull("Priority"); }

			public DateTime InitiatorReminder { get { return GetValue<DateTime>("InitiatorReminder"); } set { this["InitiatorReminder"] = value; } }
			public bool IsInitiatorReminderNull() { return IsNull("InitiatorReminder"); }

			public DateTime PublishedDate { get { return GetValue<DateTime>("PublishedDate"); } set { this["PublishedDate"] = value; } }

			public DateTime StartDate { get { return GetValue<DateTime>("StartDate"); } set { this["StartDate"] = value; } }
			public bool IsStartDateNull() { return IsNull("StartDate"); }

			/// <summary>
			/// Status is compared with StatusEnum.Draft by IsDraftStatus and IsDraft; read it only
			/// after IsStatusNull returns false.
			/// </summary>
			public int Status { get { return GetValue<int>("Status"); } set { this["Status"] = value; } }
			public bool IsStatusNull() { return IsNull("Status"); }

			public int UserStatus { get { return GetValue<int>("UserStatus"); } set { this["UserStatus"] = value; } }

			public DateTime StatusDate { get { return GetValue<DateTime>("StatusDate"); } set { this["StatusDate"] = value; } }

			public long CustomTemplateID { get { return GetValue<long>("CustomTemplateID"); } set { this["CustomTemplateID"] = value; } }
			public bool IsCustomTemplateIDNull() { return IsNull("CustomTemplateID"); }

			public string CustomTemplateName { get { return GetValue<string>("CustomTemplateName", null); } set { this["CustomTemplateName"] = value; } }

			public int MailOptionKey { get { return GetValue<int>("MailOptionKey"); } set { this["MailOptionKey"] = value; } }
			public bool IsMailOptionKeyNull() { return IsNull("MailOptionKey"); }

			public int CreatorDelegatePrivacy { get { return GetValue<int>("CreatorDelegatePrivacy"); } set { this["CreatorDelegatePrivacy"] = value; } }

			public int DelegatePrivacy { get { return GetValue<int>("DelegatePrivacy"); } set { this["DelegatePrivacy"] = value; } }
			public bool IsDelegatePrivacyNull() { return IsNull("DelegatePrivacy"); }

			public int AttachmentCount { get { return GetValue<int>("AttachmentCount"); } set { this["AttachmentCount"] = value; } }

			public bool HideFromAncestors { get { return GetValue<bool>("HideFromAncestors"); } set { this["HideFromAncestors"] = value; } }
			public bool IsHideFromAncestorsNull() { return IsNull("HideFromAncestors"); }

			public bool HideFromParentRecipients { get { return GetValue<bool>("HideFromParentRecipients"); } set { this["HideFromParentRecipients"] = value; } }
			public bool IsHideFromParentRecipientsNull() { return IsNull("HideFromParentRecipients"); }

			public long MinutedBy { get { return GetValue<long>("MinutedBy"); } set { this["MinutedBy"] = value; } }
			public bool IsMinutedByNull() { return IsNull("MinutedBy"); }

			public string Agenda { get { return GetValue<string>("Agenda", null); } set { this["Agenda"] = value; } }
			public bool IsAgendaNull() { return IsNull("Agenda"); }

			public string ScratchPad { get { return GetValue<string>("ScratchPad", null); } set { this["ScratchPad"] = value; } }
			public bool IsScratchPadNull() { return IsNull("ScratchPad"); }

			public DateTime CompletionDate { get { return GetValue<DateTime>("CompletionDate"); } set { this["CompletionDate"] = value; } }

			public string DecidedBy { get { return GetValue<string>("DecidedBy", null); } set { this["DecidedBy"] = value; } }
			public bool IsDecidedByNull() { return IsNull("DecidedBy"); }

			public DateTime DecidedOn { get { return GetValue<DateTime>("DecidedOn"); } set { this["DecidedOn"] = value; } }
			public bool IsDecidedOnNull() { return IsNull("DecidedOn"); }

			public DateTime DueDate { get { return GetValue<DateTime>("DueDate"); } set { this["DueDate"] = value; } }
			public bool IsDueDateNull() { return IsNull("DueDate"); }
			/// <summary>
			/// Stores DBNull rather than a date; BindableDueDateValue uses it when given null.
			/// </summary>
			public void SetDueDateNull() { this["DueDate"] = DBNull.Value; }

			public DateTime OriginalDueDate { get { return GetValue<DateTime>("OriginalDueDate"); } set { this["OriginalDueDate"] = value; } }

			/// <summary>
			/// Parents and Children are plain strings on the row; the related rows themselves live
			/// in DocParents and in the non-primary Docs rows.
			/// </summary>
			public string Parents { get { return GetValue<string>("Parents", null); } set { this["Parents"] = value; } }

			public string Children { get { return GetValue<string>("Children", null); } set { this["Children"] = value; } }

			public int ParentsType { get { return GetValue<int>("ParentsType"); } set { this["ParentsType"] = value; } }

			public int ChildrenType { get { return GetValue<int>("ChildrenType"); } set { this["ChildrenType"] = value; } }

			public bool IsDirty { get { return GetValue<bool>("IsDirty"); } set { this["IsDirty"] = value; } }

			public DateTime UserReminder { get { return GetValue<DateTime>("UserReminder"); } set { this["UserReminder"] = value; } }
			public bool IsUserReminderNull() { return IsNull("UserReminder"); }

			public long FolderID { get { return GetValue<long>("FolderID"); } set { this["FolderID"] = value; } }
			public bool IsFolderIDNull() { return IsNull("FolderID"); }

			public string FolderPath { get { return GetValue<string>("FolderPath", null); } set { this["FolderPath"] = value; } }

			public DateTime DeletionDate { get { return GetValue<DateTime>("DeletionDate"); } set { this["DeletionDate"] = value; } }

			public bool NotifyModified { get { return GetValue<bool>("NotifyModified"); } set { this["NotifyModified"] = value; } }
			public bool IsNotifyModifiedNull() { return IsNull("NotifyModified"); }

			public bool NotifyClosed { get { return GetValue<bool>("NotifyClosed"); } set { this["NotifyClosed"] = value; } }
			public bool IsNotifyClosedNull() { return IsNull("NotifyClosed"); }

			public bool NotifyClosedByOtherRecipients { get { return GetValue<bool>("NotifyClosedByOtherRecipients"); } set { this["NotifyClosedByOtherRecipients"] = value; } }

			public string NotifyTypes { get { return GetValue<string>("NotifyTypes", null); } set { this["NotifyTypes"] = value; } }
			public bool IsNotifyTypesNull() { return IsNull("NotifyTypes"); }

			public bool NoEditDue { get { return GetValue<bool>("NoEditDue"); } set { this["NoEditDue"] = value; } }

			public bool NoResponse { get { return GetValue<bool>("NoResponse"); } set { this["NoResponse"] = value; } }

			public bool NoViewDue { get { return GetValue<bool>("NoViewDue"); } set { this["NoViewDue"] = value; } }

			public bool NoCViewDue { get { return GetValue<bool>("NoCViewDue"); } set { this["NoCViewDue"] = value; } }

			public bool HideFromAdmins { get { return GetValue<bool>("HideFromAdmins"); } set { this["HideFromAdmins"] = value; } }

			public bool CanDelete { get { return GetValue<bool>("CanDelete"); } set { this["CanDelete"] = value; } }

			public bool CanEdit { get { return GetValue<bool>("CanEdit"); } set { this["CanEdit"] = value; } }

			public bool CanAddSubDocs { get { return GetValue<bool>("CanAddSubDocs"); } set { this["CanAddSubDocs"] = value; } }

			public bool CanAddActivity { get { return GetValue<bool>("CanAddActivity"); } set { this["CanAddActivity"] = value; } }

			public bool CanAddAttachments { get { return GetValue<bool>("CanAddAttachments"); } set { this["CanAddAttachments"] = value; } }

			public bool CanAddViewers { get { return GetValue<bool>("CanAddViewers"); } set { this["CanAddViewers"] = value; } }

			public bool CanForward { get { return GetValue<bool>("CanForward"); } set { this["CanForward"] = value; } }

			public bool CanReject { get { return GetValue<bool>("CanReject"); } set { this["CanReject"] = value; } }

			public bool CanComplete { get { return GetValue<bool>("CanComplete"); } set { this["CanComplete"] = value; } }

			public bool CanReopen { get { return GetValue<bool>("CanReopen"); } set { this["CanReopen"] = value; } }

			public bool CanPublish { get { return GetValue<bool>("CanPublish"); } set { this["CanPublish"] = value; } }

			public bool CanRestore { get { return GetValue<bool>("CanRestore"); } set { this["CanRestore"] = value; } }

			public bool CanUnreject { get { return GetValue<bool>("CanUnreject"); } set { this["CanUnreject"] = value; } }

			public bool CanMoveToRecycle { get { return GetValue<bool>("CanMoveToRecycle"); } set { this["CanMoveToRecycle"] = value; } }

			/// <summary>
			/// PrimaryDoc checks IsIsPrimaryNull before this getter, and GetChildDocRows selects on
			/// this column with a filter expression.
			/// </summary>
			public bool IsPrimary { get { return GetValue<bool>("IsPrimary"); } set { this["IsPrimary"] = value; } }
			public bool IsIsPrimaryNull() { return IsNull("IsPrimary"); }

			public bool PrincipalDeleted { get { return GetValue<bool>("PrincipalDeleted"); } set { this["PrincipalDeleted"] = value; } }

			public string Recipients { get { return GetValue<string>("Recipients", null); } set { this["Recipients"] = value; } }

			public string CCList { get { return GetValue<string>("CCList", null); } set { this["CCList"] = value; } }

			public string Viewers { get { return GetValue<string>("Viewers", null); } set { this["Viewers"] = value; } }

			public string AddSubDocUsers { get { return GetValue<string>("AddSubDocUsers", null); } set { this["AddSubDocUsers"] = value; } }

			public string AddSubDocGroups { get { return GetValue<string>("AddSubDocGroups", null); } set { this["AddSubDocGroups"] = value; } }

			public bool CanFreeze { get { return GetValue<bool>("CanFreeze"); } set { this["CanFreeze"] = value; } }

			public bool CanCancel { get { return GetValue<bool>("CanCancel"); } set { this["CanCancel"] = value; } }

			public bool CanStart { get { return GetValue<bool>("CanStart"); } set { this["CanStart"] = value; } }

			public DateTime UserDeletionDate { get { return GetValue<DateTime>("UserDeletionDate"); } set { this["UserDeletionDate"] = value; } }

			public bool AlertEveryModification { get { return GetValue<bool>("AlertEveryModification"); } set { this["AlertEveryModification"] = value; } }

			public bool GlobalAccess { get { return GetValue<bool>("GlobalAccess"); } set { this["GlobalAccess"] = value; } }

			public DateTime ScheduledTo { get { return GetValue<DateTime>("ScheduledTo"); } set { this["ScheduledTo"] = value; } }
			public bool IsScheduledToNull() { return IsNull("ScheduledTo"); }

			public string CalendarReference { get { return GetValue<string>("CalendarReference", null); } set { this["CalendarReference"] = value; } }
			public bool IsCalendarReferenceNull() { return IsNull("CalendarReference"); }

			public double ActualWorkDuration { get { return GetValue<double>("ActualWorkDuration"); } set { this["ActualWorkDuration"] = value; } }

			public string UserActualWorkDuration { get { return GetValue<string>("UserActualWorkDuration", null); } set { this["UserActualWorkDuration"] = value; } }

			public int Ordinal { get { return GetValue<int>("Ordinal"); } set { this["Ordinal"] = value; } }
			public bool IsOrdinalNull() { return IsNull("Ordinal"); }

			public DateTime EndDate { get { return GetValue<DateTime>("EndDate"); } set { this["EndDate"] = value; } }
			public bool IsEndDateNull() { return IsNull("EndDate"); }

			public bool IsQuickDoc { get { return GetValue<bool>("IsQuickDoc"); } set { this["IsQuickDoc"] = value; } }
			public bool IsIsQuickDocNull() { return IsNull("IsQuickDoc"); }

			public bool NotifyClosedByRecipients { get { return GetValue<bool>("NotifyClosedByRecipients"); } set { this["NotifyClosedByRecipients"] = value; } }
			public bool IsNotifyClosedByRecipientsNull() { return IsNull("NotifyClosedByRecipients"); }

			/// <summary>
			/// The null check comes first so the Status getter is only reached on a non-null
			/// column; a null status counts as not draft.
			/// </summary>
			public bool IsDraftStatus
			{
				get { return !IsStatusNull() && Status == (int)StatusEnum.Draft; }
			}

			/// <summary>The due date, or null when the item has none.</summary>
			public DateTime? BindableDueDateValue
			{
				// Dates at or before the SQL Server minimum datetime count as no date: a stored
				// 1753-01-01 or DateTime.MinValue reads as null, while 1900-01-01 reads back as
				// itself, and a DBNull column reads as null without calling the DueDate getter.
				get { return IsDueDateNull() || DueDate <= SqlMinDate ? (DateTime?)null : DueDate; }
				// A value is written unchanged, so setting 1700-01-01 stores that date and the
				// getter then returns null; null writes DBNull through SetDueDateNull.
				set { if (value.HasValue) DueDate = value.Value; else SetDueDateNull(); }
			}

			/// <summary>
			/// 1753-01-01 is the lowest value the SQL Server datetime type holds, and the bound
			/// BindableDueDateValue treats as empty.
			/// </summary>
			private static readonly DateTime SqlMinDate = new DateTime(1753, 1, 1);
		}

		[Serializable]
		public class UsersDataTable : TypedDataTable<UsersRow>
		{
			protected UsersDataTable(SerializationInfo info, StreamingContext context) : base(info, context)
			{
			}

			/// <summary>
			/// Users is keyed on PrincipalID; RightsRow.PrincipalName and AddRelated look users up
			/// by that key, and AddRelated skips users already present.
			/// </summary>
			public UsersDataTable() : base("Users")
			{
				AddColumn("PrincipalID", typeof(long));
				AddColumn("TStamp", typeof(int));
				AddColumn("PrincipalName", typeof(string));
				AddColumn("PrincipalType", typeof(int));
				AddColumn("JobTitle", typeof(string));
				AddColumn("Department", typeof(string));
				AddColumn("Email", typeof(string));
				SetKey("PrincipalID");
			}

			public DataColumn PrincipalIDColumn { get { return Columns["PrincipalID"]; } }
			public DataColumn TStampColumn { get { return Columns["TStamp"]; } }
			public DataColumn PrincipalNameColumn { get { return Columns["PrincipalName"]; } }
			public DataColumn EmailColumn { get { return Columns["Email"]; } }

			public UsersRow AddUsersRow(long principalID, int tStamp, string principalName, int principalType, string jobTitle, string department, string email)
			{
				return AddTypedRow(principalID, tStamp, principalName, principalType, jobTitle, department, email);
			}

			public void AddUsersRow(UsersRow row)
			{
				Rows.Add(row);
			}

			public UsersRow NewUsersRow()
			{
				return (UsersRow)NewRow();
			}

			public void RemoveUsersRow(UsersRow row)
			{
				Rows.Remove(row);
			}

			public UsersRow FindByPrincipalID(long principalID)
			{
				return FindByKey(principalID);
			}
		}

		public class UsersRow : TypedDataRow
		{
			internal UsersRow(DataRowBuilder builder) : base(builder)
			{
			}

			public long PrincipalID { get { return GetValue<long>("PrincipalID"); } set { this["PrincipalID"] = value; } }

			public int TStamp { get { return GetValue<int>("TStamp"); } set { this["TStamp"] = value; } }

			public string PrincipalName { get { return GetValue<string>("PrincipalName", null); } set { this["PrincipalName"] = value; } }
			public bool IsPrincipalNameNull() { return IsNull("PrincipalName"); }

			public int PrincipalType { get { return GetValue<int>("PrincipalType"); } set { this["PrincipalType"] = value; } }

			public string JobTitle { get { return GetValue<string>("JobTitle", null); } set { this["JobTitle"] = value; } }
			public bool IsJobTitleNull() { return IsNull("JobTitle"); }

			public string Department { get { return GetValue<string>("Department", null); } set { this["Department"] = value; } }
			public bool IsDepartmentNull() { return IsNull("Department"); }

			public string Email { get { return GetValue<string>("Email", null); } set { this["Email"] = value; } }
		}

		[Serializable]
		public class RightsDataTable : TypedDataTable<RightsRow>
		{
			protected RightsDataTable(SerializationInfo info, StreamingContext context) : base(info, context)
			{
			}

			/// <summary>
			/// The key is the pair of PrincipalID and Right, so one principal may hold several
			/// rights but each right only once; a second row with the same pair breaks the key.
			/// </summary>
			public RightsDataTable() : base("Rights")
			{
				AddColumn("PrincipalID", typeof(long));
				AddColumn("Right", typeof(int));
				AddColumn("SortIndex", typeof(int));
				AddColumn("UserStatus", typeof(int));
				AddColumn("UserStatusDate", typeof(DateTime));
				AddColumn("ScheduledTo", typeof(DateTime));
				SetKey("PrincipalID", "Right");
			}

			public DataColumn PrincipalIDColumn { get { return Columns["PrincipalID"]; } }
			public DataColumn RightColumn { get { return Columns["Right"]; } }
			public DataColumn SortIndexColumn { get { return Columns["SortIndex"]; } }

			public void AddRightsRow(RightsRow row)
			{
				Rows.Add(row);
			}

			public RightsRow NewRightsRow()
			{
				return (RightsRow)NewRow();
			}

			public void RemoveRightsRow(RightsRow row)
			{
				Rows.Remove(row);
			}

			public RightsRow FindByPrincipalIDRight(long principalID, int right)
			{
				return FindByKey(principalID, right);
			}

			/// <summary>
			/// A null user puts DBNull into PrincipalID; a given user contributes only its
			/// PrincipalID, with no link kept to the UsersRow.
			/// </summary>
			public RightsRow AddRightsRow(UsersRow user, int right, int sortIndex, int userStatus, DateTime userStatusDate, DateTime scheduledTo)
			{
				return AddTypedRow(user == null ? (object)DBNull.Value : user.PrincipalID, right, sortIndex, userStatus, userStatusDate, scheduledTo);
			}

			public RightsRow AddRightsRow(long principalID, int right, int sortIndex, int userStatus, DateTime userStatusDate, DateTime scheduledTo)
			{
				return AddTypedRow(principalID, right, sortIndex, userStatus, userStatusDate, scheduledTo);
			}

			/// <summary>
			/// Builds a filter such as "Right = 2" for a right whose value is 2 and sorts by
			/// SortIndex; the cast needs Select to return an array of the typed row class.
			/// </summary>
			public RightsRow[] GetRowsByRight(DocRightsEnum right)
			{
				return (RightsRow[])Select(RightColumn.ColumnName + " = " + (int)right, SortIndexColumn.ColumnName);
			}
		}

		/// <summary>
		/// The key pair PrincipalID and Right identifies a row; PrincipalName resolves the ID
		/// against the Users table of the same set.
		/// </summary>
		public class RightsRow : TypedDataRow
		{
			internal RightsRow(DataRowBuilder builder) : base(builder)
			{
			}

			public long PrincipalID { get { return GetValue<long>("PrincipalID"); } set { this["PrincipalID"] = value; } }

			public int Right { get { return GetValue<int>("Right"); } set { this["Right"] = value; } }
			public bool IsRightNull() { return IsNull("Right"); }

			public int SortIndex { get { return GetValue<int>("SortIndex"); } set { this["SortIndex"] = value; } }

			public int UserStatus { get { return GetValue<int>("UserStatus"); } set { this["UserStatus"] = value; } }

			public DateTime UserStatusDate { get { return GetValue<DateTime>("UserStatusDate"); } set { this["UserStatusDate"] = value; } }

			public DateTime ScheduledTo { get { return GetValue<DateTime>("ScheduledTo"); } set { this["ScheduledTo"] = value; } }
			public bool IsScheduledToNull() { return IsNull("ScheduledTo"); }

			/// <summary>The ordinals of the columns.</summary>
			public enum Columns
			{
				PrincipalID,
				Right,
				SortIndex,
				UserStatus,
				UserStatusDate,
				ScheduledTo
			}

			/// <summary>The name of the principal, from the Users table.</summary>
			public string PrincipalName
			{
				get
				{
					// A row whose table is in no DataSet gets null; otherwise Rows.Find uses the
					// Users key on PrincipalID and returns null when no user with that ID is
					// loaded.
					DataRow user = Table.DataSet == null ? null : Table.DataSet.Tables["Users"].Rows.Find(this["PrincipalID"]);
					// A user row whose PrincipalName is DBNull also yields null, so callers get
					// either a name or null.
					return user == null || user.IsNull("PrincipalName") ? null : (string)user["PrincipalName"];
				}
			}
		}

		[Serializable]
		public class ActivitiesDataTable : TypedDataTable<ActivitiesRow>
		{
			protected ActivitiesDataTable(SerializationInfo info, StreamingContext context) : base(info, context)
			{
			}

			/// <summary>
			/// Keyed on ActivityID; FindAddedUserResponse scans this table by row state and
			/// ActivityType.
			/// </summary>
			public ActivitiesDataTable() : base("Activities")
			{
				AddColumn("ActivityID", typeof(long));
				AddColumn("TStamp", typeof(int));
				AddColumn("CreatedOn", typeof(DateTime));
				AddColumn("CreatedBy", typeof(long));
				AddColumn("CreatedByDelegate", typeof(long));
				AddColumn("ActivityType", typeof(int));
				AddColumn("Description", typeof(string));
				AddColumn("RichDescription", typeof(string));
				AddColumn("ActivityText", typeof(string));
				AddColumn("CanEdit", typeof(bool));
				AddColumn("CanDelete", typeof(bool));
				// TransactionID is a long column with no IsXNull check.
				AddColumn("TransactionID", typeof(long));
				SetKey("ActivityID");
			}

			public DataColumn TStampColumn { get { return Columns["TStamp"]; } }

			public ActivitiesRow AddActivitiesRow(long activityID, int tStamp, DateTime createdOn, long createdBy, long createdByDelegate, int activityType, string description, string richDescription, string activityText, bool canEdit, bool canDelete, long transactionID)
			{
				return AddTypedRow(activityID, tStamp, createdOn, createdBy, createdByDelegate, activityType, description, richDescription, activityText, canEdit, canDelete, transactionID);
			}

			public void AddActivitiesRow(ActivitiesRow row)
			{
				Rows.Add(row);
			}

			public ActivitiesRow NewActivitiesRow()
			{
				return (ActivitiesRow)NewRow();
			}

			public void RemoveActivitiesRow(ActivitiesRow row)
			{
				Rows.Remove(row);
			}

			public ActivitiesRow FindByActivityID(long activityID)
			{
				return FindByKey(activityID);
			}
		}

		public class ActivitiesRow : TypedDataRow
		{
			internal ActivitiesRow(DataRowBuilder builder) : base(builder)
			{
			}

			public long ActivityID { get { return GetValue<long>("ActivityID"); } set { this["ActivityID"] = value; } }

			public int TStamp { get { return GetValue<int>("TStamp"); } set { this["TStamp"] = value; } }

			public DateTime CreatedOn { get { return GetValue<DateTime>("CreatedOn"); } set { this["CreatedOn"] = value; } }

			public long CreatedBy { get { return GetValue<long>("CreatedBy"); } set { this["CreatedBy"] = value; } }

			public long CreatedByDelegate { get { return GetValue<long>("CreatedByDelegate"); } set { this["CreatedByDelegate"] = value; } }

			public int ActivityType { get { return GetValue<int>("ActivityType"); } set { this["ActivityType"] = value; } }
			public bool IsActivityTypeNull() { return IsNull("ActivityType"); }

			public string Description { get { return GetValue<string>("Description", null); } set { this["Description"] = value; } }
			public bool IsDescriptionNull() { return IsNull("Description"); }

			public string RichDescription { get { return GetValue<string>("RichDescription", null); } set { this["RichDescription"] = value; } }
			public bool IsRichDescriptionNull() { return IsNull("RichDescription"); }

			public string ActivityText { get { return GetValue<string>("ActivityText", null); } set { this["ActivityText"] = value; } }
			public bool IsActivityTextNull() { return IsNull("ActivityText"); }

			public bool CanEdit { get { return GetValue<bool>("CanEdit"); } set { this["CanEdit"] = value; } }

			public bool CanDelete { get { return GetValue<bool>("CanDelete"); } set { this["CanDelete"] = value; } }

			public long TransactionID { get { return GetValue<long>("TransactionID"); } set { this["TransactionID"] = value; } }

			/// <summary>The system text of the activity (its ActivityText column).</summary>
			public string SysText
			{
				// SysText maps onto the ActivityText column; a DBNull column reads as null here,
				// and the setter writes to ActivityText directly.
				get { return IsActivityTextNull() ? null : ActivityText; }
				set { ActivityText = value; }
			}
		}

		[Serializable]
		public class AttachmentsDataTable : TypedDataTable<AttachmentsRow>
		{
			protected AttachmentsDataTable(SerializationInfo info, StreamingContext context) : base(info, context)
			{
			}

			/// <summary>
			/// Columns are added before the key, and AttachID is made auto-increment, so new
			/// attachment rows need no ID from the caller.
			/// </summary>
			public AttachmentsDataTable() : base("Attachments")
			{
				AddColumn("AttachID", typeof(long));
				AddColumn("Name", typeof(string));
				AddColumn("AttachType", typeof(int));
				AddColumn("Notes", typeof(string));
				AddColumn("AttachedOn", typeof(DateTime));
				AddColumn("AttachedBy", typeof(long));
				AddColumn("AttachedByDelegate", typeof(long));
				// BinaryData holds the attachment content as a byte array inside the row, so it
				// travels with the data set whenever the set is serialized.
				AddColumn("BinaryData", typeof(byte[]));
				AddColumn("DisplayText", typeof(string));
				AddColumn("CanDelete", typeof(bool));
				AddColumn("CanEdit", typeof(bool));
				// With seed -1 and step -1, rows created here get AttachID -1, then -2, -3 and so
				// on, all below zero.
				Columns["AttachID"].AutoIncrement = true;
				Columns["AttachID"].AutoIncrementSeed = -1;
				Columns["AttachID"].AutoIncrementStep = -1;
				SetKey("AttachID");
			}

			public DataColumn NameColumn { get { return Columns["Name"]; } }
			public DataColumn AttachTypeColumn { get { return Columns["AttachType"]; } }

			public void AddAttachmentsRow(AttachmentsRow row)
			{
				Rows.Add(row);
			}

			public AttachmentsRow NewAttachmentsRow()
			{
				return (AttachmentsRow)NewRow();
			}

			public void RemoveAttachmentsRow(AttachmentsRow row)
			{
				Rows.Remove(row);
			}

			public AttachmentsRow FindByAttachID(long attachID)
			{
				return FindByKey(attachID);
			}

			/// <summary>
			/// AttachID is never assigned here; it comes from the auto-increment, so the first
			/// attachment added to an empty table gets -1.
			/// </summary>
			public AttachmentsRow AddAttachmentsRow(string name, int attachType, string notes, DateTime attachedOn, UsersRow attachedBy, UsersRow attachedByDelegate,
				byte[] binaryData, string displayText, bool canDelete, bool canEdit)
			{
				AttachmentsRow row = NewAttachmentsRow();
				row.Name = name;
				row.AttachType = attachType;
				// Notes, the two users and DisplayText are written only when given; otherwise the
				// columns keep the value of the new row, which is DBNull for a column with no
				// default.
				if (notes != null)
					row.Notes = notes;
				row.AttachedOn = attachedOn;
				// Only the PrincipalID of the given user is stored; the Users row itself is not
				// added to this set.
				if (attachedBy != null)
					row.AttachedBy = attachedBy.PrincipalID;
				if (attachedByDelegate != null)
					row.AttachedByDelegate = attachedByDelegate.PrincipalID;
				// BinaryData is assigned whether or not a value was given.
				row.BinaryData = binaryData;
				if (displayText != null)
					row.DisplayText = displayText;
				row.CanDelete = canDelete;
				row.CanEdit = canEdit;
				// The row is added only after every column is set, so it enters the table
				// complete, in the Added state.
				Rows.Add(row);
				return row;
			}
		}

		public class AttachmentsRow : TypedDataRow
		{
			internal AttachmentsRow(DataRowBuilder builder) : base(builder)
			{
			}

			public long AttachID { get { return GetValue<long>("AttachID"); } set { this["AttachID"] = value; } }

			public string Name { get { return GetValue<string>("Name", null); } set { this["Name"] = value; } }
			public bool IsNameNull() { return IsNull("Name"); }

			public int AttachType { get { return GetValue<int>("AttachType"); } set { this["AttachType"] = value; } }
			public bool IsAttachTypeNull() { return IsNull("AttachType"); }

			public string Notes { get { return GetValue<string>("Notes", null); } set { this["Notes"] = value; } }
			public bool IsNotesNull() { return IsNull("Notes"); }

			public DateTime AttachedOn { get { return GetValue<DateTime>("AttachedOn"); } set { this["AttachedOn"] = value; } }

			public long AttachedBy { get { return GetValue<long>("AttachedBy"); } set { this["AttachedBy"] = value; } }

			public long AttachedByDelegate { get { return GetValue<long>("AttachedByDelegate"); } set { this["AttachedByDelegate"] = value; } }

			/// <summary>
			/// Read BinaryData only after IsBinaryDataNull returns false; SetBinaryDataNull clears
			/// it to DBNull.
			/// </summary>
			public byte[] BinaryData { get { return GetValue<byte[]>("BinaryData"); } set { this["BinaryData"] = value; } }
			public bool IsBinaryDataNull() { return IsNull("BinaryData"); }
			public void SetBinaryDataNull() { this["BinaryData"] = DBNull.Value; }

			public string DisplayText { get { return GetValue<string>("DisplayText", null); } set { this["DisplayText"] = value; } }
			public bool IsDisplayTextNull() { return IsNull("DisplayText"); }

			public bool CanDelete { get { return GetValue<bool>("CanDelete"); } set { this["CanDelete"] = value; } }

			public bool CanEdit { get { return GetValue<bool>("CanEdit"); } set { this["CanEdit"] = value; } }
		}

		[Serializable]
		public class CustomFieldsDataTable : TypedDataTable<CustomFieldsRow>
		{
			protected CustomFieldsDataTable(SerializationInfo info, StreamingContext context) : base(info, context)
			{
			}

			/// <summary>
			/// This constructor calls SetKey nowhere, so several rows may share DocID, FieldID and
			/// PrincipalID, and rows are looked up with Select as in GetCustomFieldRowsByFieldId.
			/// </summary>
			public CustomFieldsDataTable() : base("CustomFields")
			{
				AddColumn("DocID", typeof(long));
				AddColumn("FieldID", typeof(long));
				AddColumn("PrincipalID", typeof(long));
				// Each value type has its own column; a row fills the one its field needs, and the
				// Set…Null methods below clear each of them to DBNull.
				AddColumn("StringValue", typeof(string));
				AddColumn("IntValue", typeof(int));
				AddColumn("FloatValue", typeof(double));
				AddColumn("DateValue", typeof(DateTime));
				AddColumn("FieldName", typeof(string));
				AddColumn("FieldDisplayString", typeof(string));
				AddColumn("FieldUsage", typeof(int));
				AddColumn("FieldDataType", typeof(int));
			}

			public DataColumn DocIDColumn { get { return Columns["DocID"]; } }
			public DataColumn FieldIDColumn { get { return Columns["FieldID"]; } }
			public DataColumn PrincipalIDColumn { get { return Columns["PrincipalID"]; } }

			public CustomFieldsRow AddCustomFieldsRow(long docID, long fieldID, long principalID, string stringValue, int intValue, double floatValue, DateTime dateValue, string fieldName, string fieldDisplayString, int fieldUsage, int fieldDataType)
			{
				return AddTypedRow(docID, fieldID, principalID, stringValue, intValue, floatValue, dateValue, fieldName, fieldDisplayString, fieldUsage, fieldDataType);
			}

			public void AddCustomFieldsRow(CustomFieldsRow row)
			{
				Rows.Add(row);
			}

			public CustomFieldsRow NewCustomFieldsRow()
			{
				return (CustomFieldsRow)NewRow();
			}

			public void RemoveCustomFieldsRow(CustomFieldsRow row)
			{
				Rows.Remove(row);
			}
		}

		public class CustomFieldsRow : TypedDataRow
		{
			internal CustomFieldsRow(DataRowBuilder builder) : base(builder)
			{
			}

			/// <summary>
			/// DocID ties the value to a Docs row by number only; no relation is declared between
			/// the tables.
			/// </summary>
			public long DocID { get { return GetValue<long>("DocID"); } set { this["DocID"] = value; } }

			public long FieldID { get { return GetValue<long>("FieldID"); } set { this["FieldID"] = value; } }

			public long PrincipalID { get { return GetValue<long>("PrincipalID"); } set { this["PrincipalID"] = value; } }

			public string StringValue { get { return GetValue<string>("StringValue", null); } set { this["StringValue"] = value; } }
			public bool IsStringValueNull() { return IsNull("StringValue"); }
			public void SetStringValueNull() { this["StringValue"] = DBNull.Value; }

			public int IntValue { get { return GetValue<int>("IntValue"); } set { this["IntValue"] = value; } }
			public bool IsIntValueNull() { return IsNull("IntValue"); }
			public void SetIntValueNull() { this["IntValue"] = DBNull.Value; }

			public double FloatValue { get { return GetValue<double>("FloatValue"); } set { this["FloatValue"] = value; } }
			public bool IsFloatValueNull() { return IsNull("FloatValue"); }
			public void SetFloatValueNull() { this["FloatValue"] = DBNull.Value; }

			public DateTime DateValue { get { return GetValue<DateTime>("DateValue"); } set { this["DateValue"] = value; } }
			public bool IsDateValueNull() { return IsNull("DateValue"); }
			public void SetDateValueNull() { this["DateValue"] = DBNull.Value; }

			public string FieldName { get { return GetValue<string>("FieldName", null); } set { this["FieldName"] = value; } }

			public string FieldDisplayString { get { return GetValue<string>("FieldDisplayString", null); } set { this["FieldDisplayString"] = value; } }
			public bool IsFieldDisplayStringNull() { return IsNull("FieldDisplayString"); }

			public int FieldUsage { get { return GetValue<int>("FieldUsage"); } set { this["FieldUsage"] = value; } }

			public int FieldDataType { get { return GetValue<int>("FieldDataType"); } set { this["FieldDataType"] = value; } }
		}

		[Serializable]
		public class DocParentsDataTable : TypedDataTable<DocParentsRow>
		{
			protected DocParentsDataTable(SerializationInfo info, StreamingContext context) : base(info, context)
			{
			}

			/// <summary>
			/// Keyed on ParentID; AddDocParent looks the parent up first, so each parent appears
			/// once.
			/// </summary>
			public DocParentsDataTable() : base("DocParents")
			{
				AddColumn("ParentID", typeof(long));
				AddColumn("Subject", typeof(string));
				AddColumn("CanView", typeof(bool));
				AddColumn("StartDate", typeof(DateTime));
				AddColumn("DocType", typeof(int));
				AddColumn("Reference", typeof(string));
				SetKey("ParentID");
			}

			public DataColumn ParentIDColumn { get { return Columns["ParentID"]; } }

			public DocParentsRow AddDocParentsRow(long parentID, string subject, bool canView, DateTime startDate, int docType, string reference)
			{
				return AddTypedRow(parentID, subject, canView, startDate, docType, reference);
			}

			public void AddDocParentsRow(DocParentsRow row)
			{
				Rows.Add(row);
			}

			public DocParentsRow NewDocParentsRow()
			{
				return (DocParentsRow)NewRow();
			}

			public void RemoveDocParentsRow(DocParentsRow row)
			{
				Rows.Remove(row);
			}

			public DocParentsRow FindByParentID(long parentID)
			{
				return FindByKey(parentID);
			}
		}

		public class DocParentsRow : TypedDataRow
		{
			internal DocParentsRow(DataRowBuilder builder) : base(builder)
			{
			}

			public long ParentID { get { return GetValue<long>("ParentID"); } set { this["ParentID"] = value; } }

			public string Subject { get { return GetValue<string>("Subject", null); } set { this["Subject"] = value; } }
			public bool IsSubjectNull() { return IsNull("Subject"); }

			public bool CanView { get { return GetValue<bool>("CanView"); } set { this["CanView"] = value; } }

			public DateTime StartDate { get { return GetValue<DateTime>("StartDate"); } set { this["StartDate"] = value; } }
			public bool IsStartDateNull() { return IsNull("StartDate"); }

			public int DocType { get { return GetValue<int>("DocType"); } set { this["DocType"] = value; } }
			public bool IsDocTypeNull() { return IsNull("DocType"); }

			public string Reference { get { return GetValue<string>("Reference", null); } set { this["Reference"] = value; } }
			public bool IsReferenceNull() { return IsNull("Reference"); }
		}

		[Serializable]
		public class AttachmentPermissionsDataTable : TypedDataTable<AttachmentPermissionsRow>
		{
			protected AttachmentPermissionsDataTable(SerializationInfo info, StreamingContext context) : base(info, context)
			{
			}

			public AttachmentPermissionsDataTable() : base("AttachmentPermissions")
			{
				// No key is set, so one attachment may have many rows, one per principal and
				// permission type, and duplicates are not rejected.
				AddColumn("AttachID", typeof(long));
				AddColumn("PrincipalID", typeof(long));
				AddColumn("PermissionType", typeof(int));
				AddColumn("Access", typeof(long));
			}

			public DataColumn PrincipalIDColumn { get { return Columns["PrincipalID"]; } }

			public AttachmentPermissionsRow AddAttachmentPermissionsRow(long attachID, long principalID, int permissionType, long access)
			{
				return AddTypedRow(attachID, principalID, permissionType, access);
			}

			public void AddAttachmentPermissionsRow(AttachmentPermissionsRow row)
			{
				Rows.Add(row);
			}

			public AttachmentPermissionsRow NewAttachmentPermissionsRow()
			{
				return (AttachmentPermissionsRow)NewRow();
			}

			public void RemoveAttachmentPermissionsRow(AttachmentPermissionsRow row)
			{
				Rows.Remove(row);
			}
		}

		public class AttachmentPermissionsRow : TypedDataRow
		{
			internal AttachmentPermissionsRow(DataRowBuilder builder) : base(builder)
			{
			}

			public long AttachID { get { return GetValue<long>("AttachID"); } set { this["AttachID"] = value; } }

			public long PrincipalID { get { return GetValue<long>("PrincipalID"); } set { this["PrincipalID"] = value; } }

			public int PermissionType { get { return GetValue<int>("PermissionType"); } set { this["PermissionType"] = value; } }

			public long Access { get { return GetValue<long>("Access"); } set { this["Access"] = value; } }
		}

		private T GetProperty<T>(string name, T defaultValue)
		{
			// ExtendedProperties returns null for a missing name, so a never-set property falls
			// back to defaultValue.
			object value = ExtendedProperties[name];
			if (value == null)
				return defaultValue;
			// A value already of type T, such as one placed directly by other code, is returned as
			// it is; values written by SetProperty are strings and go on to the conversions below.
			if (value is T)
				return (T)value;
			Type target = typeof(T);
			// Enums are parsed from their text, which SetProperty stores by name: "None" becomes
			// FlowType.None; an unknown name throws ArgumentException.
			if (target.IsEnum)
				return (T)Enum.Parse(target, value.ToString());
			// Other types are converted from their invariant text: "5" becomes 5 for an int and
			// "True" becomes true for a bool; text that does not convert throws FormatException.
			return (T)Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
		}

		private void SetProperty(string name, object value)
		{
			// Null clears the entry so the getter returns its default; enums are saved by name,
			// everything else through invariant-culture Convert.ToString, so an int 5 becomes "5"
			// and true becomes "True", text that GetProperty reads back the same way on a machine
			// of any culture.
			ExtendedProperties[name] = value == null ? null : Convert.ToString(value is Enum ? (object)value.ToString() : value, CultureInfo.InvariantCulture);
		}

		/// <summary>The item the data set was loaded for: the row marked primary, else the first one.</summary>
		public DocsRow PrimaryDoc
		{
			get
			{
				foreach (DocsRow row in Docs)
					if (row.RowState != DataRowState.Deleted && !row.IsIsPrimaryNull() && row.IsPrimary)
						return row;
				// When no row is flagged primary, the first row in table order stands in as the
				// item.
				return Docs.Count > 0 ? Docs[0] : null;
			}
		}

		/// <summary>
		/// Each property maps to the ExtendedProperties entry of the same name; counters default to
		/// 0, the reminder durations to -1, the flags to false and both enums to their None members
		/// when the entry is missing or null.
		/// </summary>
		public int TopDisplayedActivities { get { return GetProperty("TopDisplayedActivities", 0); } set { SetProperty("TopDisplayedActivities", value); } }
		public int CurrentActivities { get { return GetProperty("CurrentActivities", 0); } set { SetProperty("CurrentActivities", value); } }
		public int TotalActivities { get { return GetProperty("TotalActivities", 0); } set { SetProperty("TotalActivities", value); } }
		public int UserActivities { get { return GetProperty("UserActivities", 0); } set { SetProperty("UserActivities", value); } }
		/// <summary>
		/// FlowType and SplitToRecipients round-trip through the enum branch of GetProperty, stored
		/// by member name.
		/// </summary>
		public FlowType FlowType { get { return GetProperty("FlowType", FlowType.None); } set { SetProperty("FlowType", value); } }
		public SplitItem SplitToRecipients { get { return GetProperty("SplitToRecipients", SplitItem.None); } set { SetProperty("SplitToRecipients", value); } }
		public int RemindMeDuration { get { return GetProperty("RemindMeDuration", -1); } set { SetProperty("RemindMeDuration", value); } }
		public int RemindRecipientsDuration { get { return GetProperty("RemindRecipientsDuration", -1); } set { SetProperty("RemindRecipientsDuration", value); } }
		public bool InitiatorReminderUpdated { get { return GetProperty("InitiatorReminderUpdated", false); } set { SetProperty("InitiatorReminderUpdated", value); } }
		public bool RecipientReminderUpdated { get { return GetProperty("RecipientReminderUpdated", false); } set { SetProperty("RecipientReminderUpdated", value); } }

		/// <summary>The client's UTC offset when it sent the data set (minutes), else the server's.</summary>
		public TimeSpan GetUtcOffset()
		{
			// UtcOffset holds a number of minutes; when it is missing, the server's own offset for
			// its current local time is used instead.
			object minutes = ExtendedProperties["UtcOffset"];
			if (minutes == null)
				return TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now);
			// The text is read with the invariant culture: "120" gives two hours, "330" gives 5:30
			// and "-300" gives minus five hours; a non-numeric value throws FormatException.
			return TimeSpan.FromMinutes(Convert.ToDouble(minutes, CultureInfo.InvariantCulture));
		}

		/// <summary>
		/// Method form of InitiatorReminderUpdated; false when the flag was never set.
		/// </summary>
		public bool GetInitiatorReminderUpdateFlag()
		{
			return InitiatorReminderUpdated;
		}

		/// <summary>
		/// Method form of RecipientReminderUpdated; false when the flag was never set.
		/// </summary>
		public bool GetRecipientReminderUpdateFlag()
		{
			return RecipientReminderUpdated;
		}

		public bool IsDraft
		{
			get
			{
				// Checks the same status as DocsRow.IsDraftStatus, but on PrimaryDoc; an empty
				// Docs table or a null status gives false.
				DocsRow doc = PrimaryDoc;
				return doc != null && !doc.IsStatusNull() && doc.Status == (int)StatusEnum.Draft;
			}
		}

		/// <summary>A document: an item whose primary record is a meeting document (it carries attachments as its content).</summary>
		public bool IsDocument
		{
			get
			{
				DocsRow doc = PrimaryDoc;
				// Compares the enum member name of DocType with "Document", ignoring case; a
				// DocType number with no named member turns into its digits through ToString and
				// so never matches, and a null DocType or no row gives false.
				return doc != null && !doc.IsDocTypeNull() && string.Equals(((DocTypeEnum)doc.DocType).ToString(), "Document", StringComparison.OrdinalIgnoreCase);
			}
		}

		public bool IsQuickDoc()
		{
			// False when there is no primary row or its IsQuickDoc column is null.
			DocsRow doc = PrimaryDoc;
			return doc != null && !doc.IsIsQuickDocNull() && doc.IsQuickDoc;
		}

		/// <summary>The rights rows of the item's recipients (To, or Recipient in the older rights model).</summary>
		public RightsRow[] GetTOUsersRows()
		{
			// The filter reads "Right = x OR Right = y" for the values of DocRightsEnum.To and
			// DocRightsEnum.Recipient, so both kinds of row come back in a single list sorted by
			// SortIndex.
			return (RightsRow[])Rights.Select(string.Format("{0} = {1} OR {0} = {2}", Rights.RightColumn.ColumnName, (int)DocRightsEnum.To, (int)DocRightsEnum.Recipient),
				Rights.SortIndexColumn.ColumnName);
		}

		/// <summary>The rights rows of the item's CC viewers.</summary>
		public RightsRow[] GetCCUsersRows()
		{
			// Same pattern as GetTOUsersRows with the single value of DocRightsEnum.CC, sorted by
			// SortIndex.
			return (RightsRow[])Rights.Select(string.Format("{0} = {1}", Rights.RightColumn.ColumnName, (int)DocRightsEnum.CC), Rights.SortIndexColumn.ColumnName);
		}

		public int GetUsersCountWithRight(DocRightsEnum right)
		{
			// Counts the rows GetRowsByRight returns, so a principal holding the right counts
			// once, since the key allows one row per principal and right.
			return Rights.GetRowsByRight(right).Length;
		}

		public DocsRow[] GetChildDocRows()
		{
			// Select with a filter returns current rows only, so deleted rows are left out; rows
			// whose IsPrimary is null do not match "IsPrimary = false" either, so a fallback
			// primary with a null flag is not among the children.
			return (DocsRow[])Docs.Select(Docs.IsPrimaryColumn.ColumnName + " = false");
		}

		public CustomFieldsRow[] GetCustomFieldRowsByFieldId(long fieldID)
		{
			// The filter reads "FieldID = 42" for field 42; since the table has no key, the result
			// can hold one row per document and principal for that field.
			return (CustomFieldsRow[])CustomFields.Select(CustomFields.FieldIDColumn.ColumnName + " = " + fieldID);
		}

		/// <summary>The newest user activity (response) that was added and not yet saved.</summary>
		public ActivitiesRow FindAddedUserResponse()
		{
			// Every matching row overwrites found, so the last Added user activity in table order
			// wins: with X then Y added, Y is returned. Rows already accepted are Unchanged or
			// Modified and never match, and null comes back when none match.
			ActivitiesRow found = null;
			foreach (ActivitiesRow row in Activities)
				if (row.RowState == DataRowState.Added && !row.IsActivityTypeNull() && row.ActivityType == (int)ActivityTypeEnum.UserActivity)
					found = row;
			return found;
		}

		/// <summary>Adds another item's primary record as a (non primary) child row.</summary>
		public void AddDocChild(CDocDataSet child)
		{
			// Only copies the child's primary row and its users through AddRelated; unlike
			// AddDocParent it writes no DocParents entry.
			AddRelated(child);
		}

		/// <summary>Adds another item's primary record as a parent of this one.</summary>
		public void AddDocParent(CDocDataSet parent)
		{
			// A null parent or one with no Docs rows leaves this set unchanged.
			if (parent == null || parent.PrimaryDoc == null)
				return;
			DocsRow doc = parent.PrimaryDoc;
			// The DocParents row is added only when that parent is not listed yet; missing values
			// become null, DateTime.MinValue for StartDate and 0 for DocType, and CanView is
			// always set to true.
			if (DocParents.FindByParentID(doc.DocID) == null)
				DocParents.AddDocParentsRow(doc.DocID, doc.IsSubjectNull() ? null : doc.Subject, true,
					doc.IsStartDateNull() ? DateTime.MinValue : doc.StartDate, doc.IsDocTypeNull() ? 0 : doc.DocType, doc.IsReferenceNull() ? null : doc.Reference);
			// AddRelated runs even when the parent was already listed, since it does its own
			// duplicate check on Docs.
			AddRelated(parent);
		}

		private void AddRelated(CDocDataSet other)
		{
			// Returns early when the other set has no primary row or when its DocID is already in
			// Docs, so calling it twice for the same item adds one row.
			if (other == null || other.PrimaryDoc == null || Docs.FindByDocID(other.PrimaryDoc.DocID) != null)
				return;
			// Constraint checking is turned off for the imports and the row add, and the previous
			// setting is put back at the end; switching it back on checks the whole set again and
			// throws ConstraintException if any row breaks a constraint.
			bool enforce = EnforceConstraints;
			EnforceConstraints = false;
			// Only users missing from this set are imported, so the PrincipalID key of Users never
			// sees a duplicate; ImportRow keeps each row's values and state.
			foreach (UsersRow user in other.Users)
				if (Users.FindByPrincipalID(user.PrincipalID) == null)
					Users.ImportRow(user);
			DocsRow row = (DocsRow)Docs.NewRow();
			// The whole value array is copied positionally, which works because both rows come
			// from DocsDataTable and share its column order.
			row.ItemArray = other.PrimaryDoc.ItemArray;
			// The copy is marked non-primary so PrimaryDoc still finds this set's own item and
			// GetChildDocRows lists the copy.
			row.IsPrimary = false;
			// The copied row enters in the Added state, whatever the state of the row it was
			// copied from.
			Docs.Rows.Add(row);
			EnforceConstraints = enforce;
		}
	}
}
