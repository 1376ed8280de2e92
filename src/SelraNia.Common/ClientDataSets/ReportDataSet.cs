/*
 * Defines a typed DataSet with four tables: ABReports, Principals, Rights and ReportFields. Each
 * table is a TypedDataTable subclass paired with a TypedDataRow subclass that exposes the columns
 * as properties. Each table property finds its table by the name given to the table's base
 * constructor and casts it to the nested class. Rows come detached from a table's New…Row and are
 * attached with Add…Row. Principals, Rights and ReportFields can also build a row from all its
 * values at once. Only ABReports and Principals set a key and offer a FindBy lookup.
 */
using System;
using System.Data;
using System.Runtime.Serialization;
using SelraNia.Common.DataSets;

namespace SelraNia.Common.ClientDataSets
{
	/// <summary>A saved report as the client receives and sends it: the report row, the principals it refers to, rights and the report fields. Filled by DataUtil.GetClientReportDataSet.</summary>
	[Serializable]
	public partial class ReportDataSet : DataSet
	{
		public ReportDataSet()
		{
			// A new, empty set gets its four tables here; the deserializing constructor builds
			// them the same way unless the data is binary.
			InitTables();
		}

		/// <summary>
		/// Passing false as ConstructSchema keeps the base DataSet from building the schema itself,
		/// so the tables can be added below as the nested typed classes that the property casts
		/// expect.
		/// </summary>
		protected ReportDataSet(SerializationInfo info, StreamingContext context) : base(info, context, false)
		{
			// For binary data the constructor returns before InitTables. A property then returns
			// null if no table has its name, and throws InvalidCastException if the table under
			// that name is not the typed class.
			if (IsBinarySerialized(info, context))
				return;
			// Runs before GetSerializationData so the typed tables are already in place when the
			// serialized data is read into the set.
			InitTables();
			GetSerializationData(info, context);
			TypedDataSetSerialization.RestoreExtendedProperties(this, info);
		}

		private void InitTables()
		{
			DataSetName = "ReportDataSet";
			// Each table's base-constructor name is the key its property uses with Tables[...].
			// Renaming one without the other makes that property return null.
			Tables.Add(new ABReportsDataTable());
			Tables.Add(new PrincipalsDataTable());
			Tables.Add(new RightsDataTable());
			Tables.Add(new ReportFieldsDataTable());
		}

		public ABReportsDataTable ABReports
		{
			get { return (ABReportsDataTable)Tables["ABReports"]; }
		}

		public PrincipalsDataTable Principals
		{
			get { return (PrincipalsDataTable)Tables["Principals"]; }
		}

		public RightsDataTable Rights
		{
			get { return (RightsDataTable)Tables["Rights"]; }
		}

		public ReportFieldsDataTable ReportFields
		{
			get { return (ReportFieldsDataTable)Tables["ReportFields"]; }
		}

		[Serializable]
		public class ABReportsDataTable : TypedDataTable<ABReportsRow>
		{
			protected ABReportsDataTable(SerializationInfo info, StreamingContext context) : base(info, context)
			{
			}

			public ABReportsDataTable() : base("ABReports")
			{
				// Row properties read and write by column name, so these strings must match those
				// in ABReportsRow. A type change must be matched by the getter's GetValue<T>.
				AddColumn("ReportID", typeof(long));
				AddColumn("Name", typeof(string));
				AddColumn("Criterias", typeof(string));
				AddColumn("LayoutType", typeof(int));
				AddColumn("CreatedBy", typeof(long));
				AddColumn("CreatedByDelegate", typeof(long));
				AddColumn("CreatedOn", typeof(DateTime));
				AddColumn("OwnerID", typeof(long));
				AddColumn("TStamp", typeof(int));
				AddColumn("CanEdit", typeof(bool));
				AddColumn("CanDelete", typeof(bool));
				AddColumn("CanUse", typeof(bool));
				AddColumn("ResponseColumn", typeof(string));
				AddColumn("StatusColumn", typeof(string));
				SetKey("ReportID");
			}

			public DataColumn NameColumn { get { return Columns["Name"]; } }
			public DataColumn TStampColumn { get { return Columns["TStamp"]; } }

			public void AddABReportsRow(ABReportsRow row)
			{
				Rows.Add(row);
			}

			/// <summary>
			/// Returns a detached row with this table's schema; it is in no collection until
			/// AddABReportsRow adds it. The cast relies on TypedDataTable&lt;ABReportsRow&gt;
			/// building ABReportsRow instances.
			/// </summary>
			public ABReportsRow NewABReportsRow()
			{
				return (ABReportsRow)NewRow();
			}

			public void RemoveABReportsRow(ABReportsRow row)
			{
				// DataRowCollection.Remove drops the row at once instead of marking it Deleted, so
				// the table keeps no pending deletion for it.
				Rows.Remove(row);
			}

			public ABReportsRow FindByReportID(long reportID)
			{
				return FindByKey(reportID);
			}
		}

		public class ABReportsRow : TypedDataRow
		{
			/// <summary>
			/// The constructor is internal and needs a DataRowBuilder, so code outside this
			/// assembly gets rows only through the table's NewRow.
			/// </summary>
			internal ABReportsRow(DataRowBuilder builder) : base(builder)
			{
			}

			public long ReportID { get { return GetValue<long>("ReportID"); } set { this["ReportID"] = value; } }

			/// <summary>
			/// Reference-type getters pass null to GetValue as a second argument; value-type
			/// getters such as ReportID pass none.
			/// </summary>
			public string Name { get { return GetValue<string>("Name", null); } set { this["Name"] = value; } }
			public bool IsNameNull() { return IsNull("Name"); }

			public string Criterias { get { return GetValue<string>("Criterias", null); } set { this["Criterias"] = value; } }
			public bool IsCriteriasNull() { return IsNull("Criterias"); }

			public int LayoutType { get { return GetValue<int>("LayoutType"); } set { this["LayoutType"] = value; } }

			public long CreatedBy { get { return GetValue<long>("CreatedBy"); } set { this["CreatedBy"] = value; } }

			public long CreatedByDelegate { get { return GetValue<long>("CreatedByDelegate"); } set { this["CreatedByDelegate"] = value; } }

			public DateTime CreatedOn { get { return GetValue<DateTime>("CreatedOn"); } set { this["CreatedOn"] = value; } }

			public long OwnerID { get { return GetValue<long>("OwnerID"); } set { this["OwnerID"] = value; } }
			/// <summary>
			/// OwnerID is the only numeric column of this row with a null check. Test IsOwnerIDNull
			/// before reading when the owner may be unset, since TypedDataRow.GetValue decides what
			/// a null cell yields.
			/// </summary>
			public bool IsOwnerIDNull() { return IsNull("OwnerID"); }

			public int TStamp { get { return GetValue<int>("TStamp"); } set { this["TStamp"] = value; } }

			public bool CanEdit { get { return GetValue<bool>("CanEdit"); } set { this["CanEdit"] = value; } }

			public bool CanDelete { get { return GetValue<bool>("CanDelete"); } set { this["CanDelete"] = value; } }

			public bool CanUse { get { return GetValue<bool>("CanUse"); } set { this["CanUse"] = value; } }

			public string ResponseColumn { get { return GetValue<string>("ResponseColumn", null); } set { this["ResponseColumn"] = value; } }

			public string StatusColumn { get { return GetValue<string>("StatusColumn", null); } set { this["StatusColumn"] = value; } }
		}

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
			/// Values go to AddTypedRow in the constructor's column order, so keep the parameters
			/// in step with the columns. For example, AddPrincipalsRow(7, 1, …) fills PrincipalID
			/// with 7 and TStamp with 1, then returns the new row.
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

		[Serializable]
		public class RightsDataTable : TypedDataTable<RightsRow>
		{
			protected RightsDataTable(SerializationInfo info, StreamingContext context) : base(info, context)
			{
			}

			/// <summary>
			/// Unlike Principals, no key is set, so the table has no FindBy lookup and rows are
			/// reached through Rows or Select.
			/// </summary>
			public RightsDataTable() : base("Rights")
			{
				AddColumn("PrincipalID", typeof(long));
				AddColumn("Right", typeof(int));
			}

			public DataColumn PrincipalIDColumn { get { return Columns["PrincipalID"]; } }
			public DataColumn RightColumn { get { return Columns["Right"]; } }

			public RightsRow AddRightsRow(long principalID, int right)
			{
				return AddTypedRow(principalID, right);
			}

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
		}

		public class RightsRow : TypedDataRow
		{
			internal RightsRow(DataRowBuilder builder) : base(builder)
			{
			}

			public long PrincipalID { get { return GetValue<long>("PrincipalID"); } set { this["PrincipalID"] = value; } }

			public int Right { get { return GetValue<int>("Right"); } set { this["Right"] = value; } }
			public bool IsRightNull() { return IsNull("Right"); }
		}

		[Serializable]
		public class ReportFieldsDataTable : TypedDataTable<ReportFieldsRow>
		{
			protected ReportFieldsDataTable(SerializationInfo info, StreamingContext context) : base(info, context)
			{
			}

			public ReportFieldsDataTable() : base("ReportFields")
			{
				// No key is set here, so ReportFields offers no FindBy lookup.
				AddColumn("FieldID", typeof(long));
				AddColumn("FieldName", typeof(string));
				AddColumn("Visible", typeof(bool));
				AddColumn("Grouped", typeof(bool));
				AddColumn("IsLink", typeof(bool));
				AddColumn("Count", typeof(int));
				AddColumn("SortOrder", typeof(int));
			}

			public DataColumn FieldIDColumn { get { return Columns["FieldID"]; } }
			public DataColumn SortOrderColumn { get { return Columns["SortOrder"]; } }

			/// <summary>
			/// Takes seven values in column order. For example, AddReportFieldsRow(3, "Name", true,
			/// false, false, 0, 1) gives a visible, ungrouped, non-link field with FieldID 3 and
			/// SortOrder 1.
			/// </summary>
			public ReportFieldsRow AddReportFieldsRow(long fieldID, string fieldName, bool visible, bool grouped, bool isLink, int count, int sortOrder)
			{
				return AddTypedRow(fieldID, fieldName, visible, grouped, isLink, count, sortOrder);
			}

			public void AddReportFieldsRow(ReportFieldsRow row)
			{
				Rows.Add(row);
			}

			public ReportFieldsRow NewReportFieldsRow()
			{
				return (ReportFieldsRow)NewRow();
			}

			public void RemoveReportFieldsRow(ReportFieldsRow row)
			{
				Rows.Remove(row);
			}
		}

		public class ReportFieldsRow : TypedDataRow
		{
			internal ReportFieldsRow(DataRowBuilder builder) : base(builder)
			{
			}

			public long FieldID { get { return GetValue<long>("FieldID"); } set { this["FieldID"] = value; } }

			public string FieldName { get { return GetValue<string>("FieldName", null); } set { this["FieldName"] = value; } }

			public bool Visible { get { return GetValue<bool>("Visible"); } set { this["Visible"] = value; } }

			public bool Grouped { get { return GetValue<bool>("Grouped"); } set { this["Grouped"] = value; } }

			public bool IsLink { get { return GetValue<bool>("IsLink"); } set { this["IsLink"] = value; } }

			public int Count { get { return GetValue<int>("Count"); } set { this["Count"] = value; } }

			public int SortOrder { get { return GetValue<int>("SortOrder"); } set { this["SortOrder"] = value; } }
			/// <summary>
			/// SortOrder is the only column of this row with a null check.
			/// </summary>
			public bool IsSortOrderNull() { return IsNull("SortOrder"); }
		}
	}
}
