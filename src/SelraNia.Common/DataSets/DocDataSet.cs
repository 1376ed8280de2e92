/*
 * Defines the typed cache DataSet for one item: the constructor builds a fixed schema of eleven
 * tables, each a nested TypedDataTable subclass that declares its own columns, and the accessor
 * properties fetch those tables back by name with a cast. Only ABDocs, ABDocPrincipals and
 * ABCustomFields set a key, and each of them has a matching Find method that passes its arguments
 * in key order. Row classes expose typed properties for a few columns; the rest are read through
 * the row's column indexer. Deserialization rebuilds the schema first and then reads the data into
 * it.
 */
using System;
using System.Data;
using System.Runtime.Serialization;

namespace SelraNia.Common.DataSets
{
	/// <summary>
	/// Cache data set of one item, filled by the entity reader with "SELECT * FROM [table] WHERE DocID IN (...)" per table:
	/// the item record (ABDocs), its principals, rights, custom field values, parents, children, settings, activities and attachments,
	/// and a task's or a meeting's own record (ABTasks, ABMeetings: the due dates, as the item SQL joins them).
	/// </summary>
	[Serializable]
	public partial class DocDataSet : DataSet
	{
		/// <summary>
		/// A set made this way holds all eleven tables, empty, ready for the reader to fill.
		/// </summary>
		public DocDataSet()
		{
			InitTables();
		}

		/// <summary>
		/// Passes false to the base DataSet so the schema stored in the info is not built there;
		/// the tables come from InitTables instead.
		/// </summary>
		protected DocDataSet(SerializationInfo info, StreamingContext context) : base(info, context, false)
		{
			// For the binary format the constructor stops here and keeps what the base constructor
			// restored, so no tables are added a second time.
			if (IsBinarySerialized(info, context))
				return;
			// The tables must exist before GetSerializationData runs, so that the rows it reads
			// have tables and columns to go into.
			InitTables();
			GetSerializationData(info, context);
		}

		/// <summary>
		/// The names passed to each table's base constructor are the same strings the accessor
		/// properties below look up; renaming a table in one place means renaming it in the other.
		/// </summary>
		private void InitTables()
		{
			DataSetName = "DocDataSet";
			Tables.Add(new ABDocsDataTable());
			Tables.Add(new ABDocPrincipalsDataTable());
			Tables.Add(new ABDocRightsDataTable());
			Tables.Add(new ABCustomFieldsDataTable());
			Tables.Add(new V_DocParentsDataTable());
			Tables.Add(new V_DocChildrenDataTable());
			Tables.Add(new ABDocSettingsDataTable());
			Tables.Add(new ABActivitiesDataTable());
			Tables.Add(new ABAttachmentsDataTable());
			Tables.Add(new ABTasksDataTable());
			Tables.Add(new ABMeetingsDataTable());
		}

		/// <summary>
		/// The string indexer of Tables returns null when no table has the name, so a mismatched
		/// name gives a null accessor rather than an error; a table of another type there would
		/// make the cast throw.
		/// </summary>
		public ABDocsDataTable ABDocs { get { return (ABDocsDataTable)Tables["ABDocs"]; } }
		public ABDocPrincipalsDataTable ABDocPrincipals { get { return (ABDocPrincipalsDataTable)Tables["ABDocPrincipals"]; } }
		public ABDocRightsDataTable ABDocRights { get { return (ABDocRightsDataTable)Tables["ABDocRights"]; } }
		public ABCustomFieldsDataTable ABCustomFields { get { return (ABCustomFieldsDataTable)Tables["ABCustomFields"]; } }
		public V_DocParentsDataTable V_DocParents { get { return (V_DocParentsDataTable)Tables["V_DocParents"]; } }
		public V_DocChildrenDataTable V_DocChildren { get { return (V_DocChildrenDataTable)Tables["V_DocChildren"]; } }
		public ABDocSettingsDataTable ABDocSettings { get { return (ABDocSettingsDataTable)Tables["ABDocSettings"]; } }
		public ABActivitiesDataTable ABActivities { get { return (ABActivitiesDataTable)Tables["ABActivities"]; } }
		public ABAttachmentsDataTable ABAttachments { get { return (ABAttachmentsDataTable)Tables["ABAttachments"]; } }
		public ABTasksDataTable ABTasks { get { return (ABTasksDataTable)Tables["ABTasks"]; } }
		public ABMeetingsDataTable ABMeetings { get { return (ABMeetingsDataTable)Tables["ABMeetings"]; } }

		[Serializable]
		public class ABDocsDataTable : TypedDataTable<ABDocsRow>
		{
			protected ABDocsDataTable(SerializationInfo info, StreamingContext context) : base(info, context)
			{
			}

			/// <summary>
			/// Columns are added in this order, and DocID is the key, so the table holds at most
			/// one row per item.
			/// </summary>
			public ABDocsDataTable() : base("ABDocs")
			{
				AddColumn("DocID", typeof(long));
				AddColumn("DocType", typeof(int));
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
				AddColumn("RecipientReminder", typeof(DateTime));
				AddColumn("PublishedDate", typeof(DateTime));
				AddColumn("StartDate", typeof(DateTime));
				AddColumn("Status", typeof(int));
				AddColumn("CustomTemplateID", typeof(long));
				AddColumn("MailOptionKey", typeof(int));
				AddColumn("CreatorDelegatePrivacy", typeof(int));
				AddColumn("DelegatePrivacy", typeof(int));
				AddColumn("Flags", typeof(int));
				AddColumn("AttachmentCount", typeof(int));
				AddColumn("HideFromAncestors", typeof(bool));
				AddColumn("HideFromParentRecipient", typeof(bool));
				AddColumn("DecidedBy", typeof(string));
				AddColumn("DecidedOn", typeof(DateTime));
				AddColumn("ScheduledTo", typeof(DateTime));
				AddColumn("CalendarReference", typeof(string));
				AddColumn("Routed", typeof(bool));
				AddColumn("Properties", typeof(string));
				SetKey("DocID");
			}

			/// <summary>
			/// FindByDocID(42) hands 42 to FindByKey as the single key value set by
			/// SetKey("DocID").
			/// </summary>
			public ABDocsRow FindByDocID(long docID)
			{
				return FindByKey(docID);
			}
		}

		public class ABDocsRow : TypedDataRow
		{
			/// <summary>
			/// Internal: a row is created by its table from a DataRowBuilder, which callers cannot
			/// construct, never with new from outside the assembly.
			/// </summary>
			internal ABDocsRow(DataRowBuilder builder) : base(builder)
			{
			}

			public long DocID
			{
				get { return GetValue<long>("DocID"); }
				set { this["DocID"] = value; }
			}
		}

		[Serializable]
		public class ABDocPrincipalsDataTable : TypedDataTable<ABDocPrincipalsRow>
		{
			protected ABDocPrincipalsDataTable(SerializationInfo info, StreamingContext context) : base(info, context)
			{
			}

			public ABDocPrincipalsDataTable() : base("ABDocPrincipals")
			{
				AddColumn("DocID", typeof(long));
				AddColumn("PrincipalID", typeof(long));
				AddColumn("UserStatus", typeof(int));
				AddColumn("StatusDate", typeof(DateTime));
				AddColumn("FolderID", typeof(long));
				AddColumn("DeletionDate", typeof(DateTime));
				AddColumn("UserDeletionDate", typeof(DateTime));
				AddColumn("Active", typeof(bool));
				// Keyed on the pair, so one item can list many principals while each principal
				// appears once per item.
				SetKey("DocID", "PrincipalID");
			}

			/// <summary>
			/// Arguments go to FindByKey in the same order as the SetKey columns: docID first, then
			/// principalID.
			/// </summary>
			public ABDocPrincipalsRow FindByDocIDPrincipalID(long docID, long principalID)
			{
				return FindByKey(docID, principalID);
			}
		}

		public class ABDocPrincipalsRow : TypedDataRow
		{
			internal ABDocPrincipalsRow(DataRowBuilder builder) : base(builder)
			{
			}

			public long DocID { get { return GetValue<long>("DocID"); } set { this["DocID"] = value; } }
			public long PrincipalID { get { return GetValue<long>("PrincipalID"); } set { this["PrincipalID"] = value; } }
		}

		[Serializable]
		public class ABDocRightsDataTable : TypedDataTable<ABDocRightsRow>
		{
			protected ABDocRightsDataTable(SerializationInfo info, StreamingContext context) : base(info, context)
			{
			}

			/// <summary>
			/// No key is set, so unlike ABDocPrincipals there is no find-by-key lookup and the same
			/// item and principal may appear in several rows.
			/// </summary>
			public ABDocRightsDataTable() : base("ABDocRights")
			{
				AddColumn("DocID", typeof(long));
				AddColumn("PrincipalID", typeof(long));
				AddColumn("AccessRight", typeof(int));
				AddColumn("SortIndex", typeof(int));
			}
		}

		public class ABDocRightsRow : TypedDataRow
		{
			internal ABDocRightsRow(DataRowBuilder builder) : base(builder)
			{
			}

			public long DocID { get { return GetValue<long>("DocID"); } set { this["DocID"] = value; } }
			public long PrincipalID { get { return GetValue<long>("PrincipalID"); } set { this["PrincipalID"] = value; } }
			/// <summary>
			/// AccessRight and SortIndex pass 0 to GetValue as a fallback, while DocID and
			/// PrincipalID pass none.
			/// </summary>
			public int AccessRight { get { return GetValue<int>("AccessRight", 0); } set { this["AccessRight"] = value; } }
			public int SortIndex { get { return GetValue<int>("SortIndex", 0); } set { this["SortIndex"] = value; } }
		}

		[Serializable]
		public class ABCustomFieldsDataTable : TypedDataTable<ABCustomFieldsRow>
		{
			protected ABCustomFieldsDataTable(SerializationInfo info, StreamingContext context) : base(info, context)
			{
			}

			public ABCustomFieldsDataTable() : base("ABCustomFields")
			{
				AddColumn("DocID", typeof(long));
				AddColumn("FieldID", typeof(long));
				AddColumn("PrincipalID", typeof(long));
				AddColumn("StringValue", typeof(string));
				// IntValue is stored as a 64-bit long, and FloatValue below as a single-precision
				// float.
				AddColumn("IntValue", typeof(long));
				AddColumn("FloatValue", typeof(float));
				AddColumn("DateValue", typeof(DateTime));
				AddColumn("IsManualCalc", typeof(bool));
				AddColumn("PropertiesJSON", typeof(string));
				// With this three-column key, rows (7, 3, 0) and (7, 3, 12) can both exist for
				// item 7 and field 3, one per principal.
				SetKey("DocID", "FieldID", "PrincipalID");
			}

			public ABCustomFieldsRow FindByDocIDFieldIDPrincipalID(long docID, long fieldID, long principalID)
			{
				return FindByKey(docID, fieldID, principalID);
			}

			/// <summary>
			/// The value arguments are object so that a caller can pass DBNull.Value for an empty
			/// typed value; they follow the order of the first seven columns, leaving IsManualCalc
			/// and PropertiesJSON out.
			/// </summary>
			public ABCustomFieldsRow AddABCustomFieldsRow(long docID, long fieldID, long principalID, string stringValue, object intValue, object floatValue, object dateValue)
			{
				return AddTypedRow(docID, fieldID, principalID, stringValue, intValue, floatValue, dateValue);
			}
		}

		public class ABCustomFieldsRow : TypedDataRow
		{
			internal ABCustomFieldsRow(DataRowBuilder builder) : base(builder)
			{
			}

			public long DocID { get { return GetValue<long>("DocID"); } set { this["DocID"] = value; } }
			public long FieldID { get { return GetValue<long>("FieldID"); } set { this["FieldID"] = value; } }
			public long PrincipalID { get { return GetValue<long>("PrincipalID"); } set { this["PrincipalID"] = value; } }
			public string StringValue { get { return GetValue<string>("StringValue"); } set { this["StringValue"] = value; } }
			public long IntValue { get { return GetValue<long>("IntValue"); } set { this["IntValue"] = value; } }
			public float FloatValue { get { return GetValue<float>("FloatValue"); } set { this["FloatValue"] = value; } }
			public DateTime DateValue { get { return GetValue<DateTime>("DateValue"); } set { this["DateValue"] = value; } }
			/// <summary>
			/// These two getters pass a fallback (false, null); the value getters above pass none.
			/// </summary>
			public bool IsManualCalc { get { return GetValue<bool>("IsManualCalc", false); } set { this["IsManualCalc"] = value; } }
			public string PropertiesJSON { get { return GetValue<string>("PropertiesJSON", null); } set { this["PropertiesJSON"] = value; } }

			/// <summary>
			/// The IsXNull methods let a caller tell an empty value from a stored one before using
			/// the typed getter; the SetXNull methods empty a value by storing DBNull.Value.
			/// </summary>
			public bool IsStringValueNull() { return IsNull("StringValue"); }
			public bool IsIntValueNull() { return IsNull("IntValue"); }
			public bool IsFloatValueNull() { return IsNull("FloatValue"); }
			public bool IsDateValueNull() { return IsNull("DateValue"); }
			public void SetStringValueNull() { this["StringValue"] = DBNull.Value; }
			public void SetIntValueNull() { this["IntValue"] = DBNull.Value; }
			public void SetFloatValueNull() { this["FloatValue"] = DBNull.Value; }
			public void SetDateValueNull() { this["DateValue"] = DBNull.Value; }
		}

		[Serializable]
		public class V_DocParentsDataTable : TypedDataTable<V_DocParentsRow>
		{
			protected V_DocParentsDataTable(SerializationInfo info, StreamingContext context) : base(info, context)
			{
			}

			/// <summary>
			/// ParentDocType is a column here but has no typed property on the row, so it is read
			/// through the column indexer.
			/// </summary>
			public V_DocParentsDataTable() : base("V_DocParents")
			{
				AddColumn("DocID", typeof(long));
				AddColumn("ParentID", typeof(long));
				AddColumn("ParentDocType", typeof(int));
			}
		}

		public class V_DocParentsRow : TypedDataRow
		{
			internal V_DocParentsRow(DataRowBuilder builder) : base(builder)
			{
			}

			public long DocID { get { return GetValue<long>("DocID"); } set { this["DocID"] = value; } }
			public long ParentID { get { return GetValue<long>("ParentID"); } set { this["ParentID"] = value; } }
		}

		[Serializable]
		public class V_DocChildrenDataTable : TypedDataTable<V_DocChildrenRow>
		{
			protected V_DocChildrenDataTable(SerializationInfo info, StreamingContext context) : base(info, context)
			{
			}

			/// <summary>
			/// No key is set; Ordinal is the only column besides the ids that the row exposes, with
			/// 0 as its fallback.
			/// </summary>
			public V_DocChildrenDataTable() : base("V_DocChildren")
			{
				AddColumn("DocID", typeof(long));
				AddColumn("ChildID", typeof(long));
				AddColumn("ChildDocType", typeof(int));
				AddColumn("Ordinal", typeof(int));
			}
		}

		public class V_DocChildrenRow : TypedDataRow
		{
			internal V_DocChildrenRow(DataRowBuilder builder) : base(builder)
			{
			}

			public long DocID { get { return GetValue<long>("DocID"); } set { this["DocID"] = value; } }
			public long ChildID { get { return GetValue<long>("ChildID"); } set { this["ChildID"] = value; } }
			public int Ordinal { get { return GetValue<int>("Ordinal", 0); } set { this["Ordinal"] = value; } }
		}

		[Serializable]
		public class ABDocSettingsDataTable : TypedDataTable<ABDocSettingsRow>
		{
			protected ABDocSettingsDataTable(SerializationInfo info, StreamingContext context) : base(info, context)
			{
			}

			/// <summary>
			/// One row per item and user is not enforced here, since no key is set on this table.
			/// </summary>
			public ABDocSettingsDataTable() : base("ABDocSettings")
			{
				AddColumn("DocID", typeof(long));
				AddColumn("UserID", typeof(long));
				AddColumn("AccountID", typeof(long));
				AddColumn("NotifyModified", typeof(int));
				AddColumn("NotifyClosed", typeof(int));
				AddColumn("NotifyClosedByOtherRecipients", typeof(int));
				AddColumn("NotifyTypes", typeof(string));
				AddColumn("ScheduledTo", typeof(DateTime));
				AddColumn("IsDirty", typeof(bool));
			}
		}

		/// <summary>
		/// Declares no typed properties; columns of this row are read and written by name through
		/// the indexer.
		/// </summary>
		public class ABDocSettingsRow : TypedDataRow
		{
			internal ABDocSettingsRow(DataRowBuilder builder) : base(builder)
			{
			}
		}

		[Serializable]
		public class ABActivitiesDataTable : TypedDataTable<ABActivitiesRow>
		{
			protected ABActivitiesDataTable(SerializationInfo info, StreamingContext context) : base(info, context)
			{
			}

			public ABActivitiesDataTable() : base("ABActivities")
			{
				// Only the two id columns are declared for activities, and no key is set.
				AddColumn("DocID", typeof(long));
				AddColumn("ActivityID", typeof(long));
			}
		}

		public class ABActivitiesRow : TypedDataRow
		{
			internal ABActivitiesRow(DataRowBuilder builder) : base(builder)
			{
			}
		}

		[Serializable]
		public class ABAttachmentsDataTable : TypedDataTable<ABAttachmentsRow>
		{
			protected ABAttachmentsDataTable(SerializationInfo info, StreamingContext context) : base(info, context)
			{
			}

			public ABAttachmentsDataTable() : base("ABAttachments")
			{
				// Only the two id columns are declared for attachments, and no key is set.
				AddColumn("DocID", typeof(long));
				AddColumn("AttachID", typeof(long));
			}
		}

		public class ABAttachmentsRow : TypedDataRow
		{
			internal ABAttachmentsRow(DataRowBuilder builder) : base(builder)
			{
			}
		}

		[Serializable]
		public class ABTasksDataTable : TypedDataTable<ABTasksRow>
		{
			protected ABTasksDataTable(SerializationInfo info, StreamingContext context) : base(info, context)
			{
			}

			/// <summary>
			/// Holds a task's due dates per DocID, with no key set; rows of items that are not
			/// tasks are simply absent.
			/// </summary>
			public ABTasksDataTable() : base("ABTasks")
			{
				AddColumn("DocID", typeof(long));
				AddColumn("DueDate", typeof(DateTime));
				AddColumn("OriginalDueDate", typeof(DateTime));
			}
		}

		public class ABTasksRow : TypedDataRow
		{
			internal ABTasksRow(DataRowBuilder builder) : base(builder)
			{
			}
		}

		[Serializable]
		public class ABMeetingsDataTable : TypedDataTable<ABMeetingsRow>
		{
			protected ABMeetingsDataTable(SerializationInfo info, StreamingContext context) : base(info, context)
			{
			}

			/// <summary>
			/// Holds a meeting's dates, minute taker and texts per DocID, with no key set.
			/// </summary>
			public ABMeetingsDataTable() : base("ABMeetings")
			{
				AddColumn("DocID", typeof(long));
				AddColumn("DueDate", typeof(DateTime));
				AddColumn("EndDate", typeof(DateTime));
				AddColumn("MinutedBy", typeof(long));
				AddColumn("Agenda", typeof(string));
				AddColumn("Scratchpad", typeof(string));
			}
		}

		public class ABMeetingsRow : TypedDataRow
		{
			internal ABMeetingsRow(DataRowBuilder builder) : base(builder)
			{
			}
		}
	}
}
