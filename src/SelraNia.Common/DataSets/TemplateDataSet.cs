/*
 * Holds one template across five tables: the ABTemplates record, its field settings, field default
 * values, per-principal rights and attachment links, each with a TemplateID column. No relations
 * are defined, so rows correspond only by equal TemplateID values, and removing a template row
 * removes nothing from the other tables. ABTemplates, ABTemplateFields and ABTemplateRights set
 * primary keys and offer Find methods. ABFieldsDefaults and ABTemplateAttachments set none, so
 * they accept duplicates and must be scanned. Every row follows the same cycle: New...Row returns
 * a detached all-DBNull row, the caller sets it, and Add...Row inserts it.
 */
using System;
using System.Data;
using System.Runtime.Serialization;

namespace SelraNia.Common.DataSets
{
	/// <summary>Cache data set of one template: the ABTemplates record, its fields, field defaults (ABFieldsDefaults), rights and attachments; every table keyed by TemplateID for the entity reader.</summary>
	[Serializable]
	public partial class TemplateDataSet : DataSet
	{
		public TemplateDataSet()
		{
			InitTables();
		}

		protected TemplateDataSet(SerializationInfo info, StreamingContext context) : base(info, context, false)
		{
			// For a binary payload the base constructor has already restored the contents, so the
			// five tables are not added again. With XML and constructSchema false, nothing is
			// restored yet.
			if (IsBinarySerialized(info, context))
				return;
			// The five tables must exist before GetSerializationData reads the serialized schema
			// and rows into the set.
			InitTables();
			GetSerializationData(info, context);
			// Restores the set's extended properties from the saved property collection, or else
			// from the XML schema entry.
			TypedDataSetSerialization.RestoreExtendedProperties(this, info);
		}

		private void InitTables()
		{
			// Each table's name comes from its own constructor, and the properties below look
			// tables up by that name. A name changed in only one place makes the property return
			// null.
			DataSetName = "TemplateDataSet";
			Tables.Add(new ABTemplatesDataTable());
			Tables.Add(new ABTemplateFieldsDataTable());
			Tables.Add(new ABFieldsDefaultsDataTable());
			Tables.Add(new ABTemplateRightsDataTable());
			Tables.Add(new ABTemplateAttachmentsDataTable());
		}

		public ABTemplatesDataTable ABTemplates
		{
			// Returns null rather than throwing if no table has this name.
			get { return (ABTemplatesDataTable)Tables["ABTemplates"]; }
		}

		public ABTemplateFieldsDataTable ABTemplateFields
		{
			get { return (ABTemplateFieldsDataTable)Tables["ABTemplateFields"]; }
		}

		public ABFieldsDefaultsDataTable ABFieldsDefaults
		{
			get { return (ABFieldsDefaultsDataTable)Tables["ABFieldsDefaults"]; }
		}

		public ABTemplateRightsDataTable ABTemplateRights
		{
			get { return (ABTemplateRightsDataTable)Tables["ABTemplateRights"]; }
		}

		public ABTemplateAttachmentsDataTable ABTemplateAttachments
		{
			get { return (ABTemplateAttachmentsDataTable)Tables["ABTemplateAttachments"]; }
		}

		[Serializable]
		public class ABTemplatesDataTable : TypedDataTable<ABTemplatesRow>
		{
			protected ABTemplatesDataTable(SerializationInfo info, StreamingContext context) : base(info, context)
			{
			}

			public ABTemplatesDataTable() : base("ABTemplates")
			{
				AddColumn("TemplateID", typeof(long));
				AddColumn("TStamp", typeof(int));
				AddColumn("Name", typeof(string));
				AddColumn("Description", typeof(string));
				AddColumn("DocType", typeof(int));
				AddColumn("CreatedOn", typeof(DateTime));
				AddColumn("CreatedBy", typeof(long));
				AddColumn("OwnerID", typeof(long));
				AddColumn("Disabled", typeof(bool));
				AddColumn("Flags", typeof(int));
				AddColumn("StateMachineID", typeof(long));
				AddColumn("Properties", typeof(string));
				AddColumn("TaskTo", typeof(string));
				AddColumn("TaskCC", typeof(string));
				AddColumn("DecisionTo", typeof(string));
				AddColumn("DecisionCC", typeof(string));
				AddColumn("MeetingParticipants", typeof(string));
				AddColumn("MeetingAbsents", typeof(string));
				AddColumn("MeetingDistribution", typeof(string));
				// The key makes TemplateID unique and non-null, so a duplicate template row throws
				// on add.
				SetKey("TemplateID");
			}

			public DataColumn TStampColumn { get { return Columns["TStamp"]; } }
			public DataColumn NameColumn { get { return Columns["Name"]; } }

			public void AddABTemplatesRow(ABTemplatesRow row)
			{
				Rows.Add(row);
			}

			public ABTemplatesRow NewABTemplatesRow()
			{
				// The row is detached with all nineteen columns DBNull. Value-typed getters throw
				// until their column is set.
				return (ABTemplatesRow)NewRow();
			}

			public void RemoveABTemplatesRow(ABTemplatesRow row)
			{
				// The row is removed outright, not marked Deleted. Matching rows in the field,
				// default, right and attachment tables stay behind.
				Rows.Remove(row);
			}

			public ABTemplatesRow FindByTemplateID(long templateID)
			{
				// Returns null when no template has this ID.
				return FindByKey(templateID);
			}
		}

		public class ABTemplatesRow : TypedDataRow
		{
			internal ABTemplatesRow(DataRowBuilder builder) : base(builder)
			{
			}

			public long TemplateID { get { return GetValue<long>("TemplateID"); } set { this["TemplateID"] = value; } }

			public int TStamp { get { return GetValue<int>("TStamp"); } set { this["TStamp"] = value; } }

			public string Name { get { return GetValue<string>("Name", null); } set { this["Name"] = value; } }
			public bool IsNameNull() { return IsNull("Name"); }

			public string Description { get { return GetValue<string>("Description", null); } set { this["Description"] = value; } }
			public bool IsDescriptionNull() { return IsNull("Description"); }

			/// <summary>
			/// DocType, OwnerID and Disabled have null checks. TStamp, CreatedOn, CreatedBy, Flags
			/// and StateMachineID have none and throw StrongTypingException when DBNull.
			/// </summary>
			public int DocType { get { return GetValue<int>("DocType"); } set { this["DocType"] = value; } }
			public bool IsDocTypeNull() { return IsNull("DocType"); }

			public DateTime CreatedOn { get { return GetValue<DateTime>("CreatedOn"); } set { this["CreatedOn"] = value; } }

			public long CreatedBy { get { return GetValue<long>("CreatedBy"); } set { this["CreatedBy"] = value; } }

			public long OwnerID { get { return GetValue<long>("OwnerID"); } set { this["OwnerID"] = value; } }
			public bool IsOwnerIDNull() { return IsNull("OwnerID"); }

			/// <summary>
			/// A DBNull value throws rather than reading as false, so check IsDisabledNull first.
			/// </summary>
			public bool Disabled { get { return GetValue<bool>("Disabled"); } set { this["Disabled"] = value; } }
			public bool IsDisabledNull() { return IsNull("Disabled"); }

			public int Flags { get { return GetValue<int>("Flags"); } set { this["Flags"] = value; } }

			public long StateMachineID { get { return GetValue<long>("StateMachineID"); } set { this["StateMachineID"] = value; } }

			/// <summary>
			/// Properties and the task, decision and meeting text columns all read back null for
			/// DBNull.
			/// </summary>
			public string Properties { get { return GetValue<string>("Properties", null); } set { this["Properties"] = value; } }

			public string TaskTo { get { return GetValue<string>("TaskTo", null); } set { this["TaskTo"] = value; } }

			public string TaskCC { get { return GetValue<string>("TaskCC", null); } set { this["TaskCC"] = value; } }

			public string DecisionTo { get { return GetValue<string>("DecisionTo", null); } set { this["DecisionTo"] = value; } }

			public string DecisionCC { get { return GetValue<string>("DecisionCC", null); } set { this["DecisionCC"] = value; } }

			public string MeetingParticipants { get { return GetValue<string>("MeetingParticipants", null); } set { this["MeetingParticipants"] = value; } }

			public string MeetingAbsents { get { return GetValue<string>("MeetingAbsents", null); } set { this["MeetingAbsents"] = value; } }

			public string MeetingDistribution { get { return GetValue<string>("MeetingDistribution", null); } set { this["MeetingDistribution"] = value; } }
		}

		[Serializable]
		public class ABTemplateFieldsDataTable : TypedDataTable<ABTemplateFieldsRow>
		{
			protected ABTemplateFieldsDataTable(SerializationInfo info, StreamingContext context) : base(info, context)
			{
			}

			public ABTemplateFieldsDataTable() : base("ABTemplateFields")
			{
				AddColumn("TemplateID", typeof(long));
				AddColumn("FieldID", typeof(long));
				// SortIndex is a float column, so a sort on it, for example in Select, orders
				// numerically.
				AddColumn("SortIndex", typeof(float));
				AddColumn("Usage", typeof(int));
				AddColumn("Required", typeof(bool));
				AddColumn("Enabled", typeof(bool));
				AddColumn("IsKey", typeof(bool));
				AddColumn("IsInfluencing", typeof(bool));
				// The composite key allows one row per template and field. A second row for the
				// same pair throws on add.
				SetKey("TemplateID", "FieldID");
			}

			/// <summary>
			/// These column objects serve for filters, sorting or change checks on a specific
			/// column.
			/// </summary>
			public DataColumn FieldIDColumn { get { return Columns["FieldID"]; } }
			public DataColumn SortIndexColumn { get { return Columns["SortIndex"]; } }
			public DataColumn UsageColumn { get { return Columns["Usage"]; } }
			public DataColumn RequiredColumn { get { return Columns["Required"]; } }
			public DataColumn EnabledColumn { get { return Columns["Enabled"]; } }
			public DataColumn IsKeyColumn { get { return Columns["IsKey"]; } }
			public DataColumn IsInfluencingColumn { get { return Columns["IsInfluencing"]; } }

			public void AddABTemplateFieldsRow(ABTemplateFieldsRow row)
			{
				Rows.Add(row);
			}

			public ABTemplateFieldsRow NewABTemplateFieldsRow()
			{
				return (ABTemplateFieldsRow)NewRow();
			}

			public void RemoveABTemplateFieldsRow(ABTemplateFieldsRow row)
			{
				Rows.Remove(row);
			}

			public ABTemplateFieldsRow FindByTemplateIDFieldID(long templateID, long fieldID)
			{
				return FindByKey(templateID, fieldID);
			}
		}

		public class ABTemplateFieldsRow : TypedDataRow
		{
			internal ABTemplateFieldsRow(DataRowBuilder builder) : base(builder)
			{
			}

			public long TemplateID { get { return GetValue<long>("TemplateID"); } set { this["TemplateID"] = value; } }

			public long FieldID { get { return GetValue<long>("FieldID"); } set { this["FieldID"] = value; } }

			/// <summary>
			/// SortIndex and Usage have no null checks and throw when DBNull.
			/// </summary>
			public float SortIndex { get { return GetValue<float>("SortIndex"); } set { this["SortIndex"] = value; } }

			public int Usage { get { return GetValue<int>("Usage"); } set { this["Usage"] = value; } }

			/// <summary>
			/// Each of the four flags throws on DBNull instead of reading as false; use its
			/// Is...Null check first.
			/// </summary>
			public bool Required { get { return GetValue<bool>("Required"); } set { this["Required"] = value; } }
			public bool IsRequiredNull() { return IsNull("Required"); }

			public bool Enabled { get { return GetValue<bool>("Enabled"); } set { this["Enabled"] = value; } }
			public bool IsEnabledNull() { return IsNull("Enabled"); }

			public bool IsKey { get { return GetValue<bool>("IsKey"); } set { this["IsKey"] = value; } }
			public bool IsIsKeyNull() { return IsNull("IsKey"); }

			public bool IsInfluencing { get { return GetValue<bool>("IsInfluencing"); } set { this["IsInfluencing"] = value; } }
			public bool IsIsInfluencingNull() { return IsNull("IsInfluencing"); }
		}

		[Serializable]
		public class ABFieldsDefaultsDataTable : TypedDataTable<ABFieldsDefaultsRow>
		{
			protected ABFieldsDefaultsDataTable(SerializationInfo info, StreamingContext context) : base(info, context)
			{
			}

			/// <summary>
			/// No key is set, so several default rows may share a TemplateID and FieldID, and the
			/// ID values are not checked for uniqueness.
			/// </summary>
			public ABFieldsDefaultsDataTable() : base("ABFieldsDefaults")
			{
				AddColumn("TemplateID", typeof(long));
				AddColumn("ID", typeof(long));
				AddColumn("FieldID", typeof(long));
				AddColumn("CustomFieldID", typeof(long));
				AddColumn("LookupID", typeof(long));
				AddColumn("Name", typeof(string));
				AddColumn("Value", typeof(string));
			}

			public DataColumn FieldIDColumn { get { return Columns["FieldID"]; } }
			public DataColumn NameColumn { get { return Columns["Name"]; } }
			public DataColumn ValueColumn { get { return Columns["Value"]; } }

			public void AddABFieldsDefaultsRow(ABFieldsDefaultsRow row)
			{
				Rows.Add(row);
			}

			public ABFieldsDefaultsRow NewABFieldsDefaultsRow()
			{
				return (ABFieldsDefaultsRow)NewRow();
			}

			public void RemoveABFieldsDefaultsRow(ABFieldsDefaultsRow row)
			{
				Rows.Remove(row);
			}
		}

		public class ABFieldsDefaultsRow : TypedDataRow
		{
			internal ABFieldsDefaultsRow(DataRowBuilder builder) : base(builder)
			{
			}

			/// <summary>
			/// Every long column here lacks a null check and throws when DBNull, including
			/// CustomFieldID and LookupID.
			/// </summary>
			public long TemplateID { get { return GetValue<long>("TemplateID"); } set { this["TemplateID"] = value; } }

			public long ID { get { return GetValue<long>("ID"); } set { this["ID"] = value; } }

			public long FieldID { get { return GetValue<long>("FieldID"); } set { this["FieldID"] = value; } }

			public long CustomFieldID { get { return GetValue<long>("CustomFieldID"); } set { this["CustomFieldID"] = value; } }

			public long LookupID { get { return GetValue<long>("LookupID"); } set { this["LookupID"] = value; } }

			public string Name { get { return GetValue<string>("Name", null); } set { this["Name"] = value; } }
			public bool IsNameNull() { return IsNull("Name"); }

			/// <summary>
			/// Value has no null check method; DBNull reads back as null.
			/// </summary>
			public string Value { get { return GetValue<string>("Value", null); } set { this["Value"] = value; } }
		}

		[Serializable]
		public class ABTemplateRightsDataTable : TypedDataTable<ABTemplateRightsRow>
		{
			protected ABTemplateRightsDataTable(SerializationInfo info, StreamingContext context) : base(info, context)
			{
			}

			public ABTemplateRightsDataTable() : base("ABTemplateRights")
			{
				AddColumn("TemplateID", typeof(long));
				AddColumn("PrincipalID", typeof(long));
				AddColumn("AccessRight", typeof(int));
				// The composite key allows one rights row per template and principal. Find takes
				// TemplateID first.
				SetKey("TemplateID", "PrincipalID");
			}

			public DataColumn PrincipalIDColumn { get { return Columns["PrincipalID"]; } }
			public DataColumn AccessRightColumn { get { return Columns["AccessRight"]; } }

			public void AddABTemplateRightsRow(ABTemplateRightsRow row)
			{
				Rows.Add(row);
			}

			public ABTemplateRightsRow NewABTemplateRightsRow()
			{
				return (ABTemplateRightsRow)NewRow();
			}

			public void RemoveABTemplateRightsRow(ABTemplateRightsRow row)
			{
				Rows.Remove(row);
			}

			public ABTemplateRightsRow FindByTemplateIDPrincipalID(long templateID, long principalID)
			{
				// Returns null when that principal has no row for the template.
				return FindByKey(templateID, principalID);
			}
		}

		public class ABTemplateRightsRow : TypedDataRow
		{
			internal ABTemplateRightsRow(DataRowBuilder builder) : base(builder)
			{
			}

			public long TemplateID { get { return GetValue<long>("TemplateID"); } set { this["TemplateID"] = value; } }

			public long PrincipalID { get { return GetValue<long>("PrincipalID"); } set { this["PrincipalID"] = value; } }

			/// <summary>
			/// Check IsAccessRightNull first, since a DBNull right throws.
			/// </summary>
			public int AccessRight { get { return GetValue<int>("AccessRight"); } set { this["AccessRight"] = value; } }
			public bool IsAccessRightNull() { return IsNull("AccessRight"); }
		}

		[Serializable]
		public class ABTemplateAttachmentsDataTable : TypedDataTable<ABTemplateAttachmentsRow>
		{
			protected ABTemplateAttachmentsDataTable(SerializationInfo info, StreamingContext context) : base(info, context)
			{
			}

			/// <summary>
			/// No key is set, so the same AttachID may appear twice for one template. Rows are
			/// found only by scanning, for example with Select cast to ABTemplateAttachmentsRow[].
			/// </summary>
			public ABTemplateAttachmentsDataTable() : base("ABTemplateAttachments")
			{
				AddColumn("TemplateID", typeof(long));
				AddColumn("AttachID", typeof(long));
			}


			public void AddABTemplateAttachmentsRow(ABTemplateAttachmentsRow row)
			{
				Rows.Add(row);
			}

			public ABTemplateAttachmentsRow NewABTemplateAttachmentsRow()
			{
				return (ABTemplateAttachmentsRow)NewRow();
			}

			public void RemoveABTemplateAttachmentsRow(ABTemplateAttachmentsRow row)
			{
				// The row is dropped at once instead of being marked Deleted.
				Rows.Remove(row);
			}
		}

		public class ABTemplateAttachmentsRow : TypedDataRow
		{
			internal ABTemplateAttachmentsRow(DataRowBuilder builder) : base(builder)
			{
			}

			public long TemplateID { get { return GetValue<long>("TemplateID"); } set { this["TemplateID"] = value; } }

			/// <summary>
			/// Both IDs throw StrongTypingException when DBNull.
			/// </summary>
			public long AttachID { get { return GetValue<long>("AttachID"); } set { this["AttachID"] = value; } }
		}
	}
}
