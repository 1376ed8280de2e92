/*
 * Holds one template and everything tied to it in twelve typed tables inside a single serializable
 * DataSet. InitTables builds every table and five relations, and these are looked up by name
 * strings from several places: the typed table accessors, the row navigation methods and the XML
 * deserialization path all depend on those names matching. Rows are created with each table's
 * New...Row method or its Add...Row overloads. Related rows are reached through GetChildRows and
 * GetParentRow over the relations, while tables without a relation are joined by comparing ID
 * values. Two template-wide flags live as text in ExtendedProperties and are read back through
 * GetProperty.
 */
using System;
using System.Data;
using System.Runtime.Serialization;
using SelraNia.Common.DataSets;

namespace SelraNia.Common.ClientDataSets
{
	/// <summary>A template as the client receives and sends it: the template row, the principals it refers to, its rights, fields (with rights, properties, lookup values and defaults), attachments and best practices. Filled by DataUtil.GetClientTemplateDataSet.</summary>
	[Serializable]
	public partial class CTemplateDataset : DataSet
	{
		/// <summary>
		/// Builds the full schema of tables and relations, so a new instance has empty tables but
		/// the same relations a dataset restored on the XML path gets.
		/// </summary>
		public CTemplateDataset()
		{
			InitTables();
		}

		/// <summary>
		/// Serialization constructor. Passing false as the last base argument tells DataSet not to
		/// build a schema from the payload itself, so on the XML path this constructor builds the
		/// schema and then pulls the data into it.
		/// </summary>
		protected CTemplateDataset(SerializationInfo info, StreamingContext context) : base(info, context, false)
		{
			// When the payload was written in binary form the constructor stops here, so
			// InitTables, GetSerializationData and the extended-property restore below do not run.
			if (IsBinarySerialized(info, context))
				return;
			// InitTables must run before GetSerializationData, because the data is read into the
			// tables that exist at that moment; reversing the two calls would leave no typed
			// tables or relations for the data to land in.
			InitTables();
			GetSerializationData(info, context);
			// Runs last, after the tables are loaded. If neither extended-property key is present
			// afterwards, FullLifeCycle reads true and IdNameFieldsDefaults reads null, which are
			// the GetProperty defaults.
			TypedDataSetSerialization.RestoreExtendedProperties(this, info);
		}

		/// <summary>
		/// Adds the twelve tables first and the five relations after them. The relations take
		/// column objects through the typed accessors, which look tables up by name, so they cannot
		/// be built before the tables exist. Every relation is created with createConstraints
		/// false, so no unique or foreign-key constraint is added: a child row whose key matches no
		/// parent row is accepted and simply has no parent.
		/// </summary>
		private void InitTables()
		{
			// DataSetName is the name DataSet uses for its root element when it is written as XML.
			DataSetName = "CTemplateDataset";
			Tables.Add(new TemplateDataTable());
			Tables.Add(new PrincipalsDataTable());
			Tables.Add(new TemplateRightsDataTable());
			Tables.Add(new FieldsDataTable());
			Tables.Add(new FieldRightsDataTable());
			Tables.Add(new FieldPropertiesDataTable());
			Tables.Add(new LookupValuesDataTable());
			Tables.Add(new FieldsDefaultsDataTable());
			Tables.Add(new TemplateAttachmentsDataTable());
			Tables.Add(new TemplateBestPracticeDataTable());
			Tables.Add(new BestPracticeActionsDataTable());
			Tables.Add(new BestPracticeParamsDataTable());
			// FieldProperties and FieldRights rows belong to a field through equal FieldID values.
			// FieldsRow.GetFieldPropertiesRows and GetFieldRightsRows walk these two relations.
			Relations.Add(new DataRelation("FK_Fields_FieldProperties", Fields.FieldIDColumn, FieldProperties.FieldIDColumn, false));
			Relations.Add(new DataRelation("FK_Fields_FieldRights", Fields.FieldIDColumn, FieldRights.FieldIDColumn, false));
			// Self-relation on Fields. A field whose LookupParentID holds another field's FieldID
			// is a child of that field. For example, field 7 with LookupParentID 3 is returned by
			// GetChildFieldsRows on field 3, and its FieldsRowParent is field 3. A null
			// LookupParentID gives no parent.
			Relations.Add(new DataRelation("FK_Fields_Fields", Fields.FieldIDColumn, Fields.LookupParentIDColumn, false));
			// Same self-relation pattern for lookup values: a value's ParentLookupID points at
			// another value's LookupID.
			Relations.Add(new DataRelation("FK_LookupValues_LookupValues", LookupValues.LookupIDColumn, LookupValues.ParentLookupIDColumn, false));
			// Actions belong to a best practice through PracticeID. No relation is added for
			// Principals, TemplateRights, LookupValues.FieldID, FieldsDefaults,
			// TemplateAttachments or BestPracticeParams, so those rows are matched to others by
			// comparing ID or ActionGUID values directly.
			Relations.Add(new DataRelation("FK_TemplateBestPractice_BestPracticeActions", TemplateBestPractice.PracticeIDColumn, BestPracticeActions.PracticeIDColumn, false));
		}

		/// <summary>
		/// Each accessor looks its table up by the name passed to that table's constructor.
		/// DataTableCollection returns null for an unknown name, so renaming a table in one place
		/// but not the other makes the accessor return null instead of failing.
		/// </summary>
		public TemplateDataTable Template
		{
			get { return (TemplateDataTable)Tables["Template"]; }
		}

		public PrincipalsDataTable Principals
		{
			get { return (PrincipalsDataTable)Tables["Principals"]; }
		}

		public TemplateRightsDataTable TemplateRights
		{
			get { return (TemplateRightsDataTable)Tables["TemplateRights"]; }
		}

		public FieldsDataTable Fields
		{
			get { return (FieldsDataTable)Tables["Fields"]; }
		}

		public FieldRightsDataTable FieldRights
		{
			get { return (FieldRightsDataTable)Tables["FieldRights"]; }
		}

		public FieldPropertiesDataTable FieldProperties
		{
			get { return (FieldPropertiesDataTable)Tables["FieldProperties"]; }
		}

		public LookupValuesDataTable LookupValues
		{
			get { return (LookupValuesDataTable)Tables["LookupValues"]; }
		}

		public FieldsDefaultsDataTable FieldsDefaults
		{
			get { return (FieldsDefaultsDataTable)Tables["FieldsDefaults"]; }
		}

		public TemplateAttachmentsDataTable TemplateAttachments
		{
			get { return (TemplateAttachmentsDataTable)Tables["TemplateAttachments"]; }
		}

		public TemplateBestPracticeDataTable TemplateBestPractice
		{
			get { return (TemplateBestPracticeDataTable)Tables["TemplateBestPractice"]; }
		}

		public BestPracticeActionsDataTable BestPracticeActions
		{
			get { return (BestPracticeActionsDataTable)Tables["BestPracticeActions"]; }
		}

		public BestPracticeParamsDataTable BestPracticeParams
		{
			get { return (BestPracticeParamsDataTable)Tables["BestPracticeParams"]; }
		}

		/// <summary>
		/// Holds one row per template, keyed on TemplateID. Unlike most tables here, it has no Add
		/// overload that takes column values. Rows are built with NewTemplateRow, filled through
		/// the row properties, then added with AddTemplateRow.
		/// </summary>
		[Serializable]
		public class TemplateDataTable : TypedDataTable<TemplateRow>
		{
			protected TemplateDataTable(SerializationInfo info, StreamingContext context) : base(info, context)
			{
			}

			/// <summary>
			/// The columns are added in this order, which sets the order of each row's item array.
			/// </summary>
			public TemplateDataTable() : base("Template")
			{
				AddColumn("TemplateID", typeof(long));
				AddColumn("Name", typeof(string));
				AddColumn("Description", typeof(string));
				AddColumn("DocType", typeof(int));
				AddColumn("TStamp", typeof(int));
				AddColumn("CreatedOn", typeof(DateTime));
				AddColumn("CreatedBy", typeof(long));
				AddColumn("OwnerID", typeof(long));
				AddColumn("CreatorForm", typeof(string));
				AddColumn("RecipientForm", typeof(string));
				AddColumn("IsRightToLeft", typeof(bool));
				AddColumn("Disabled", typeof(bool));
				AddColumn("IsAdmin", typeof(bool));
				AddColumn("IsRegular", typeof(bool));
				AddColumn("TaskTo", typeof(string));
				AddColumn("TaskCC", typeof(string));
				AddColumn("DecisionTo", typeof(string));
				AddColumn("DecisionCC", typeof(string));
				AddColumn("MeetingParticipants", typeof(string));
				AddColumn("MeetingAbsents", typeof(string));
				AddColumn("MeetingDistribution", typeof(string));
				AddColumn("DefaultSubject", typeof(string));
				AddColumn("DefaultDescription", typeof(string));
				AddColumn("HasDueDate", typeof(bool));
				AddColumn("DefaultDuration", typeof(int));
				AddColumn("AllowReject", typeof(bool));
				AddColumn("AllowSkipPendingApproval", typeof(bool));
				AddColumn("AllowForward", typeof(bool));
				AddColumn("AllowModifyCCList", typeof(bool));
				AddColumn("MeetingTemplate", typeof(bool));
				AddColumn("IsFavorite", typeof(bool));
				AddColumn("RequireResponseOnComplete", typeof(bool));
				AddColumn("IsParentItem", typeof(bool));
				AddColumn("IsCorrespondence", typeof(bool));
				AddColumn("IsRecurrent", typeof(bool));
				AddColumn("RecurrenceRunTime", typeof(DateTime));
				AddColumn("RecurrenceDuration", typeof(int));
				AddColumn("RecurrenceSubTypeID", typeof(long));
				AddColumn("HasDescription", typeof(bool));
				AddColumn("CanUse", typeof(bool));
				SetKey("TemplateID");
			}

			/// <summary>
			/// Only these two columns get typed accessors; the other columns are reached by name
			/// through Columns.
			/// </summary>
			public DataColumn NameColumn { get { return Columns["Name"]; } }
			public DataColumn TStampColumn { get { return Columns["TStamp"]; } }

			/// <summary>
			/// Rows.Add accepts a row made by this table's NewRow that has not been added yet. If
			/// the row already belongs to this table or another table, DataRowCollection throws.
			/// </summary>
			public void AddTemplateRow(TemplateRow row)
			{
				Rows.Add(row);
			}

			/// <summary>
			/// Returns a detached row with this table's columns. The row is not in Rows until
			/// AddTemplateRow is called.
			/// </summary>
			public TemplateRow NewTemplateRow()
			{
				return (TemplateRow)NewRow();
			}

			/// <summary>
			/// DataRowCollection.Remove drops the row at once instead of marking it Deleted. As a
			/// result, the removal does not appear as a deleted row in change tracking or in a
			/// later GetChanges.
			/// </summary>
			public void RemoveTemplateRow(TemplateRow row)
			{
				Rows.Remove(row);
			}

			/// <summary>
			/// Hands the ID to the base FindByKey as the single key value for the column named in
			/// SetKey.
			/// </summary>
			public TemplateRow FindByTemplateID(long templateID)
			{
				return FindByKey(templateID);
			}
		}

		/// <summary>
		/// Typed view over one template row. Each property reads through GetValue using the column
		/// name and writes through the row indexer, so a property and its column must share the
		/// same name string. String getters pass null as their fallback argument.
		/// </summary>
		public class TemplateRow : TypedDataRow
		{
			/// <summary>
			/// Only the DataTable machinery supplies a DataRowBuilder, so rows are obtained through
			/// NewTemplateRow and are not constructed directly.
			/// </summary>
			internal TemplateRow(DataRowBuilder builder) : base(builder)
			{
			}

			public long TemplateID { get { return GetValue<long>("TemplateID"); } set { this["TemplateID"] = value; } }

			public string Name { get { return GetValue<string>("Name", null); } set { this["Name"] = value; } }
			public bool IsNameNull() { return IsNull("Name"); }

			public string Description { get { return GetValue<string>("Description", null); } set { this["Description"] = value; } }
			public bool IsDescriptionNull() { return IsNull("Description"); }

			public int DocType { get { return GetValue<int>("DocType"); } set { this["DocType"] = value; } }
			public bool IsDocTypeNull() { return IsNull("DocType"); }

			public int TStamp { get { return GetValue<int>("TStamp"); } set { this["TStamp"] = value; } }

			public DateTime CreatedOn { get { return GetValue<DateTime>("CreatedOn"); } set { this["CreatedOn"] = value; } }

			public long CreatedBy { get { return GetValue<long>("CreatedBy"); } set { this["CreatedBy"] = value; } }

			public long OwnerID { get { return GetValue<long>("OwnerID"); } set { this["OwnerID"] = value; } }
			public bool IsOwnerIDNull() { return IsNull("OwnerID"); }

			public string CreatorForm { get { return GetValue<string>("CreatorForm", null); } set { this["CreatorForm"] = value; } }

			public string RecipientForm { get { return GetValue<string>("RecipientForm", null); } set { this["RecipientForm"] = value; } }

			/// <summary>
			/// Boolean, numeric and date getters pass no fallback to GetValue. Where a matching
			/// Is...Null method exists, as IsIsRightToLeftNull does here, call it before reading
			/// the value.
			/// </summary>
			public bool IsRightToLeft { get { return GetValue<bool>("IsRightToLeft"); } set { this["IsRightToLeft"] = value; } }
			public bool IsIsRightToLeftNull() { return IsNull("IsRightToLeft"); }

			public bool Disabled { get { return GetValue<bool>("Disabled"); } set { this["Disabled"] = value; } }
			public bool IsDisabledNull() { return IsNull("Disabled"); }

			public bool IsAdmin { get { return GetValue<bool>("IsAdmin"); } set { this["IsAdmin"] = value; } }

			public bool IsRegular { get { return GetValue<bool>("IsRegular"); } set { this["IsRegular"] = value; } }

			/// <summary>
			/// TaskTo, TaskCC, DecisionTo, DecisionCC and the three Meeting columns are plain
			/// strings; nothing in this class splits or parses them.
			/// </summary>
			public string TaskTo { get { return GetValue<string>("TaskTo", null); } set { this["TaskTo"] = value; } }

			public string TaskCC { get { return GetValue<string>("TaskCC", null); } set { this["TaskCC"] = value; } }

			public string DecisionTo { get { return GetValue<string>("DecisionTo", null); } set { this["DecisionTo"] = value; } }

			public string DecisionCC { get { return GetValue<string>("DecisionCC", null); } set { this["DecisionCC"] = value; } }

			public string MeetingParticipants { get { return GetValue<string>("MeetingParticipants", null); } set { this["MeetingParticipants"] = value; } }

			public string MeetingAbsents { get { return GetValue<string>("MeetingAbsents", null); } set { this["MeetingAbsents"] = value; } }

			public string MeetingDistribution { get { return GetValue<string>("MeetingDistribution", null); } set { this["MeetingDistribution"] = value; } }

			public string DefaultSubject { get { return GetValue<string>("DefaultSubject", null); } set { this["DefaultSubject"] = value; } }

			public string DefaultDescription { get { return GetValue<string>("DefaultDescription", null); } set { this["DefaultDescription"] = value; } }

			public bool HasDueDate { get { return GetValue<bool>("HasDueDate"); } set { this["HasDueDate"] = value; } }

			public int DefaultDuration { get { return GetValue<int>("DefaultDuration"); } set { this["DefaultDuration"] = value; } }

			public bool AllowReject { get { return GetValue<bool>("AllowReject"); } set { this["AllowReject"] = value; } }

			public bool AllowSkipPendingApproval { get { return GetValue<bool>("AllowSkipPendingApproval"); } set { this["AllowSkipPendingApproval"] = value; } }

			public bool AllowForward { get { return GetValue<bool>("AllowForward"); } set { this["AllowForward"] = value; } }

			public bool AllowModifyCCList { get { return GetValue<bool>("AllowModifyCCList"); } set { this["AllowModifyCCList"] = value; } }

			public bool MeetingTemplate { get { return GetValue<bool>("MeetingTemplate"); } set { this["MeetingTemplate"] = value; } }

			public bool IsFavorite { get { return GetValue<bool>("IsFavorite"); } set { this["IsFavorite"] = value; } }

			public bool RequireResponseOnComplete { get { return GetValue<bool>("RequireResponseOnComplete"); } set { this["RequireResponseOnComplete"] = value; } }
			public bool IsRequireResponseOnCompleteNull() { return IsNull("RequireResponseOnComplete"); }

			public bool IsParentItem { get { return GetValue<bool>("IsParentItem"); } set { this["IsParentItem"] = value; } }
			public bool IsIsParentItemNull() { return IsNull("IsParentItem"); }

			public bool IsCorrespondence { get { return GetValue<bool>("IsCorrespondence"); } set { this["IsCorrespondence"] = value; } }
			public bool IsIsCorrespondenceNull() { return IsNull("IsCorrespondence"); }

			public bool IsRecurrent { get { return GetValue<bool>("IsRecurrent"); } set { this["IsRecurrent"] = value; } }
			public bool IsIsRecurrentNull() { return IsNull("IsRecurrent"); }

			/// <summary>
			/// RecurrenceRunTime, RecurrenceDuration and RecurrenceSubTypeID each have their own
			/// null check, so each can be tested separately from IsRecurrent.
			/// </summary>
			public DateTime RecurrenceRunTime { get { return GetValue<DateTime>("RecurrenceRunTime"); } set { this["RecurrenceRunTime"] = value; } }
			public bool IsRecurrenceRunTimeNull() { return IsNull("RecurrenceRunTime"); }

			public int RecurrenceDuration { get { return GetValue<int>("RecurrenceDuration"); } set { this["RecurrenceDuration"] = value; } }
			public bool IsRecurrenceDurationNull() { return IsNull("RecurrenceDuration"); }

			public long RecurrenceSubTypeID { get { return GetValue<long>("RecurrenceSubTypeID"); } set { this["RecurrenceSubTypeID"] = value; } }
			public bool IsRecurrenceSubTypeIDNull() { return IsNull("RecurrenceSubTypeID"); }

			public bool HasDescription { get { return GetValue<bool>("HasDescription"); } set { this["HasDescription"] = value; } }

			public bool CanUse { get { return GetValue<bool>("CanUse"); } set { this["CanUse"] = value; } }
		}

		/// <summary>
		/// Holds the principals the template refers to, keyed on PrincipalID. TemplateRights and
		/// FieldRights rows carry a PrincipalID but are joined to this table only by value, because
		/// no relation links them.
		/// </summary>
		[Serializable]
		public class PrincipalsDataTable : TypedDataTable<PrincipalsRow>
		{
			protected PrincipalsDataTable(SerializationInfo info, StreamingContext context) : base(info, context)
			{
			}

			public PrincipalsDataTable() : base("Principals")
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

			/// <summary>
			/// In this value overload, the arguments are listed in the order the constructor adds
			/// the columns. When a column is added or moved, keep this call in step with the
			/// constructor.
			/// </summary>
			public PrincipalsRow AddPrincipalsRow(long principalID, int tStamp, string principalName, int principalType, string jobTitle, string department, string email)
			{
				return AddTypedRow(principalID, tStamp, principalName, principalType, jobTitle, department, email);
			}

			public void AddPrincipalsRow(PrincipalsRow row)
			{
				Rows.Add(row);
			}

			public PrincipalsRow NewPrincipalsRow()
			{
				return (PrincipalsRow)NewRow();
			}

			public void RemovePrincipalsRow(PrincipalsRow row)
			{
				Rows.Remove(row);
			}

			public PrincipalsRow FindByPrincipalID(long principalID)
			{
				return FindByKey(principalID);
			}
		}

		public class PrincipalsRow : TypedDataRow
		{
			internal PrincipalsRow(DataRowBuilder builder) : base(builder)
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

		/// <summary>
		/// Holds rights on the template itself: a PrincipalID and an int Right, keyed on
		/// PrincipalID alone. FieldRights, by contrast, makes no SetKey call.
		/// </summary>
		[Serializable]
		public class TemplateRightsDataTable : TypedDataTable<TemplateRightsRow>
		{
			protected TemplateRightsDataTable(SerializationInfo info, StreamingContext context) : base(info, context)
			{
			}

			public TemplateRightsDataTable() : base("TemplateRights")
			{
				AddColumn("PrincipalID", typeof(long));
				AddColumn("Right", typeof(int));
				SetKey("PrincipalID");
			}

			public DataColumn PrincipalIDColumn { get { return Columns["PrincipalID"]; } }
			public DataColumn RightColumn { get { return Columns["Right"]; } }

			/// <summary>
			/// The arguments follow the constructor's column order: PrincipalID first, then Right.
			/// </summary>
			public TemplateRightsRow AddTemplateRightsRow(long principalID, int right)
			{
				return AddTypedRow(principalID, right);
			}

			public void AddTemplateRightsRow(TemplateRightsRow row)
			{
				Rows.Add(row);
			}

			public TemplateRightsRow NewTemplateRightsRow()
			{
				return (TemplateRightsRow)NewRow();
			}

			public void RemoveTemplateRightsRow(TemplateRightsRow row)
			{
				Rows.Remove(row);
			}

			public TemplateRightsRow FindByPrincipalID(long principalID)
			{
				return FindByKey(principalID);
			}
		}

		public class TemplateRightsRow : TypedDataRow
		{
			internal TemplateRightsRow(DataRowBuilder builder) : base(builder)
			{
			}

			public long PrincipalID { get { return GetValue<long>("PrincipalID"); } set { this["PrincipalID"] = value; } }

			public int Right { get { return GetValue<int>("Right"); } set { this["Right"] = value; } }
			public bool IsRightNull() { return IsNull("Right"); }
		}

		/// <summary>
		/// Holds the template's fields, keyed on FieldID. FieldID is the parent column of three
		/// relations, so changing a FieldID changes which rows the navigation methods find. Because
		/// the relations carry no constraints, child rows are not updated along with it.
		/// </summary>
		[Serializable]
		public class FieldsDataTable : TypedDataTable<FieldsRow>
		{
			protected FieldsDataTable(SerializationInfo info, StreamingContext context) : base(info, context)
			{
			}

			/// <summary>
			/// CanView, CanEdit, HasAccess and IsReadOnly are plain bool columns on the field row.
			/// They sit beside the separate FieldRights table, and nothing in this class keeps the
			/// two in agreement.
			/// </summary>
			public FieldsDataTable() : base("Fields")
			{
				AddColumn("FieldID", typeof(long));
				AddColumn("Name", typeof(string));
				AddColumn("Description", typeof(string));
				AddColumn("TStamp", typeof(int));
				AddColumn("CreatedOn", typeof(DateTime));
				AddColumn("CreatedBy", typeof(long));
				AddColumn("OwnerID", typeof(long));
				AddColumn("Properties", typeof(string));
				AddColumn("DataType", typeof(int));
				AddColumn("IsPrivate", typeof(bool));
				AddColumn("IsKey", typeof(int));
				AddColumn("LookupParentID", typeof(long));
				// SortIndex is a float, while LookupValues.SortOrder is an int. Neither table
				// sorts its rows by these columns here, so ordering is up to the caller.
				AddColumn("SortIndex", typeof(float));
				AddColumn("Required", typeof(bool));
				AddColumn("Usage", typeof(int));
				AddColumn("Enabled", typeof(bool));
				AddColumn("CanView", typeof(bool));
				AddColumn("CanEdit", typeof(bool));
				AddColumn("HasAccess", typeof(bool));
				AddColumn("IsInfluencing", typeof(bool));
				AddColumn("IsNumerator", typeof(bool));
				AddColumn("IsReadOnly", typeof(bool));
				AddColumn("Extra", typeof(string));
				AddColumn("Format", typeof(string));
				SetKey("FieldID");
			}

			/// <summary>
			/// InitTables also uses these accessors to build the relations, so FieldIDColumn and
			/// LookupParentIDColumn must keep returning the columns the relations are built on.
			/// </summary>
			public DataColumn FieldIDColumn { get { return Columns["FieldID"]; } }
			public DataColumn NameColumn { get { return Columns["Name"]; } }
			public DataColumn TStampColumn { get { return Columns["TStamp"]; } }
			public DataColumn IsKeyColumn { get { return Columns["IsKey"]; } }
			public DataColumn LookupParentIDColumn { get { return Columns["LookupParentID"]; } }
			public DataColumn SortIndexColumn { get { return Columns["SortIndex"]; } }
			public DataColumn RequiredColumn { get { return Columns["Required"]; } }
			public DataColumn UsageColumn { get { return Columns["Usage"]; } }
			public DataColumn EnabledColumn { get { return Columns["Enabled"]; } }
			public DataColumn IsInfluencingColumn { get { return Columns["IsInfluencing"]; } }

			public void AddFieldsRow(FieldsRow row)
			{
				Rows.Add(row);
			}

			public FieldsRow NewFieldsRow()
			{
				return (FieldsRow)NewRow();
			}

			public void RemoveFieldsRow(FieldsRow row)
			{
				Rows.Remove(row);
			}

			public FieldsRow FindByFieldID(long fieldID)
			{
				return FindByKey(fieldID);
			}
		}

		/// <summary>
		/// Typed view of a field row, plus navigation over the three relations that use FieldID.
		/// </summary>
		public class FieldsRow : TypedDataRow
		{
			internal FieldsRow(DataRowBuilder builder) : base(builder)
			{
			}

			public long FieldID { get { return GetValue<long>("FieldID"); } set { this["FieldID"] = value; } }

			public string Name { get { return GetValue<string>("Name", null); } set { this["Name"] = value; } }
			public bool IsNameNull() { return IsNull("Name"); }

			public string Description { get { return GetValue<string>("Description", null); } set { this["Description"] = value; } }
			public bool IsDescriptionNull() { return IsNull("Description"); }

			public int TStamp { get { return GetValue<int>("TStamp"); } set { this["TStamp"] = value; } }

			public DateTime CreatedOn { get { return GetValue<DateTime>("CreatedOn"); } set { this["CreatedOn"] = value; } }

			public long CreatedBy { get { return GetValue<long>("CreatedBy"); } set { this["CreatedBy"] = value; } }

			public long OwnerID { get { return GetValue<long>("OwnerID"); } set { this["OwnerID"] = value; } }
			public bool IsOwnerIDNull() { return IsNull("OwnerID"); }

			public string Properties { get { return GetValue<string>("Properties", null); } set { this["Properties"] = value; } }

			public int DataType { get { return GetValue<int>("DataType"); } set { this["DataType"] = value; } }

			public bool IsPrivate { get { return GetValue<bool>("IsPrivate"); } set { this["IsPrivate"] = value; } }
			public bool IsIsPrivateNull() { return IsNull("IsPrivate"); }

			public int IsKey { get { return GetValue<int>("IsKey"); } set { this["IsKey"] = value; } }
			public bool IsIsKeyNull() { return IsNull("IsKey"); }

			public long LookupParentID { get { return GetValue<long>("LookupParentID"); } set { this["LookupParentID"] = value; } }
			public bool IsLookupParentIDNull() { return IsNull("LookupParentID"); }

			public float SortIndex { get { return GetValue<float>("SortIndex"); } set { this["SortIndex"] = value; } }

			public bool Required { get { return GetValue<bool>("Required"); } set { this["Required"] = value; } }
			public bool IsRequiredNull() { return IsNull("Required"); }

			public int Usage { get { return GetValue<int>("Usage"); } set { this["Usage"] = value; } }

			public bool Enabled { get { return GetValue<bool>("Enabled"); } set { this["Enabled"] = value; } }
			public bool IsEnabledNull() { return IsNull("Enabled"); }

			public bool CanView { get { return GetValue<bool>("CanView"); } set { this["CanView"] = value; } }

			public bool CanEdit { get { return GetValue<bool>("CanEdit"); } set { this["CanEdit"] = value; } }

			public bool HasAccess { get { return GetValue<bool>("HasAccess"); } set { this["HasAccess"] = value; } }

			public bool IsInfluencing { get { return GetValue<bool>("IsInfluencing"); } set { this["IsInfluencing"] = value; } }
			public bool IsIsInfluencingNull() { return IsNull("IsInfluencing"); }

			public bool IsNumerator { get { return GetValue<bool>("IsNumerator"); } set { this["IsNumerator"] = value; } }

			public bool IsReadOnly { get { return GetValue<bool>("IsReadOnly"); } set { this["IsReadOnly"] = value; } }

			public string Extra { get { return GetValue<string>("Extra", null); } set { this["Extra"] = value; } }

			public string Format { get { return GetValue<string>("Format", null); } set { this["Format"] = value; } }

			/// <summary>
			/// Returns the FieldProperties rows whose FieldID equals this row's FieldID, as an
			/// array that is empty when there are none. GetChildRows yields plain DataRow values,
			/// so each one is cast; the cast relies on the FieldProperties table creating
			/// FieldPropertiesRow instances.
			/// </summary>
			public FieldPropertiesRow[] GetFieldPropertiesRows()
			{
				return Array.ConvertAll(GetChildRows("FK_Fields_FieldProperties"), r => (FieldPropertiesRow)r);
			}

			public FieldRightsRow[] GetFieldRightsRows()
			{
				return Array.ConvertAll(GetChildRows("FK_Fields_FieldRights"), r => (FieldRightsRow)r);
			}

			/// <summary>
			/// Walks FK_Fields_Fields downward and returns the fields whose LookupParentID equals
			/// this row's FieldID.
			/// </summary>
			public FieldsRow[] GetChildFieldsRows()
			{
				return Array.ConvertAll(GetChildRows("FK_Fields_Fields"), r => (FieldsRow)r);
			}

			/// <summary>
			/// Reaches the parent through the same self-relation. The getter returns null when
			/// LookupParentID is null or names a FieldID that is not in the table. The setter
			/// copies the given row's FieldID into LookupParentID, and passing null sets it to
			/// DBNull. The setter reads Table.DataSet, so it works only while the table belongs to
			/// a dataset holding the relation.
			/// </summary>
			public FieldsRow FieldsRowParent
			{
				get { return (FieldsRow)GetParentRow("FK_Fields_Fields"); }
				set { SetParentRow(value, Table.DataSet.Relations["FK_Fields_Fields"]); }
			}
		}

		/// <summary>
		/// Holds per-field rights: FieldID, PrincipalID and Right. There is no SetKey call and no
		/// Find method here. Rows for a field are reached through FieldsRow.GetFieldRightsRows or
		/// by scanning the table.
		/// </summary>
		[Serializable]
		public class FieldRightsDataTable : TypedDataTable<FieldRightsRow>
		{
			protected FieldRightsDataTable(SerializationInfo info, StreamingContext context) : base(info, context)
			{
			}

			public FieldRightsDataTable() : base("FieldRights")
			{
				AddColumn("FieldID", typeof(long));
				AddColumn("PrincipalID", typeof(long));
				AddColumn("Right", typeof(int));
			}

			public DataColumn FieldIDColumn { get { return Columns["FieldID"]; } }
			public DataColumn PrincipalIDColumn { get { return Columns["PrincipalID"]; } }
			public DataColumn RightColumn { get { return Columns["Right"]; } }

			/// <summary>
			/// The row goes straight into the table. Because the relation has no constraint, a
			/// FieldID that matches no field is still accepted.
			/// </summary>
			public FieldRightsRow AddFieldRightsRow(long fieldID, long principalID, int right)
			{
				return AddTypedRow(fieldID, principalID, right);
			}

			public void AddFieldRightsRow(FieldRightsRow row)
			{
				Rows.Add(row);
			}

			public FieldRightsRow NewFieldRightsRow()
			{
				return (FieldRightsRow)NewRow();
			}

			public void RemoveFieldRightsRow(FieldRightsRow row)
			{
				Rows.Remove(row);
			}
		}

		public class FieldRightsRow : TypedDataRow
		{
			internal FieldRightsRow(DataRowBuilder builder) : base(builder)
			{
			}

			public long FieldID { get { return GetValue<long>("FieldID"); } set { this["FieldID"] = value; } }

			public long PrincipalID { get { return GetValue<long>("PrincipalID"); } set { this["PrincipalID"] = value; } }

			public int Right { get { return GetValue<int>("Right"); } set { this["Right"] = value; } }
			public bool IsRightNull() { return IsNull("Right"); }

			/// <summary>
			/// Returns the parent field through FK_Fields_FieldRights, or null when no field in the
			/// table has this FieldID.
			/// </summary>
			public FieldsRow FieldsRow
			{
				get { return (FieldsRow)GetParentRow("FK_Fields_FieldRights"); }
				set { SetParentRow(value, Table.DataSet.Relations["FK_Fields_FieldRights"]); }
			}
		}

		/// <summary>
		/// Holds key/value string pairs per field. This table has no SetKey call, so several rows
		/// may share the same FieldID and Key.
		/// </summary>
		[Serializable]
		public class FieldPropertiesDataTable : TypedDataTable<FieldPropertiesRow>
		{
			protected FieldPropertiesDataTable(SerializationInfo info, StreamingContext context) : base(info, context)
			{
			}

			public FieldPropertiesDataTable() : base("FieldProperties")
			{
				AddColumn("FieldID", typeof(long));
				AddColumn("Key", typeof(string));
				AddColumn("Value", typeof(string));
			}

			public DataColumn FieldIDColumn { get { return Columns["FieldID"]; } }
			public DataColumn KeyColumn { get { return Columns["Key"]; } }
			public DataColumn ValueColumn { get { return Columns["Value"]; } }

			public FieldPropertiesRow AddFieldPropertiesRow(long fieldID, string key, string @value)
			{
				return AddTypedRow(fieldID, key, @value);
			}

			public void AddFieldPropertiesRow(FieldPropertiesRow row)
			{
				Rows.Add(row);
			}

			public FieldPropertiesRow NewFieldPropertiesRow()
			{
				return (FieldPropertiesRow)NewRow();
			}

			public void RemoveFieldPropertiesRow(FieldPropertiesRow row)
			{
				Rows.Remove(row);
			}
		}

		public class FieldPropertiesRow : TypedDataRow
		{
			internal FieldPropertiesRow(DataRowBuilder builder) : base(builder)
			{
			}

			public long FieldID { get { return GetValue<long>("FieldID"); } set { this["FieldID"] = value; } }

			public string Key { get { return GetValue<string>("Key", null); } set { this["Key"] = value; } }

			public string Value { get { return GetValue<string>("Value", null); } set { this["Value"] = value; } }

			/// <summary>
			/// Returns the owning field through FK_Fields_FieldProperties. Setting it copies that
			/// field's FieldID into this row.
			/// </summary>
			public FieldsRow FieldsRow
			{
				get { return (FieldsRow)GetParentRow("FK_Fields_FieldProperties"); }
				set { SetParentRow(value, Table.DataSet.Relations["FK_Fields_FieldProperties"]); }
			}
		}

		/// <summary>
		/// Holds lookup values keyed on LookupID. FieldID ties a value to its field only by value,
		/// since there is no relation. ParentLookupID forms a tree through the self-relation: for
		/// example, value 12 with ParentLookupID 5 is a child of value 5.
		/// </summary>
		[Serializable]
		public class LookupValuesDataTable : TypedDataTable<LookupValuesRow>
		{
			protected LookupValuesDataTable(SerializationInfo info, StreamingContext context) : base(info, context)
			{
			}

			public LookupValuesDataTable() : base("LookupValues")
			{
				AddColumn("LookupID", typeof(long));
				AddColumn("FieldID", typeof(long));
				AddColumn("SortOrder", typeof(int));
				AddColumn("ExternalSourceKey", typeof(string));
				AddColumn("Value", typeof(string));
				AddColumn("ParentLookupID", typeof(long));
				AddColumn("Enabled", typeof(bool));
				AddColumn("IsDefault", typeof(bool));
				SetKey("LookupID");
			}

			public DataColumn LookupIDColumn { get { return Columns["LookupID"]; } }
			public DataColumn FieldIDColumn { get { return Columns["FieldID"]; } }
			public DataColumn SortOrderColumn { get { return Columns["SortOrder"]; } }
			public DataColumn ValueColumn { get { return Columns["Value"]; } }
			public DataColumn ParentLookupIDColumn { get { return Columns["ParentLookupID"]; } }
			public DataColumn EnabledColumn { get { return Columns["Enabled"]; } }
			public DataColumn IsDefaultColumn { get { return Columns["IsDefault"]; } }

			/// <summary>
			/// The arguments follow the constructor's column order, from LookupID through
			/// IsDefault.
			/// </summary>
			public LookupValuesRow AddLookupValuesRow(long lookupID, long fieldID, long sortOrder, string externalSourceKey, string @value, long parentLookupID, bool enabled, bool isDefault)
			{
				return AddTypedRow(lookupID, fieldID, sortOrder, externalSourceKey, @value, parentLookupID, enabled, isDefault);
			}

			public void AddLookupValuesRow(LookupValuesRow row)
			{
				Rows.Add(row);
			}

			public LookupValuesRow NewLookupValuesRow()
			{
				return (LookupValuesRow)NewRow();
			}

			public void RemoveLookupValuesRow(LookupValuesRow row)
			{
				Rows.Remove(row);
			}

			public LookupValuesRow FindByLookupID(long lookupID)
			{
				return FindByKey(lookupID);
			}
		}

		public class LookupValuesRow : TypedDataRow
		{
			internal LookupValuesRow(DataRowBuilder builder) : base(builder)
			{
			}

			public long LookupID { get { return GetValue<long>("LookupID"); } set { this["LookupID"] = value; } }

			public long FieldID { get { return GetValue<long>("FieldID"); } set { this["FieldID"] = value; } }

			public int SortOrder { get { return GetValue<int>("SortOrder"); } set { this["SortOrder"] = value; } }
			public bool IsSortOrderNull() { return IsNull("SortOrder"); }

			public string ExternalSourceKey { get { return GetValue<string>("ExternalSourceKey", null); } set { this["ExternalSourceKey"] = value; } }

			public string Value { get { return GetValue<string>("Value", null); } set { this["Value"] = value; } }

			public long ParentLookupID { get { return GetValue<long>("ParentLookupID"); } set { this["ParentLookupID"] = value; } }
			public bool IsParentLookupIDNull() { return IsNull("ParentLookupID"); }

			public bool Enabled { get { return GetValue<bool>("Enabled"); } set { this["Enabled"] = value; } }
			public bool IsEnabledNull() { return IsNull("Enabled"); }

			public bool IsDefault { get { return GetValue<bool>("IsDefault"); } set { this["IsDefault"] = value; } }
			public bool IsIsDefaultNull() { return IsNull("IsDefault"); }

			/// <summary>
			/// Returns the values whose ParentLookupID equals this row's LookupID, or an empty
			/// array for a leaf value.
			/// </summary>
			public LookupValuesRow[] GetChildLookupValuesRows()
			{
				return Array.ConvertAll(GetChildRows("FK_LookupValues_LookupValues"), r => (LookupValuesRow)r);
			}

			/// <summary>
			/// Returns null for a top-level value whose ParentLookupID is null, or whose parent is
			/// not in the table. Setting null clears ParentLookupID to DBNull.
			/// </summary>
			public LookupValuesRow LookupValuesRowParent
			{
				get { return (LookupValuesRow)GetParentRow("FK_LookupValues_LookupValues"); }
				set { SetParentRow(value, Table.DataSet.Relations["FK_LookupValues_LookupValues"]); }
			}
		}

		/// <summary>
		/// Holds default values for the template's fields. There is no SetKey call and no relation,
		/// so rows are found by comparing TemplateID, FieldID or LookupID values.
		/// </summary>
		[Serializable]
		public class FieldsDefaultsDataTable : TypedDataTable<FieldsDefaultsRow>
		{
			protected FieldsDefaultsDataTable(SerializationInfo info, StreamingContext context) : base(info, context)
			{
			}

			public FieldsDefaultsDataTable() : base("FieldsDefaults")
			{
				AddColumn("ID", typeof(long));
				AddColumn("TemplateID", typeof(long));
				AddColumn("FieldID", typeof(long));
				AddColumn("LookupID", typeof(long));
				AddColumn("CustomFieldID", typeof(long));
				AddColumn("Name", typeof(string));
				AddColumn("Value", typeof(string));
			}

			public DataColumn FieldIDColumn { get { return Columns["FieldID"]; } }
			public DataColumn NameColumn { get { return Columns["Name"]; } }
			public DataColumn ValueColumn { get { return Columns["Value"]; } }

			public FieldsDefaultsRow AddFieldsDefaultsRow(long iD, long templateID, long fieldID, long lookupID, long customFieldID, string name, string @value)
			{
				return AddTypedRow(iD, templateID, fieldID, lookupID, customFieldID, name, @value);
			}

			public void AddFieldsDefaultsRow(FieldsDefaultsRow row)
			{
				Rows.Add(row);
			}

			public FieldsDefaultsRow NewFieldsDefaultsRow()
			{
				return (FieldsDefaultsRow)NewRow();
			}

			public void RemoveFieldsDefaultsRow(FieldsDefaultsRow row)
			{
				Rows.Remove(row);
			}
		}

		public class FieldsDefaultsRow : TypedDataRow
		{
			internal FieldsDefaultsRow(DataRowBuilder builder) : base(builder)
			{
			}

			public long ID { get { return GetValue<long>("ID"); } set { this["ID"] = value; } }

			public long TemplateID { get { return GetValue<long>("TemplateID"); } set { this["TemplateID"] = value; } }

			public long FieldID { get { return GetValue<long>("FieldID"); } set { this["FieldID"] = value; } }

			public long LookupID { get { return GetValue<long>("LookupID"); } set { this["LookupID"] = value; } }

			public long CustomFieldID { get { return GetValue<long>("CustomFieldID"); } set { this["CustomFieldID"] = value; } }

			public string Name { get { return GetValue<string>("Name", null); } set { this["Name"] = value; } }
			public bool IsNameNull() { return IsNull("Name"); }

			public string Value { get { return GetValue<string>("Value", null); } set { this["Value"] = value; } }
		}

		/// <summary>
		/// Holds attachment rows that carry TemplateID and AttachID, with no key set. BinaryData is
		/// a byte[] column held inside the dataset, so its size adds directly to the serialized
		/// payload.
		/// </summary>
		[Serializable]
		public class TemplateAttachmentsDataTable : TypedDataTable<TemplateAttachmentsRow>
		{
			protected TemplateAttachmentsDataTable(SerializationInfo info, StreamingContext context) : base(info, context)
			{
			}

			public TemplateAttachmentsDataTable() : base("TemplateAttachments")
			{
				AddColumn("TemplateID", typeof(long));
				AddColumn("AttachID", typeof(long));
				AddColumn("Name", typeof(string));
				AddColumn("AttachType", typeof(int));
				AddColumn("Notes", typeof(string));
				AddColumn("BinaryData", typeof(byte[]));
				AddColumn("DisplayText", typeof(string));
			}

			public DataColumn NameColumn { get { return Columns["Name"]; } }
			public DataColumn AttachTypeColumn { get { return Columns["AttachType"]; } }

			public TemplateAttachmentsRow AddTemplateAttachmentsRow(long templateID, long attachID, string name, int attachType, string notes, byte[] binaryData, string displayText)
			{
				return AddTypedRow(templateID, attachID, name, attachType, notes, binaryData, displayText);
			}

			public void AddTemplateAttachmentsRow(TemplateAttachmentsRow row)
			{
				Rows.Add(row);
			}

			public TemplateAttachmentsRow NewTemplateAttachmentsRow()
			{
				return (TemplateAttachmentsRow)NewRow();
			}

			public void RemoveTemplateAttachmentsRow(TemplateAttachmentsRow row)
			{
				Rows.Remove(row);
			}
		}

		public class TemplateAttachmentsRow : TypedDataRow
		{
			internal TemplateAttachmentsRow(DataRowBuilder builder) : base(builder)
			{
			}

			public long TemplateID { get { return GetValue<long>("TemplateID"); } set { this["TemplateID"] = value; } }

			public long AttachID { get { return GetValue<long>("AttachID"); } set { this["AttachID"] = value; } }

			public string Name { get { return GetValue<string>("Name", null); } set { this["Name"] = value; } }
			public bool IsNameNull() { return IsNull("Name"); }

			public int AttachType { get { return GetValue<int>("AttachType"); } set { this["AttachType"] = value; } }
			public bool IsAttachTypeNull() { return IsNull("AttachType"); }

			public string Notes { get { return GetValue<string>("Notes", null); } set { this["Notes"] = value; } }
			public bool IsNotesNull() { return IsNull("Notes"); }

			/// <summary>
			/// BinaryData is the only column with a Set...Null method. SetBinaryDataNull writes
			/// DBNull.Value, which IsBinaryDataNull then reports as null.
			/// </summary>
			public byte[] BinaryData { get { return GetValue<byte[]>("BinaryData"); } set { this["BinaryData"] = value; } }
			public bool IsBinaryDataNull() { return IsNull("BinaryData"); }
			public void SetBinaryDataNull() { this["BinaryData"] = DBNull.Value; }

			public string DisplayText { get { return GetValue<string>("DisplayText", null); } set { this["DisplayText"] = value; } }
			public bool IsDisplayTextNull() { return IsNull("DisplayText"); }
		}

		/// <summary>
		/// Holds best practices keyed on PracticeID, which is also the parent column of
		/// FK_TemplateBestPractice_BestPracticeActions. HTML is a string that this class stores
		/// without interpreting it.
		/// </summary>
		[Serializable]
		public class TemplateBestPracticeDataTable : TypedDataTable<TemplateBestPracticeRow>
		{
			protected TemplateBestPracticeDataTable(SerializationInfo info, StreamingContext context) : base(info, context)
			{
			}

			public TemplateBestPracticeDataTable() : base("TemplateBestPractice")
			{
				AddColumn("PracticeID", typeof(long));
				AddColumn("PracticeType", typeof(int));
				AddColumn("Name", typeof(string));
				AddColumn("HTML", typeof(string));
				SetKey("PracticeID");
			}

			public DataColumn PracticeIDColumn { get { return Columns["PracticeID"]; } }
			public DataColumn NameColumn { get { return Columns["Name"]; } }

			public TemplateBestPracticeRow AddTemplateBestPracticeRow(long practiceID, int practiceType, string name, string hTML)
			{
				return AddTypedRow(practiceID, practiceType, name, hTML);
			}

			public void AddTemplateBestPracticeRow(TemplateBestPracticeRow row)
			{
				Rows.Add(row);
			}

			public TemplateBestPracticeRow NewTemplateBestPracticeRow()
			{
				return (TemplateBestPracticeRow)NewRow();
			}

			public void RemoveTemplateBestPracticeRow(TemplateBestPracticeRow row)
			{
				Rows.Remove(row);
			}

			public TemplateBestPracticeRow FindByPracticeID(long practiceID)
			{
				return FindByKey(practiceID);
			}
		}

		public class TemplateBestPracticeRow : TypedDataRow
		{
			internal TemplateBestPracticeRow(DataRowBuilder builder) : base(builder)
			{
			}

			public long PracticeID { get { return GetValue<long>("PracticeID"); } set { this["PracticeID"] = value; } }

			public int PracticeType { get { return GetValue<int>("PracticeType"); } set { this["PracticeType"] = value; } }
			public bool IsPracticeTypeNull() { return IsNull("PracticeType"); }

			public string Name { get { return GetValue<string>("Name", null); } set { this["Name"] = value; } }
			public bool IsNameNull() { return IsNull("Name"); }

			public string HTML { get { return GetValue<string>("HTML", null); } set { this["HTML"] = value; } }

			/// <summary>
			/// Returns the actions whose PracticeID matches this practice. An action's parameters
			/// cannot be reached this way; they must be matched on ActionGUID in
			/// BestPracticeParams.
			/// </summary>
			public BestPracticeActionsRow[] GetBestPracticeActionsRows()
			{
				return Array.ConvertAll(GetChildRows("FK_TemplateBestPractice_BestPracticeActions"), r => (BestPracticeActionsRow)r);
			}
		}

		/// <summary>
		/// Several actions can share one PracticeID. Each action carries an ActionGUID string, and
		/// BestPracticeParams rows use the same string to point back to it.
		/// </summary>
		[Serializable]
		public class BestPracticeActionsDataTable : TypedDataTable<BestPracticeActionsRow>
		{
			protected BestPracticeActionsDataTable(SerializationInfo info, StreamingContext context) : base(info, context)
			{
			}

			public BestPracticeActionsDataTable() : base("BestPracticeActions")
			{
				AddColumn("PracticeID", typeof(long));
				AddColumn("ActionGUID", typeof(string));
				AddColumn("ActionType", typeof(int));
			}

			public DataColumn PracticeIDColumn { get { return Columns["PracticeID"]; } }

			public BestPracticeActionsRow AddBestPracticeActionsRow(long practiceID, string actionGUID, int actionType)
			{
				return AddTypedRow(practiceID, actionGUID, actionType);
			}

			public void AddBestPracticeActionsRow(BestPracticeActionsRow row)
			{
				Rows.Add(row);
			}

			public BestPracticeActionsRow NewBestPracticeActionsRow()
			{
				return (BestPracticeActionsRow)NewRow();
			}

			public void RemoveBestPracticeActionsRow(BestPracticeActionsRow row)
			{
				Rows.Remove(row);
			}
		}

		public class BestPracticeActionsRow : TypedDataRow
		{
			internal BestPracticeActionsRow(DataRowBuilder builder) : base(builder)
			{
			}

			public long PracticeID { get { return GetValue<long>("PracticeID"); } set { this["PracticeID"] = value; } }

			public string ActionGUID { get { return GetValue<string>("ActionGUID", null); } set { this["ActionGUID"] = value; } }

			public int ActionType { get { return GetValue<int>("ActionType"); } set { this["ActionType"] = value; } }

			/// <summary>
			/// Returns the practice that owns this action, or null when no practice in the table
			/// has this PracticeID.
			/// </summary>
			public TemplateBestPracticeRow TemplateBestPracticeRow
			{
				get { return (TemplateBestPracticeRow)GetParentRow("FK_TemplateBestPractice_BestPracticeActions"); }
				set { SetParentRow(value, Table.DataSet.Relations["FK_TemplateBestPractice_BestPracticeActions"]); }
			}
		}

		/// <summary>
		/// Holds parameters of an action, linked to BestPracticeActions only by equal ActionGUID
		/// strings, since no relation exists. The table has no key, no column accessors and no Find
		/// method.
		/// </summary>
		[Serializable]
		public class BestPracticeParamsDataTable : TypedDataTable<BestPracticeParamsRow>
		{
			protected BestPracticeParamsDataTable(SerializationInfo info, StreamingContext context) : base(info, context)
			{
			}

			public BestPracticeParamsDataTable() : base("BestPracticeParams")
			{
				AddColumn("ActionGUID", typeof(string));
				AddColumn("ParamType", typeof(int));
				AddColumn("ParamValue", typeof(string));
			}


			public BestPracticeParamsRow AddBestPracticeParamsRow(string actionGUID, int paramType, string paramValue)
			{
				return AddTypedRow(actionGUID, paramType, paramValue);
			}

			public void AddBestPracticeParamsRow(BestPracticeParamsRow row)
			{
				Rows.Add(row);
			}

			public BestPracticeParamsRow NewBestPracticeParamsRow()
			{
				return (BestPracticeParamsRow)NewRow();
			}

			public void RemoveBestPracticeParamsRow(BestPracticeParamsRow row)
			{
				Rows.Remove(row);
			}
		}

		public class BestPracticeParamsRow : TypedDataRow
		{
			internal BestPracticeParamsRow(DataRowBuilder builder) : base(builder)
			{
			}

			public string ActionGUID { get { return GetValue<string>("ActionGUID", null); } set { this["ActionGUID"] = value; } }

			public int ParamType { get { return GetValue<int>("ParamType"); } set { this["ParamType"] = value; } }

			public string ParamValue { get { return GetValue<string>("ParamValue", null); } set { this["ParamValue"] = value; } }
		}

		/// <summary>
		/// Reads a template-wide setting from ExtendedProperties. A missing key gives null from the
		/// collection, so the default is returned. Otherwise the stored value is converted with
		/// Convert.ChangeType under the invariant culture. For example, FullLifeCycle stores
		/// "False", which converts to false; with no entry it returns true. A stored value that
		/// cannot convert to T makes ChangeType throw.
		/// </summary>
		private T GetProperty<T>(string name, T defaultValue)
		{
			object value = ExtendedProperties[name];
			return value == null ? defaultValue : (T)Convert.ChangeType(value, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
		}

		/// <summary>True when the template has no state machine (the full built-in life cycle applies).</summary>
		public bool FullLifeCycle
		{
			// Defaults to true, so a dataset whose ExtendedProperties lack this key is treated as
			// having the full life cycle.
			get { return GetProperty("FullLifeCycle", true); }
			// Stored as the text "True" or "False" rather than as a bool; GetProperty converts it
			// back with Convert.ChangeType.
			set { ExtendedProperties["FullLifeCycle"] = value.ToString(); }
		}

		/// <summary>The ID/name pairs of the field defaults (JSON), as TemplateLogic.GetIdNameFieldsDefaults gives them.</summary>
		public string IdNameFieldsDefaults
		{
			// Returns null when the key is absent. For string, ChangeType returns the stored text
			// unchanged.
			get { return GetProperty<string>("IdNameFieldsDefaults", null); }
			// Setting null stores null under the key, which the getter then reads as its null
			// default.
			set { ExtendedProperties["IdNameFieldsDefaults"] = value; }
		}
	}
}
