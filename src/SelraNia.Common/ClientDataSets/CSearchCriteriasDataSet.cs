/*
 * Holds search criteria as two tables, Criterias and Values, joined on CriteriaID by the relation
 * "Criterias_Values". Each new criterion gets a negative auto-incremented ID. Its values are rows
 * carrying that same CriteriaID, and each side reaches the other through the relation, looked up
 * by name. For the XML format, deserialization rebuilds both tables and the relation before
 * reading the data.
 */
using System;
using System.Data;
using System.Runtime.Serialization;
using SelraNia.Common.DataSets;

namespace SelraNia.Common.ClientDataSets
{
	/// <summary>The criteria of a search (its Criterias XML): each criterion (field, field type, operator) with its values.</summary>
	[Serializable]
	public partial class CSearchCriteriasDataSet : DataSet
	{
		public CSearchCriteriasDataSet()
		{
			InitTables();
		}

		/// <summary>
		/// InitTables must come before GetSerializationData, because both the Criterias and Values
		/// rows are read into tables that already exist.
		/// </summary>
		protected CSearchCriteriasDataSet(SerializationInfo info, StreamingContext context) : base(info, context, false)
		{
			// For the binary format, the base constructor has already restored tables, relation
			// and rows, so adding them again here would clash with the existing names.
			if (IsBinarySerialized(info, context))
				return;
			InitTables();
			GetSerializationData(info, context);
			TypedDataSetSerialization.RestoreExtendedProperties(this, info);
		}

		private void InitTables()
		{
			DataSetName = "CSearchCriteriasDataSet";
			Tables.Add(new CriteriasDataTable());
			Tables.Add(new ValuesDataTable());
			// The relation is added after both tables because it takes one column from each.
			// Passing false creates no unique or foreign-key constraints, so a Values row may hold
			// a CriteriaID with no matching criterion, and removing a criterion leaves its values
			// in place.
			Relations.Add(new DataRelation("Criterias_Values", Criterias.CriteriaIDColumn, Values.CriteriaIDColumn, false));
		}

		public CriteriasDataTable Criterias
		{
			get { return (CriteriasDataTable)Tables["Criterias"]; }
		}

		public ValuesDataTable Values
		{
			get { return (ValuesDataTable)Tables["Values"]; }
		}

		[Serializable]
		public class CriteriasDataTable : TypedDataTable<CriteriasRow>
		{
			protected CriteriasDataTable(SerializationInfo info, StreamingContext context) : base(info, context)
			{
			}

			public CriteriasDataTable() : base("Criterias")
			{
				AddColumn("CriteriaID", typeof(int));
				AddColumn("Field", typeof(string));
				AddColumn("FieldType", typeof(string));
				AddColumn("Operator", typeof(string));
				// CriteriaID counts down from -1: the first new row gets -1, the next -2, and so
				// on.
				Columns["CriteriaID"].AutoIncrement = true;
				Columns["CriteriaID"].AutoIncrementSeed = -1;
				Columns["CriteriaID"].AutoIncrementStep = -1;
				SetKey("CriteriaID");
			}

			public DataColumn CriteriaIDColumn { get { return Columns["CriteriaID"]; } }
			public DataColumn FieldColumn { get { return Columns["Field"]; } }
			public DataColumn FieldTypeColumn { get { return Columns["FieldType"]; } }

			/// <summary>
			/// Names only Field, FieldType and Operator, leaving CriteriaID to the auto-increment.
			/// For example, the first call on an empty table yields a row with CriteriaID -1.
			/// </summary>
			public CriteriasRow AddCriteriasRow(string field, string fieldType, string @operator)
			{
				return AddNamedRow(new[] { "Field", "FieldType", "Operator" }, field, fieldType, @operator);
			}

			public void AddCriteriasRow(CriteriasRow row)
			{
				Rows.Add(row);
			}

			public CriteriasRow NewCriteriasRow()
			{
				return (CriteriasRow)NewRow();
			}

			public void RemoveCriteriasRow(CriteriasRow row)
			{
				Rows.Remove(row);
			}

			/// <summary>
			/// Pass the negative ID that the row received when it was created.
			/// </summary>
			public CriteriasRow FindByCriteriaID(int criteriaID)
			{
				return FindByKey(criteriaID);
			}
		}

		public class CriteriasRow : TypedDataRow
		{
			internal CriteriasRow(DataRowBuilder builder) : base(builder)
			{
			}

			public int CriteriaID { get { return GetValue<int>("CriteriaID"); } set { this["CriteriaID"] = value; } }

			public string Field { get { return GetValue<string>("Field", null); } set { this["Field"] = value; } }

			public string FieldType { get { return GetValue<string>("FieldType", null); } set { this["FieldType"] = value; } }

			public string Operator { get { return GetValue<string>("Operator", null); } set { this["Operator"] = value; } }

			/// <summary>
			/// Returns the Values rows whose CriteriaID equals this row's, found through the named
			/// relation. A criterion with no values gives an empty array.
			/// </summary>
			public ValuesRow[] GetValuesRows()
			{
				return Array.ConvertAll(GetChildRows("Criterias_Values"), r => (ValuesRow)r);
			}
		}

		[Serializable]
		public class ValuesDataTable : TypedDataTable<ValuesRow>
		{
			protected ValuesDataTable(SerializationInfo info, StreamingContext context) : base(info, context)
			{
			}

			/// <summary>
			/// No key is set, so one criterion may have any number of value rows, including
			/// repeated values.
			/// </summary>
			public ValuesDataTable() : base("Values")
			{
				AddColumn("CriteriaID", typeof(int));
				AddColumn("Value", typeof(string));
			}

			public DataColumn CriteriaIDColumn { get { return Columns["CriteriaID"]; } }
			public DataColumn ValueColumn { get { return Columns["Value"]; } }

			/// <summary>
			/// Set the row's CriteriaID first, directly or through its CriteriasRow setter;
			/// otherwise the row belongs to no criterion.
			/// </summary>
			public void AddValuesRow(ValuesRow row)
			{
				Rows.Add(row);
			}

			public ValuesRow NewValuesRow()
			{
				return (ValuesRow)NewRow();
			}

			public void RemoveValuesRow(ValuesRow row)
			{
				Rows.Remove(row);
			}
		}

		public class ValuesRow : TypedDataRow
		{
			internal ValuesRow(DataRowBuilder builder) : base(builder)
			{
			}

			public int CriteriaID { get { return GetValue<int>("CriteriaID"); } set { this["CriteriaID"] = value; } }

			public string Value { get { return GetValue<string>("Value", null); } set { this["Value"] = value; } }

			public CriteriasRow CriteriasRow
			{
				// Returns null when no criterion has this row's CriteriaID.
				get { return (CriteriasRow)GetParentRow("Criterias_Values"); }
				// Copies the parent's CriteriaID into this row. The relation is looked up through
				// Table.DataSet, so the Values table must already belong to a data set.
				set { SetParentRow(value, Table.DataSet.Relations["Criterias_Values"]); }
			}
		}
	}
}
