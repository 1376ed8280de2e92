/*
 * Holds everything cached about one custom field in three typed tables: the field record, its
 * per-principal access rights, and the IDs and sort order of its lookup values. All three are
 * created in InitTables and reached by name through the ABFields, ABFieldRights and ABLookupValues
 * properties, so nothing has to be re-bound after deserialization. Rows are built detached with
 * the NewXRow methods, filled through the typed row properties and attached with the matching
 * AddXRow method. Unlike the two ID list data sets, the XML path also calls
 * RestoreExtendedProperties after the rows are read.
 */
using System;
using System.Data;
using System.Runtime.Serialization;

namespace SelraNia.Common.DataSets
{
	/// <summary>Cache data set of one custom field: the ABFields record, its access rights and its lookup values; every table keyed by FieldID for the entity reader.</summary>
	[Serializable]
	public partial class FieldDataSet : DataSet
	{
		public FieldDataSet()
		{
			InitTables();
		}

		/// <summary>
		/// Passing false stops the base constructor from building a schema out of an XML payload,
		/// so the typed tables come from InitTables instead. A binary payload is restored
		/// completely by the base constructor and returns early.
		/// </summary>
		protected FieldDataSet(SerializationInfo info, StreamingContext context) : base(info, context, false)
		{
			if (IsBinarySerialized(info, context))
				return;
			InitTables();
			GetSerializationData(info, context);
			// Comes last, after the tables and rows exist; it is not reached for binary payloads.
			TypedDataSetSerialization.RestoreExtendedProperties(this, info);
		}

		private void InitTables()
		{
			DataSetName = "FieldDataSet";
			Tables.Add(new ABFieldsDataTable());
			Tables.Add(new ABFieldRightsDataTable());
			Tables.Add(new ABLookupValuesDataTable());
		}

		/// <summary>
		/// Looked up by table name on every access rather than cached in a field, which is why the
		/// binary path can skip InitTables and still find the restored table.
		/// </summary>
		public ABFieldsDataTable ABFields
		{
			get { return (ABFieldsDataTable)Tables["ABFields"]; }
		}

		public ABFieldRightsDataTable ABFieldRights
		{
			get { return (ABFieldRightsDataTable)Tables["ABFieldRights"]; }
		}

		public ABLookupValuesDataTable ABLookupValues
		{
			get { return (ABLookupValuesDataTable)Tables["ABLookupValues"]; }
		}

		[Serializable]
		public class ABFieldsDataTable : TypedDataTable<ABFieldsRow>
		{
			protected ABFieldsDataTable(SerializationInfo info, StreamingContext context) : base(info, context)
			{
			}

			public ABFieldsDataTable() : base("ABFields")
			{
				AddColumn("FieldID", typeof(long));
				AddColumn("TStamp", typeof(int));
				AddColumn("Name", typeof(string));
				AddColumn("Description", typeof(string));
				AddColumn("DataType", typeof(int));
				AddColumn("CreatedOn", typeof(DateTime));
				AddColumn("CreatedBy", typeof(long));
				AddColumn("OwnerID", typeof(long));
				AddColumn("ParentID", typeof(long));
				AddColumn("InheritsFrom", typeof(long));
				AddColumn("LookupParentID", typeof(long));
				AddColumn("IsPrivate", typeof(bool));
				AddColumn("IsReadOnly", typeof(bool));
				AddColumn("IsNumerator", typeof(bool));
				AddColumn("ForceComment", typeof(bool));
				AddColumn("Extra", typeof(string));
				AddColumn("Format", typeof(string));
				AddColumn("Properties", typeof(string));
				// FieldID is the single key column used by FindByFieldID.
				SetKey("FieldID");
			}

			public DataColumn FieldIDColumn { get { return Columns["FieldID"]; } }
			public DataColumn TStampColumn { get { return Columns["TStamp"]; } }
			public DataColumn NameColumn { get { return Columns["Name"]; } }
			public DataColumn ParentIDColumn { get { return Columns["ParentID"]; } }

			/// <summary>
			/// Takes a row made by NewABFieldsRow. Rows.Add attaches it and fails if the row
			/// already belongs to a table.
			/// </summary>
			public void AddABFieldsRow(ABFieldsRow row)
			{
				Rows.Add(row);
			}

			public ABFieldsRow NewABFieldsRow()
			{
				// NewRow gives a detached row with this table's columns, so the row is not in Rows
				// until AddABFieldsRow is called. The cast relies on the base table creating
				// ABFieldsRow instances.
				return (ABFieldsRow)NewRow();
			}

			public void RemoveABFieldsRow(ABFieldsRow row)
			{
				// Rows.Remove drops the row outright instead of marking it Deleted, so the removal
				// does not show up among the data set's pending changes.
				Rows.Remove(row);
			}

			public ABFieldsRow FindByFieldID(long fieldID)
			{
				return FindByKey(fieldID);
			}
		}

		public class ABFieldsRow : TypedDataRow
		{
			internal ABFieldsRow(DataRowBuilder builder) : base(builder)
			{
			}

			public long FieldID { get { return GetValue<long>("FieldID"); } set { this["FieldID"] = value; } }

			public int TStamp { get { return GetValue<int>("TStamp"); } set { this["TStamp"] = value; } }

			public string Name { get { return GetValue<string>("Name", null); } set { this["Name"] = value; } }
			public bool IsNameNull() { return IsNull("Name"); }

			public string Description { get { return GetValue<string>("Description", null); } set { this["Description"] = value; } }
			public bool IsDescriptionNull() { return IsNull("Description"); }

			public int DataType { get { return GetValue<int>("DataType"); } set { this["DataType"] = value; } }

			public DateTime CreatedOn { get { return GetValue<DateTime>("CreatedOn"); } set { this["CreatedOn"] = value; } }

			public long CreatedBy { get { return GetValue<long>("CreatedBy"); } set { this["CreatedBy"] = value; } }

			/// <summary>
			/// OwnerID, LookupParentID and IsPrivate are the value-type columns with IsXNull
			/// checks. Test those checks before reading the long or bool getter, which is given no
			/// fallback value.
			/// </summary>
			public long OwnerID { get { return GetValue<long>("OwnerID"); } set { this["OwnerID"] = value; } }
			public bool IsOwnerIDNull() { return IsNull("OwnerID"); }

			public long ParentID { get { return GetValue<long>("ParentID"); } set { this["ParentID"] = value; } }

			public long InheritsFrom { get { return GetValue<long>("InheritsFrom"); } set { this["InheritsFrom"] = value; } }

			public long LookupParentID { get { return GetValue<long>("LookupParentID"); } set { this["LookupParentID"] = value; } }
			public bool IsLookupParentIDNull() { return IsNull("LookupParentID"); }

			public bool IsPrivate { get { return GetValue<bool>("IsPrivate"); } set { this["IsPrivate"] = value; } }
			public bool IsIsPrivateNull() { return IsNull("IsPrivate"); }

			public bool IsReadOnly { get { return GetValue<bool>("IsReadOnly"); } set { this["IsReadOnly"] = value; } }

			public bool IsNumerator { get { return GetValue<bool>("IsNumerator"); } set { this["IsNumerator"] = value; } }

			public bool ForceComment { get { return GetValue<bool>("ForceComment"); } set { this["ForceComment"] = value; } }

			public string Extra { get { return GetValue<string>("Extra", null); } set { this["Extra"] = value; } }

			public string Format { get { return GetValue<string>("Format", null); } set { this["Format"] = value; } }

			public string Properties { get { return GetValue<string>("Properties", null); } set { this["Properties"] = value; } }
		}

		[Serializable]
		public class ABFieldRightsDataTable : TypedDataTable<ABFieldRightsRow>
		{
			protected ABFieldRightsDataTable(SerializationInfo info, StreamingContext context) : base(info, context)
			{
			}

			public ABFieldRightsDataTable() : base("ABFieldRights")
			{
				AddColumn("FieldID", typeof(long));
				AddColumn("PrincipalID", typeof(long));
				AddColumn("AccessRight", typeof(int));
				// The key is the pair FieldID, PrincipalID, so one field can hold a row per
				// principal. FindByFieldIDPrincipalID hands the two values to FindByKey in this
				// same order.
				SetKey("FieldID", "PrincipalID");
			}

			public DataColumn FieldIDColumn { get { return Columns["FieldID"]; } }
			public DataColumn PrincipalIDColumn { get { return Columns["PrincipalID"]; } }
			public DataColumn AccessRightColumn { get { return Columns["AccessRight"]; } }

			public void AddABFieldRightsRow(ABFieldRightsRow row)
			{
				Rows.Add(row);
			}

			public ABFieldRightsRow NewABFieldRightsRow()
			{
				return (ABFieldRightsRow)NewRow();
			}

			public void RemoveABFieldRightsRow(ABFieldRightsRow row)
			{
				Rows.Remove(row);
			}

			public ABFieldRightsRow FindByFieldIDPrincipalID(long fieldID, long principalID)
			{
				return FindByKey(fieldID, principalID);
			}
		}

		public class ABFieldRightsRow : TypedDataRow
		{
			internal ABFieldRightsRow(DataRowBuilder builder) : base(builder)
			{
			}

			public long FieldID { get { return GetValue<long>("FieldID"); } set { this["FieldID"] = value; } }

			public long PrincipalID { get { return GetValue<long>("PrincipalID"); } set { this["PrincipalID"] = value; } }

			public int AccessRight { get { return GetValue<int>("AccessRight"); } set { this["AccessRight"] = value; } }
			/// <summary>
			/// AccessRight may be null, so test IsAccessRightNull before reading the int getter.
			/// </summary>
			public bool IsAccessRightNull() { return IsNull("AccessRight"); }
		}

		[Serializable]
		public class ABLookupValuesDataTable : TypedDataTable<ABLookupValuesRow>
		{
			protected ABLookupValuesDataTable(SerializationInfo info, StreamingContext context) : base(info, context)
			{
			}

			/// <summary>
			/// This table links lookup IDs to the field with a sort order. It is a different type
			/// from LookupValueDataSet.ABLookupValuesDataTable, which carries the full value
			/// columns, so rows of one cannot be passed to the other's AddABLookupValuesRow. No key
			/// is set here, and the table has no Find method.
			/// </summary>
			public ABLookupValuesDataTable() : base("ABLookupValues")
			{
				AddColumn("FieldID", typeof(long));
				AddColumn("LookupID", typeof(long));
				AddColumn("SortOrder", typeof(long));
			}

			public DataColumn FieldIDColumn { get { return Columns["FieldID"]; } }
			public DataColumn SortOrderColumn { get { return Columns["SortOrder"]; } }

			public void AddABLookupValuesRow(ABLookupValuesRow row)
			{
				Rows.Add(row);
			}

			public ABLookupValuesRow NewABLookupValuesRow()
			{
				return (ABLookupValuesRow)NewRow();
			}

			public void RemoveABLookupValuesRow(ABLookupValuesRow row)
			{
				Rows.Remove(row);
			}
		}

		public class ABLookupValuesRow : TypedDataRow
		{
			internal ABLookupValuesRow(DataRowBuilder builder) : base(builder)
			{
			}

			public long FieldID { get { return GetValue<long>("FieldID"); } set { this["FieldID"] = value; } }

			public long LookupID { get { return GetValue<long>("LookupID"); } set { this["LookupID"] = value; } }

			public long SortOrder { get { return GetValue<long>("SortOrder"); } set { this["SortOrder"] = value; } }
			/// <summary>
			/// SortOrder may be null; IsSortOrderNull is the check to make before reading the long
			/// getter.
			/// </summary>
			public bool IsSortOrderNull() { return IsNull("SortOrder"); }
		}
	}
}
