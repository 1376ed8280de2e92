/*
 * Defines a typed DataSet that carries one saved search between client and server in five tables:
 * the search itself, principals referenced by ID, per-principal rights, folder filters and
 * hierarchy filters. Tables hold plain ID columns and no DataRelation is declared, so rows link
 * only by matching PrincipalID values. Every typed table follows the same pattern of building its
 * columns in its constructor and wrapping Rows/NewRow/FindByKey in typed helpers. Extra scalar
 * settings live in ExtendedProperties as invariant-culture strings, read back through GetProperty.
 */
using System;
using System.Data;
using System.Runtime.Serialization;
using System.Globalization;
using SelraNia.Common.DataSets;
using SelraNia.Common.Logging;
using SelraNia.Common.Search;

namespace SelraNia.Common.ClientDataSets
{
	/// <summary>A saved search as the client receives and sends it: the search row, the principals it refers to, rights and folder and hierarchy filters. Filled by DataUtil.GetClientSearchDataSet.</summary>
	[Serializable]
	public partial class CSearchDataSet : DataSet
	{
		public CSearchDataSet()
		{
			InitTables();
		}

		/// <summary>
		/// Passes constructSchema false, so the base does not rebuild the schema from the
		/// serialized data; the schema comes from InitTables instead.
		/// </summary>
		protected CSearchDataSet(SerializationInfo info, StreamingContext context) : base(info, context, false)
		{
			// In binary remoting format the base constructor restores tables and rows itself, so
			// InitTables would add a second table under each name.
			if (IsBinarySerialized(info, context))
				return;
			// The typed tables must exist before GetSerializationData loads rows into them by
			// table name.
			InitTables();
			GetSerializationData(info, context);
			TypedDataSetSerialization.RestoreExtendedProperties(this, info);
		}

		/// <summary>
		/// The five names passed to each table's base constructor are the keys the accessor
		/// properties below look up, so renaming one means changing both places.
		/// </summary>
		private void InitTables()
		{
			DataSetName = "CSearchDataSet";
			Tables.Add(new SearchDataTable());
			Tables.Add(new PrincipalsDataTable());
			Tables.Add(new RightsDataTable());
			Tables.Add(new FolderFilterDataTable());
			Tables.Add(new HierarchyFilterDataTable());
		}

		public SearchDataTable Search
		{
			// The cast assumes the table under this name is the typed one added in InitTables; a
			// plain DataTable under this name would throw InvalidCastException.
			get { return (SearchDataTable)Tables["Search"]; }
		}

		public PrincipalsDataTable Principals
		{
			get { return (PrincipalsDataTable)Tables["Principals"]; }
		}

		public RightsDataTable Rights
		{
			get { return (RightsDataTable)Tables["Rights"]; }
		}

		public FolderFilterDataTable FolderFilter
		{
			get { return (FolderFilterDataTable)Tables["FolderFilter"]; }
		}

		public HierarchyFilterDataTable HierarchyFilter
		{
			get { return (HierarchyFilterDataTable)Tables["HierarchyFilter"]; }
		}

		[Serializable]
		public class SearchDataTable : TypedDataTable<SearchRow>
		{
			protected SearchDataTable(SerializationInfo info, StreamingContext context) : base(info, context)
			{
			}

			public SearchDataTable() : base("Search")
			{
				// Column order matters: the typed AddSearchRow overload passes its values
				// positionally in exactly this order.
				AddColumn("SearchID", typeof(long));
				AddColumn("Name", typeof(string));
				AddColumn("Criterias", typeof(string));
				AddColumn("SearchType", typeof(int));
				AddColumn("CreatedBy", typeof(long));
				AddColumn("CreatedByDelegate", typeof(long));
				AddColumn("CreatedOn", typeof(DateTime));
				AddColumn("OwnerID", typeof(long));
				AddColumn("CrossData", typeof(int));
				AddColumn("TStamp", typeof(int));
				AddColumn("CanEdit", typeof(bool));
				AddColumn("CanDelete", typeof(bool));
				AddColumn("CanUse", typeof(bool));
				// FindBySearchID looks rows up through this key column.
				SetKey("SearchID");
			}

			public DataColumn SearchIDColumn { get { return Columns["SearchID"]; } }
			public DataColumn NameColumn { get { return Columns["Name"]; } }
			public DataColumn CrossDataColumn { get { return Columns["CrossData"]; } }
			public DataColumn TStampColumn { get { return Columns["TStamp"]; } }

			public void AddSearchRow(SearchRow row)
			{
				Rows.Add(row);
			}

			public SearchRow NewSearchRow()
			{
				return (SearchRow)NewRow();
			}

			public void RemoveSearchRow(SearchRow row)
			{
				Rows.Remove(row);
			}

			public SearchRow FindBySearchID(long searchID)
			{
				return FindByKey(searchID);
			}

			/// <summary>
			/// Takes principal rows instead of IDs and stores only each one's PrincipalID; a null
			/// row becomes a null cell, e.g. owner null leaves OwnerID empty.
			/// </summary>
			public SearchRow AddSearchRow(long searchID, string name, string criterias, int searchType, PrincipalsRow createdBy, PrincipalsRow createdByDelegate,
				DateTime createdOn, PrincipalsRow owner, int crossData, int tStamp, bool canEdit, bool canDelete, bool canUse)
			{
				return AddTypedRow(searchID, name, criterias, searchType, createdBy == null ? (object)null : createdBy.PrincipalID,
					createdByDelegate == null ? (object)null : createdByDelegate.PrincipalID, createdOn, owner == null ? (object)null : owner.PrincipalID,
					crossData, tStamp, canEdit, canDelete, canUse);
			}
		}

		public class SearchRow : TypedDataRow
		{
			internal SearchRow(DataRowBuilder builder) : base(builder)
			{
			}

			public long SearchID { get { return GetValue<long>("SearchID"); } set { this["SearchID"] = value; } }

			/// <summary>
			/// The null argument is the fallback GetValue is given for this text column; the
			/// value-typed getters below pass none.
			/// </summary>
			public string Name { get { return GetValue<string>("Name", null); } set { this["Name"] = value; } }
			public bool IsNameNull() { return IsNull("Name"); }

			public string Criterias { get { return GetValue<string>("Criterias", null); } set { this["Criterias"] = value; } }
			public bool IsCriteriasNull() { return IsNull("Criterias"); }

			/// <summary>
			/// Only Name, Criterias, OwnerID and CrossData have Is...Null checks; callers test
			/// those before reading the typed getter.
			/// </summary>
			public int SearchType { get { return GetValue<int>("SearchType"); } set { this["SearchType"] = value; } }

			public long CreatedBy { get { return GetValue<long>("CreatedBy"); } set { this["CreatedBy"] = value; } }

			public long CreatedByDelegate { get { return GetValue<long>("CreatedByDelegate"); } set { this["CreatedByDelegate"] = value; } }

			public DateTime CreatedOn { get { return GetValue<DateTime>("CreatedOn"); } set { this["CreatedOn"] = value; } }

			public long OwnerID { get { return GetValue<long>("OwnerID"); } set { this["OwnerID"] = value; } }
			public bool IsOwnerIDNull() { return IsNull("OwnerID"); }

			public int CrossData { get { return GetValue<int>("CrossData"); } set { this["CrossData"] = value; } }
			public bool IsCrossDataNull() { return IsNull("CrossData"); }

			public int TStamp { get { return GetValue<int>("TStamp"); } set { this["TStamp"] = value; } }

			public bool CanEdit { get { return GetValue<bool>("CanEdit"); } set { this["CanEdit"] = value; } }

			public bool CanDelete { get { return GetValue<bool>("CanDelete"); } set { this["CanDelete"] = value; } }

			public bool CanUse { get { return GetValue<bool>("CanUse"); } set { this["CanUse"] = value; } }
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
				// TStamp is a long here, while the Search table's TStamp is an int.
				AddColumn("TStamp", typeof(long));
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
			/// Values map positionally to the columns added in the constructor, in the same order.
			/// </summary>
			public PrincipalsRow AddPrincipalsRow(long principalID, long tStamp, string principalName, int principalType, string jobTitle, string department, string email)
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

			public long TStamp { get { return GetValue<long>("TStamp"); } set { this["TStamp"] = value; } }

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
			/// No key is set on this table, so one principal may appear in several rows with
			/// different rights and there is no Find method.
			/// </summary>
			public RightsDataTable() : base("Rights")
			{
				AddColumn("PrincipalID", typeof(long));
				AddColumn("Right", typeof(int));
			}

			public DataColumn PrincipalIDColumn { get { return Columns["PrincipalID"]; } }
			public DataColumn RightColumn { get { return Columns["Right"]; } }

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

			public RightsRow AddRightsRow(PrincipalsRow principal, int right)
			{
				// A null principal stores a null PrincipalID rather than throwing in this method.
				return AddTypedRow(principal == null ? (object)null : principal.PrincipalID, right);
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
		public class FolderFilterDataTable : TypedDataTable<FolderFilterRow>
		{
			protected FolderFilterDataTable(SerializationInfo info, StreamingContext context) : base(info, context)
			{
			}

			public FolderFilterDataTable() : base("FolderFilter")
			{
				AddColumn("FolderID", typeof(long));
				// FolderID is the key that FindByFolderID searches.
				SetKey("FolderID");
			}


			public FolderFilterRow AddFolderFilterRow(long folderID)
			{
				return AddTypedRow(folderID);
			}

			public void AddFolderFilterRow(FolderFilterRow row)
			{
				Rows.Add(row);
			}

			public FolderFilterRow NewFolderFilterRow()
			{
				return (FolderFilterRow)NewRow();
			}

			public void RemoveFolderFilterRow(FolderFilterRow row)
			{
				Rows.Remove(row);
			}

			public FolderFilterRow FindByFolderID(long folderID)
			{
				return FindByKey(folderID);
			}
		}

		public class FolderFilterRow : TypedDataRow
		{
			internal FolderFilterRow(DataRowBuilder builder) : base(builder)
			{
			}

			public long FolderID { get { return GetValue<long>("FolderID"); } set { this["FolderID"] = value; } }
			public bool IsFolderIDNull() { return IsNull("FolderID"); }
		}

		[Serializable]
		public class HierarchyFilterDataTable : TypedDataTable<HierarchyFilterRow>
		{
			protected HierarchyFilterDataTable(SerializationInfo info, StreamingContext context) : base(info, context)
			{
			}

			/// <summary>
			/// Keyed on PrincipalID, so the filter is a set of principals looked up by
			/// FindByPrincipalID.
			/// </summary>
			public HierarchyFilterDataTable() : base("HierarchyFilter")
			{
				AddColumn("PrincipalID", typeof(long));
				SetKey("PrincipalID");
			}

			public DataColumn PrincipalIDColumn { get { return Columns["PrincipalID"]; } }

			public void AddHierarchyFilterRow(HierarchyFilterRow row)
			{
				Rows.Add(row);
			}

			public HierarchyFilterRow NewHierarchyFilterRow()
			{
				return (HierarchyFilterRow)NewRow();
			}

			public void RemoveHierarchyFilterRow(HierarchyFilterRow row)
			{
				Rows.Remove(row);
			}

			public HierarchyFilterRow FindByPrincipalID(long principalID)
			{
				return FindByKey(principalID);
			}

			public HierarchyFilterRow AddHierarchyFilterRow(PrincipalsRow principal)
			{
				// Only the principal's ID is copied; later changes to that PrincipalsRow do not
				// reach this row.
				return AddTypedRow(principal == null ? (object)null : principal.PrincipalID);
			}
		}

		public class HierarchyFilterRow : TypedDataRow
		{
			internal HierarchyFilterRow(DataRowBuilder builder) : base(builder)
			{
			}

			public long PrincipalID { get { return GetValue<long>("PrincipalID"); } set { this["PrincipalID"] = value; } }
		}

		/// <summary>
		/// Returns defaultValue when the property was never set or was set to null. Enums are
		/// parsed from the stored text with Enum.Parse, which accepts the member name or its
		/// numeric form and throws on anything else. Other types go through Convert.ChangeType with
		/// the invariant culture, e.g. a stored "123" read as long gives 123L regardless of the
		/// machine's culture.
		/// </summary>
		private T GetProperty<T>(string name, T defaultValue)
		{
			object value = ExtendedProperties[name];
			if (value == null)
				return defaultValue;
			if (typeof(T).IsEnum)
				return (T)Enum.Parse(typeof(T), value.ToString());
			return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
		}

		private void SetProperty(string name, object value)
		{
			// Values are kept as invariant-culture strings so that GetProperty can convert them
			// back the same way on any machine; null removes the value's effect and makes
			// GetProperty return its default.
			ExtendedProperties[name] = value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
		}

		/// <summary>The cross data mode of the search row (None when the set has no search row).</summary>
		public FeatureCode FeatureCode { get { return GetProperty("FeatureCode", default(FeatureCode)); } set { SetProperty("FeatureCode", value.ToString()); } }

		/// <summary>
		/// Stored as invariant text, so 5000L becomes "5000" and reads back as 5000L; unset reads
		/// as 0.
		/// </summary>
		public long FeatureDetails { get { return GetProperty("FeatureDetails", 0L); } set { SetProperty("FeatureDetails", value); } }

		/// <summary>
		/// Looks only at the first Search row. With no rows or a null CrossData it returns the
		/// enum's zero value instead of throwing; otherwise the int is cast as is, e.g. CrossData 2
		/// gives (CrossDataSearch)2 even if no member has that value.
		/// </summary>
		public CrossDataSearch SafeCrossData
		{
			get { return Search.Count == 0 || Search[0].IsCrossDataNull() ? default(CrossDataSearch) : (CrossDataSearch)Search[0].CrossData; }
		}
	}
}
