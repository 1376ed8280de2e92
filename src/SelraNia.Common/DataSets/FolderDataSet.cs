/*
 * Holds one folder in a single typed table, ABFolders, with its time stamp, name, parent folder
 * and principal. InitTables builds the schema in both constructors, except when a binary payload
 * is being restored. In that case the base constructor supplies the table, and the ABFolders
 * property still finds it by name.
 */
using System;
using System.Data;
using System.Runtime.Serialization;

namespace SelraNia.Common.DataSets
{
	/// <summary>Cache data set of one folder (ABFolders, keyed by FolderID).</summary>
	[Serializable]
	public partial class FolderDataSet : DataSet
	{
		public FolderDataSet()
		{
			InitTables();
		}

		protected FolderDataSet(SerializationInfo info, StreamingContext context) : base(info, context, false)
		{
			if (IsBinarySerialized(info, context))
				return;
			InitTables();
			GetSerializationData(info, context);
			TypedDataSetSerialization.RestoreExtendedProperties(this, info);
		}

		private void InitTables()
		{
			DataSetName = "FolderDataSet";
			Tables.Add(new ABFoldersDataTable());
		}

		public ABFoldersDataTable ABFolders
		{
			get { return (ABFoldersDataTable)Tables["ABFolders"]; }
		}

		[Serializable]
		public class ABFoldersDataTable : TypedDataTable<ABFoldersRow>
		{
			protected ABFoldersDataTable(SerializationInfo info, StreamingContext context) : base(info, context)
			{
			}

			public ABFoldersDataTable() : base("ABFolders")
			{
				AddColumn("FolderID", typeof(long));
				AddColumn("TStamp", typeof(int));
				AddColumn("Name", typeof(string));
				AddColumn("ParentFolderID", typeof(long));
				AddColumn("PrincipalID", typeof(long));
				// FolderID is the key that FindByFolderID searches.
				SetKey("FolderID");
			}

			public DataColumn TStampColumn { get { return Columns["TStamp"]; } }
			public DataColumn NameColumn { get { return Columns["Name"]; } }
			public DataColumn PrincipalIDColumn { get { return Columns["PrincipalID"]; } }

			public void AddABFoldersRow(ABFoldersRow row)
			{
				Rows.Add(row);
			}

			/// <summary>
			/// Returns a detached row that must be filled and passed to AddABFoldersRow before
			/// FindByFolderID can see it.
			/// </summary>
			public ABFoldersRow NewABFoldersRow()
			{
				return (ABFoldersRow)NewRow();
			}

			public void RemoveABFoldersRow(ABFoldersRow row)
			{
				// Removes the row outright rather than marking it Deleted, so it leaves no pending
				// change behind.
				Rows.Remove(row);
			}

			public ABFoldersRow FindByFolderID(long folderID)
			{
				return FindByKey(folderID);
			}
		}

		/// <summary>
		/// This type is distinct from PrincipalDataSet.ABFoldersRow, which only links a principal
		/// to a FolderID.
		/// </summary>
		public class ABFoldersRow : TypedDataRow
		{
			internal ABFoldersRow(DataRowBuilder builder) : base(builder)
			{
			}

			public long FolderID { get { return GetValue<long>("FolderID"); } set { this["FolderID"] = value; } }
			public bool IsFolderIDNull() { return IsNull("FolderID"); }

			public int TStamp { get { return GetValue<int>("TStamp"); } set { this["TStamp"] = value; } }

			public string Name { get { return GetValue<string>("Name", null); } set { this["Name"] = value; } }
			public bool IsNameNull() { return IsNull("Name"); }

			public long ParentFolderID { get { return GetValue<long>("ParentFolderID"); } set { this["ParentFolderID"] = value; } }

			public long PrincipalID { get { return GetValue<long>("PrincipalID"); } set { this["PrincipalID"] = value; } }
		}
	}
}
