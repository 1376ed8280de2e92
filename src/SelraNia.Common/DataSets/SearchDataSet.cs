/*
 * Holds one saved search in ABSearches and its per-principal rows in ABSearchPrincipals, as typed
 * tables built on TypedDataTable and TypedDataRow. A caller takes a detached row from New...Row,
 * fills it and inserts it with Add...Row, and Find... methods look rows up through the primary
 * keys. The tables correspond only by equal SearchID values, because no relation is defined, so
 * removing a search leaves its principal rows. Besides the access right, each principal row
 * carries a Directives string.
 */
using System;
using System.Data;
using System.Runtime.Serialization;

namespace SelraNia.Common.DataSets
{
	/// <summary>Cache data set of one saved search: the ABSearches record and its principals (keyed by SearchID).</summary>
	[Serializable]
	public partial class SearchDataSet : DataSet
	{
		public SearchDataSet()
		{
			InitTables();
		}

		protected SearchDataSet(SerializationInfo info, StreamingContext context) : base(info, context, false)
		{
			// After a binary payload the base constructor has already restored the contents, so no
			// tables are added again. For XML it has done nothing yet, because constructSchema is
			// false.
			if (IsBinarySerialized(info, context))
				return;
			// The tables must be created first, because GetSerializationData loads the serialized
			// schema and rows into the existing set.
			InitTables();
			GetSerializationData(info, context);
			// Restores extended properties from the saved property collection, or else from the
			// XML schema entry.
			TypedDataSetSerialization.RestoreExtendedProperties(this, info);
		}

		private void InitTables()
		{
			DataSetName = "SearchDataSet";
			Tables.Add(new ABSearchesDataTable());
			Tables.Add(new ABSearchPrincipalsDataTable());
		}

		public ABSearchesDataTable ABSearches
		{
			// The name must equal the one in ABSearchesDataTable's base call, or this returns
			// null.
			get { return (ABSearchesDataTable)Tables["ABSearches"]; }
		}

		public ABSearchPrincipalsDataTable ABSearchPrincipals
		{
			get { return (ABSearchPrincipalsDataTable)Tables["ABSearchPrincipals"]; }
		}

		[Serializable]
		public class ABSearchesDataTable : TypedDataTable<ABSearchesRow>
		{
			protected ABSearchesDataTable(SerializationInfo info, StreamingContext context) : base(info, context)
			{
			}

			public ABSearchesDataTable() : base("ABSearches")
			{
				AddColumn("SearchID", typeof(long));
				AddColumn("TStamp", typeof(int));
				AddColumn("SearchName", typeof(string));
				AddColumn("ABQL", typeof(string));
				AddColumn("SearchType", typeof(int));
				AddColumn("CrossData", typeof(int));
				AddColumn("CreatedOn", typeof(DateTime));
				AddColumn("CreatedBy", typeof(long));
				AddColumn("CreatedByDelegate", typeof(long));
				AddColumn("OwnerID", typeof(long));
				// The key makes SearchID unique and non-null, so adding a duplicate or a missing
				// SearchID throws. FindBySearchID depends on this key.
				SetKey("SearchID");
			}

			public DataColumn TStampColumn { get { return Columns["TStamp"]; } }
			public DataColumn CrossDataColumn { get { return Columns["CrossData"]; } }

			public void AddABSearchesRow(ABSearchesRow row)
			{
				Rows.Add(row);
			}

			public ABSearchesRow NewABSearchesRow()
			{
				// The row is detached and every column is DBNull until set. Until then,
				// value-typed getters such as SearchID throw StrongTypingException.
				return (ABSearchesRow)NewRow();
			}

			public void RemoveABSearchesRow(ABSearchesRow row)
			{
				// The row is removed outright rather than marked Deleted, so no pending deletion
				// is left for a later change set.
				Rows.Remove(row);
			}

			public ABSearchesRow FindBySearchID(long searchID)
			{
				// Returns null if no row carries this SearchID.
				return FindByKey(searchID);
			}
		}

		public class ABSearchesRow : TypedDataRow
		{
			internal ABSearchesRow(DataRowBuilder builder) : base(builder)
			{
			}

			public long SearchID { get { return GetValue<long>("SearchID"); } set { this["SearchID"] = value; } }

			public int TStamp { get { return GetValue<int>("TStamp"); } set { this["TStamp"] = value; } }

			public string SearchName { get { return GetValue<string>("SearchName", null); } set { this["SearchName"] = value; } }

			/// <summary>
			/// A DBNull query text reads back as null.
			/// </summary>
			public string ABQL { get { return GetValue<string>("ABQL", null); } set { this["ABQL"] = value; } }

			public int SearchType { get { return GetValue<int>("SearchType"); } set { this["SearchType"] = value; } }

			/// <summary>
			/// CrossData may be unset, and this getter throws on DBNull. Check IsCrossDataNull
			/// first, or filter on CrossDataColumn.
			/// </summary>
			public int CrossData { get { return GetValue<int>("CrossData"); } set { this["CrossData"] = value; } }
			public bool IsCrossDataNull() { return IsNull("CrossData"); }

			public DateTime CreatedOn { get { return GetValue<DateTime>("CreatedOn"); } set { this["CreatedOn"] = value; } }

			public long CreatedBy { get { return GetValue<long>("CreatedBy"); } set { this["CreatedBy"] = value; } }

			public long CreatedByDelegate { get { return GetValue<long>("CreatedByDelegate"); } set { this["CreatedByDelegate"] = value; } }

			/// <summary>
			/// The getter throws on DBNull, so guard it with IsOwnerIDNull. CreatedOn, CreatedBy
			/// and CreatedByDelegate have no such check and must be set before they are read.
			/// </summary>
			public long OwnerID { get { return GetValue<long>("OwnerID"); } set { this["OwnerID"] = value; } }
			public bool IsOwnerIDNull() { return IsNull("OwnerID"); }
		}

		[Serializable]
		public class ABSearchPrincipalsDataTable : TypedDataTable<ABSearchPrincipalsRow>
		{
			protected ABSearchPrincipalsDataTable(SerializationInfo info, StreamingContext context) : base(info, context)
			{
			}

			public ABSearchPrincipalsDataTable() : base("ABSearchPrincipals")
			{
				AddColumn("SearchID", typeof(long));
				AddColumn("PrincipalID", typeof(long));
				AddColumn("AccessRight", typeof(int));
				AddColumn("Directives", typeof(string));
				// The composite key allows one row per search and principal. The Find method takes
				// SearchID first, then PrincipalID.
				SetKey("SearchID", "PrincipalID");
			}

			public DataColumn PrincipalIDColumn { get { return Columns["PrincipalID"]; } }
			public DataColumn AccessRightColumn { get { return Columns["AccessRight"]; } }

			public void AddABSearchPrincipalsRow(ABSearchPrincipalsRow row)
			{
				Rows.Add(row);
			}

			public ABSearchPrincipalsRow NewABSearchPrincipalsRow()
			{
				return (ABSearchPrincipalsRow)NewRow();
			}

			public void RemoveABSearchPrincipalsRow(ABSearchPrincipalsRow row)
			{
				Rows.Remove(row);
			}

			public ABSearchPrincipalsRow FindBySearchIDPrincipalID(long searchID, long principalID)
			{
				return FindByKey(searchID, principalID);
			}
		}

		public class ABSearchPrincipalsRow : TypedDataRow
		{
			internal ABSearchPrincipalsRow(DataRowBuilder builder) : base(builder)
			{
			}

			public long SearchID { get { return GetValue<long>("SearchID"); } set { this["SearchID"] = value; } }

			public long PrincipalID { get { return GetValue<long>("PrincipalID"); } set { this["PrincipalID"] = value; } }

			/// <summary>
			/// Check IsAccessRightNull first, since a DBNull access right throws here.
			/// </summary>
			public int AccessRight { get { return GetValue<int>("AccessRight"); } set { this["AccessRight"] = value; } }
			public bool IsAccessRightNull() { return IsNull("AccessRight"); }

			/// <summary>
			/// Directives has no null check method; a DBNull value simply reads as null.
			/// </summary>
			public string Directives { get { return GetValue<string>("Directives", null); } set { this["Directives"] = value; } }
		}
	}
}
