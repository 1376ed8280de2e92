/*
 * Holds one lookup value of a list field in a single typed table: its text and key, the owning
 * field, an optional parent value, a sort order, and enabled and default flags. InitTables builds
 * the table in the default constructor and on the XML deserialization path. A binary payload is
 * rebuilt by the base constructor, and the table is only looked up by name afterwards. Rows are
 * created detached by NewABLookupValuesRow and attached with AddABLookupValuesRow.
 */
using System;
using System.Data;
using System.Runtime.Serialization;

namespace SelraNia.Common.DataSets
{
	/// <summary>Cache data set of one lookup value (ABLookupValues, keyed by LookupID).</summary>
	[Serializable]
	public partial class LookupValueDataSet : DataSet
	{
		public LookupValueDataSet()
		{
			InitTables();
		}

		protected LookupValueDataSet(SerializationInfo info, StreamingContext context) : base(info, context, false)
		{
			if (IsBinarySerialized(info, context))
				return;
			InitTables();
			GetSerializationData(info, context);
			TypedDataSetSerialization.RestoreExtendedProperties(this, info);
		}

		private void InitTables()
		{
			DataSetName = "LookupValueDataSet";
			// The table is named ABLookupValues like the narrower link table in FieldDataSet, but
			// it is a separate nested type with ten columns. Code must use the class that belongs
			// to the data set it works with.
			Tables.Add(new ABLookupValuesDataTable());
		}

		public ABLookupValuesDataTable ABLookupValues
		{
			get { return (ABLookupValuesDataTable)Tables["ABLookupValues"]; }
		}

		[Serializable]
		public class ABLookupValuesDataTable : TypedDataTable<ABLookupValuesRow>
		{
			protected ABLookupValuesDataTable(SerializationInfo info, StreamingContext context) : base(info, context)
			{
			}

			public ABLookupValuesDataTable() : base("ABLookupValues")
			{
				AddColumn("LookupID", typeof(long));
				AddColumn("TStamp", typeof(int));
				AddColumn("FieldID", typeof(long));
				AddColumn("Value", typeof(string));
				AddColumn("Key", typeof(string));
				AddColumn("ParentLookupID", typeof(long));
				AddColumn("SortOrder", typeof(long));
				AddColumn("Enabled", typeof(bool));
				AddColumn("IsDefault", typeof(bool));
				AddColumn("ExternalSourceKey", typeof(string));
				// LookupID alone is the key used by FindByLookupID; FieldID, ParentLookupID and
				// the other columns are not part of it.
				SetKey("LookupID");
			}

			public DataColumn TStampColumn { get { return Columns["TStamp"]; } }
			public DataColumn FieldIDColumn { get { return Columns["FieldID"]; } }
			public DataColumn ValueColumn { get { return Columns["Value"]; } }
			public DataColumn KeyColumn { get { return Columns["Key"]; } }
			public DataColumn ParentLookupIDColumn { get { return Columns["ParentLookupID"]; } }
			public DataColumn SortOrderColumn { get { return Columns["SortOrder"]; } }
			public DataColumn EnabledColumn { get { return Columns["Enabled"]; } }
			/// <summary>
			/// ExternalSourceKey has no column property, so it is reached only through the row's
			/// ExternalSourceKey accessor or by name.
			/// </summary>
			public DataColumn IsDefaultColumn { get { return Columns["IsDefault"]; } }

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
				// Removes the row outright rather than marking it Deleted, so no pending deletion
				// remains in the data set.
				Rows.Remove(row);
			}

			public ABLookupValuesRow FindByLookupID(long lookupID)
			{
				return FindByKey(lookupID);
			}
		}

		public class ABLookupValuesRow : TypedDataRow
		{
			internal ABLookupValuesRow(DataRowBuilder builder) : base(builder)
			{
			}

			public long LookupID { get { return GetValue<long>("LookupID"); } set { this["LookupID"] = value; } }

			public int TStamp { get { return GetValue<int>("TStamp"); } set { this["TStamp"] = value; } }

			public long FieldID { get { return GetValue<long>("FieldID"); } set { this["FieldID"] = value; } }

			public string Value { get { return GetValue<string>("Value", null); } set { this["Value"] = value; } }

			public string Key { get { return GetValue<string>("Key", null); } set { this["Key"] = value; } }

			public long ParentLookupID { get { return GetValue<long>("ParentLookupID"); } set { this["ParentLookupID"] = value; } }
			/// <summary>
			/// ParentLookupID, SortOrder, Enabled and IsDefault may be null. Test the matching
			/// IsXNull method before reading their value-type getters, which take no fallback.
			/// </summary>
			public bool IsParentLookupIDNull() { return IsNull("ParentLookupID"); }

			public long SortOrder { get { return GetValue<long>("SortOrder"); } set { this["SortOrder"] = value; } }
			public bool IsSortOrderNull() { return IsNull("SortOrder"); }

			public bool Enabled { get { return GetValue<bool>("Enabled"); } set { this["Enabled"] = value; } }
			public bool IsEnabledNull() { return IsNull("Enabled"); }

			public bool IsDefault { get { return GetValue<bool>("IsDefault"); } set { this["IsDefault"] = value; } }
			public bool IsIsDefaultNull() { return IsNull("IsDefault"); }

			public string ExternalSourceKey { get { return GetValue<string>("ExternalSourceKey", null); } set { this["ExternalSourceKey"] = value; } }
		}
	}
}
