/*
 * Holds one report record in ABReports and its per-principal access rows in ABReportPrincipals, as
 * typed tables built on TypedDataTable and TypedDataRow. Callers get a detached row from
 * New...Row, set its properties and insert it with Add...Row, while Find... methods look rows up
 * through each table's primary key. The two tables share only ReportID values: no relation links
 * them, so removing a report row leaves its principal rows in place. Value-typed reads throw
 * StrongTypingException on DBNull, while string reads return null.
 */
using System;
using System.Data;
using System.Runtime.Serialization;

namespace SelraNia.Common.DataSets
{
	/// <summary>Cache data set of one report: the ABReports record and its principals (keyed by ReportID).</summary>
	[Serializable]
	public partial class ReportDBDataSet : DataSet
	{
		public ReportDBDataSet()
		{
			InitTables();
		}

		protected ReportDBDataSet(SerializationInfo info, StreamingContext context) : base(info, context, false)
		{
			// For a binary payload the base constructor has already restored the contents, so no
			// tables are added a second time. For XML it restored nothing, because constructSchema
			// is false.
			if (IsBinarySerialized(info, context))
				return;
			// The typed tables must exist before GetSerializationData, which loads the serialized
			// XML schema and data into the set.
			InitTables();
			GetSerializationData(info, context);
			// Copies the set's extended properties from the serialization entries. They come from
			// the saved property collection if one is present, otherwise from the XML schema text.
			TypedDataSetSerialization.RestoreExtendedProperties(this, info);
		}

		private void InitTables()
		{
			DataSetName = "ReportDBDataSet";
			Tables.Add(new ABReportsDataTable());
			Tables.Add(new ABReportPrincipalsDataTable());
		}

		public ABReportsDataTable ABReports
		{
			// The lookup is by name, so this string must match the name the table passes to its
			// base constructor. An unmatched name yields null here rather than an exception.
			get { return (ABReportsDataTable)Tables["ABReports"]; }
		}

		public ABReportPrincipalsDataTable ABReportPrincipals
		{
			get { return (ABReportPrincipalsDataTable)Tables["ABReportPrincipals"]; }
		}

		[Serializable]
		public class ABReportsDataTable : TypedDataTable<ABReportsRow>
		{
			protected ABReportsDataTable(SerializationInfo info, StreamingContext context) : base(info, context)
			{
			}

			public ABReportsDataTable() : base("ABReports")
			{
				AddColumn("ReportID", typeof(long));
				AddColumn("TStamp", typeof(int));
				AddColumn("ReportName", typeof(string));
				AddColumn("Criterias", typeof(string));
				AddColumn("Fields", typeof(string));
				AddColumn("ReportType", typeof(int));
				AddColumn("ResponseColumn", typeof(string));
				AddColumn("StatusColumn", typeof(string));
				AddColumn("CreatedOn", typeof(DateTime));
				AddColumn("CreatedBy", typeof(long));
				AddColumn("CreatedByDelegate", typeof(long));
				AddColumn("OwnerID", typeof(long));
				// The primary key makes ReportID unique and non-null. Adding a second row with the
				// same ReportID, or a row without one, throws, and the key is what lets
				// FindByReportID work.
				SetKey("ReportID");
			}

			public DataColumn TStampColumn { get { return Columns["TStamp"]; } }

			public void AddABReportsRow(ABReportsRow row)
			{
				Rows.Add(row);
			}

			/// <summary>
			/// The new row is detached with every column DBNull. Reading ReportID or another
			/// value-typed property throws until that property is set, and the row joins the table
			/// only through AddABReportsRow.
			/// </summary>
			public ABReportsRow NewABReportsRow()
			{
				return (ABReportsRow)NewRow();
			}

			/// <summary>
			/// Rows.Remove drops the row at once instead of marking it Deleted, so the removal
			/// appears in no change set.
			/// </summary>
			public void RemoveABReportsRow(ABReportsRow row)
			{
				Rows.Remove(row);
			}

			public ABReportsRow FindByReportID(long reportID)
			{
				// Returns null when no row has this ReportID.
				return FindByKey(reportID);
			}
		}

		public class ABReportsRow : TypedDataRow
		{
			internal ABReportsRow(DataRowBuilder builder) : base(builder)
			{
			}

			public long ReportID { get { return GetValue<long>("ReportID"); } set { this["ReportID"] = value; } }

			public int TStamp { get { return GetValue<int>("TStamp"); } set { this["TStamp"] = value; } }

			/// <summary>
			/// Every string property reads through the overload with a default, so DBNull comes
			/// back as null and never throws.
			/// </summary>
			public string ReportName { get { return GetValue<string>("ReportName", null); } set { this["ReportName"] = value; } }

			public string Criterias { get { return GetValue<string>("Criterias", null); } set { this["Criterias"] = value; } }
			public bool IsCriteriasNull() { return IsNull("Criterias"); }

			public string Fields { get { return GetValue<string>("Fields", null); } set { this["Fields"] = value; } }

			public int ReportType { get { return GetValue<int>("ReportType"); } set { this["ReportType"] = value; } }

			public string ResponseColumn { get { return GetValue<string>("ResponseColumn", null); } set { this["ResponseColumn"] = value; } }

			public string StatusColumn { get { return GetValue<string>("StatusColumn", null); } set { this["StatusColumn"] = value; } }

			public DateTime CreatedOn { get { return GetValue<DateTime>("CreatedOn"); } set { this["CreatedOn"] = value; } }

			public long CreatedBy { get { return GetValue<long>("CreatedBy"); } set { this["CreatedBy"] = value; } }

			public long CreatedByDelegate { get { return GetValue<long>("CreatedByDelegate"); } set { this["CreatedByDelegate"] = value; } }

			/// <summary>
			/// This getter throws StrongTypingException on DBNull, so call IsOwnerIDNull first when
			/// the owner may be unset. OwnerID is the only value-typed column here that has such a
			/// check.
			/// </summary>
			public long OwnerID { get { return GetValue<long>("OwnerID"); } set { this["OwnerID"] = value; } }
			public bool IsOwnerIDNull() { return IsNull("OwnerID"); }
		}

		[Serializable]
		public class ABReportPrincipalsDataTable : TypedDataTable<ABReportPrincipalsRow>
		{
			protected ABReportPrincipalsDataTable(SerializationInfo info, StreamingContext context) : base(info, context)
			{
			}

			public ABReportPrincipalsDataTable() : base("ABReportPrincipals")
			{
				AddColumn("ReportID", typeof(long));
				AddColumn("PrincipalID", typeof(long));
				AddColumn("AccessRight", typeof(int));
				// The composite key allows one row per report and principal pair.
				// FindByReportIDPrincipalID passes both values in this same order.
				SetKey("ReportID", "PrincipalID");
			}

			public DataColumn PrincipalIDColumn { get { return Columns["PrincipalID"]; } }
			public DataColumn AccessRightColumn { get { return Columns["AccessRight"]; } }

			public void AddABReportPrincipalsRow(ABReportPrincipalsRow row)
			{
				Rows.Add(row);
			}

			public ABReportPrincipalsRow NewABReportPrincipalsRow()
			{
				return (ABReportPrincipalsRow)NewRow();
			}

			public void RemoveABReportPrincipalsRow(ABReportPrincipalsRow row)
			{
				Rows.Remove(row);
			}

			public ABReportPrincipalsRow FindByReportIDPrincipalID(long reportID, long principalID)
			{
				return FindByKey(reportID, principalID);
			}
		}

		public class ABReportPrincipalsRow : TypedDataRow
		{
			internal ABReportPrincipalsRow(DataRowBuilder builder) : base(builder)
			{
			}

			public long ReportID { get { return GetValue<long>("ReportID"); } set { this["ReportID"] = value; } }

			public long PrincipalID { get { return GetValue<long>("PrincipalID"); } set { this["PrincipalID"] = value; } }

			/// <summary>
			/// AccessRight may be DBNull, and this getter then throws, so check IsAccessRightNull
			/// first.
			/// </summary>
			public int AccessRight { get { return GetValue<int>("AccessRight"); } set { this["AccessRight"] = value; } }
			public bool IsAccessRightNull() { return IsNull("AccessRight"); }
		}
	}
}
