/*
 * Holds a single table, List, of entities with per-user flags, built as a typed DataSet. The
 * constructors create the table through InitTables, the List property fetches it by name, and
 * ListDataTable and ListRow supply typed columns and accessors. When deserializing the XML format,
 * the table is rebuilt first and the data is then read into it; the binary format is left to the
 * base constructor.
 */
using System;
using System.Data;
using System.Runtime.Serialization;
using SelraNia.Common.DataSets;

namespace SelraNia.Common.ClientDataSets
{
	/// <summary>A list of entities (templates, searches, reports) with the current user rights on each.</summary>
	[Serializable]
	public partial class CEntityList : DataSet
	{
		public CEntityList()
		{
			InitTables();
		}

		/// <summary>
		/// Passing false stops the base constructor from building the schema for the XML format,
		/// because InitTables does that here. InitTables must run before GetSerializationData,
		/// since the data is read into tables that already exist.
		/// </summary>
		protected CEntityList(SerializationInfo info, StreamingContext context) : base(info, context, false)
		{
			// For the binary format, the base constructor has already restored the tables and
			// their rows. Running InitTables as well would try to add a second table named List.
			if (IsBinarySerialized(info, context))
				return;
			InitTables();
			GetSerializationData(info, context);
			TypedDataSetSerialization.RestoreExtendedProperties(this, info);
		}

		/// <summary>
		/// Table and property names are matched by string: the List property casts whatever is
		/// stored under "List", so a renamed table must be renamed in both places.
		/// </summary>
		private void InitTables()
		{
			DataSetName = "CEntityList";
			Tables.Add(new ListDataTable());
		}

		public ListDataTable List
		{
			// Gives null if no table named List exists, because the collection's indexer returns
			// null for a missing name and the cast passes null through.
			get { return (ListDataTable)Tables["List"]; }
		}

		[Serializable]
		public class ListDataTable : TypedDataTable<ListRow>
		{
			protected ListDataTable(SerializationInfo info, StreamingContext context) : base(info, context)
			{
			}

			/// <summary>
			/// The columns are added in this order, and AddListRow's positional arguments must
			/// follow it. EntityID becomes the key that FindByEntityID searches.
			/// </summary>
			public ListDataTable() : base("List")
			{
				AddColumn("EntityID", typeof(long));
				AddColumn("TStamp", typeof(int));
				AddColumn("Name", typeof(string));
				AddColumn("OwnerName", typeof(string));
				AddColumn("IsGroup", typeof(bool));
				AddColumn("IsFavorite", typeof(bool));
				AddColumn("CanDelete", typeof(bool));
				AddColumn("CanEdit", typeof(bool));
				AddColumn("CanUse", typeof(bool));
				AddColumn("CanSetRights", typeof(bool));
				AddColumn("AccessRight", typeof(int));
				AddColumn("EntityType", typeof(int));
				AddColumn("Enabled", typeof(bool));
				SetKey("EntityID");
			}

			public DataColumn EntityIDColumn { get { return Columns["EntityID"]; } }
			public DataColumn TStampColumn { get { return Columns["TStamp"]; } }
			public DataColumn NameColumn { get { return Columns["Name"]; } }
			public DataColumn AccessRightColumn { get { return Columns["AccessRight"]; } }
			public DataColumn EnabledColumn { get { return Columns["Enabled"]; } }

			/// <summary>
			/// Values are taken by position in the constructor's column order, entityID first and
			/// enabled last. Swapping two arguments of the same type, such as canEdit and canUse,
			/// stores each in the other's column without any error.
			/// </summary>
			public ListRow AddListRow(long entityID, int tStamp, string name, string ownerName, bool isGroup, bool isFavorite, bool canDelete, bool canEdit, bool canUse, bool canSetRights, int accessRight, int entityType, bool enabled)
			{
				return AddTypedRow(entityID, tStamp, name, ownerName, isGroup, isFavorite, canDelete, canEdit, canUse, canSetRights, accessRight, entityType, enabled);
			}

			public void AddListRow(ListRow row)
			{
				Rows.Add(row);
			}

			/// <summary>
			/// Creates a detached row; it joins the table only when passed to AddListRow.
			/// </summary>
			public ListRow NewListRow()
			{
				return (ListRow)NewRow();
			}

			public void RemoveListRow(ListRow row)
			{
				Rows.Remove(row);
			}

			public ListRow FindByEntityID(long entityID)
			{
				return FindByKey(entityID);
			}
		}

		/// <summary>
		/// Each property reads or writes one List column by name. String columns give GetValue a
		/// null fallback.
		/// </summary>
		public class ListRow : TypedDataRow
		{
			/// <summary>
			/// Internal, so outside this assembly a ListRow can only be obtained from the table.
			/// </summary>
			internal ListRow(DataRowBuilder builder) : base(builder)
			{
			}

			public long EntityID { get { return GetValue<long>("EntityID"); } set { this["EntityID"] = value; } }

			public int TStamp { get { return GetValue<int>("TStamp"); } set { this["TStamp"] = value; } }

			public string Name { get { return GetValue<string>("Name", null); } set { this["Name"] = value; } }
			public bool IsNameNull() { return IsNull("Name"); }

			public string OwnerName { get { return GetValue<string>("OwnerName", null); } set { this["OwnerName"] = value; } }

			public bool IsGroup { get { return GetValue<bool>("IsGroup"); } set { this["IsGroup"] = value; } }

			public bool IsFavorite { get { return GetValue<bool>("IsFavorite"); } set { this["IsFavorite"] = value; } }

			public bool CanDelete { get { return GetValue<bool>("CanDelete"); } set { this["CanDelete"] = value; } }

			public bool CanEdit { get { return GetValue<bool>("CanEdit"); } set { this["CanEdit"] = value; } }

			public bool CanUse { get { return GetValue<bool>("CanUse"); } set { this["CanUse"] = value; } }

			public bool CanSetRights { get { return GetValue<bool>("CanSetRights"); } set { this["CanSetRights"] = value; } }

			public int AccessRight { get { return GetValue<int>("AccessRight"); } set { this["AccessRight"] = value; } }
			/// <summary>
			/// Tells an unset AccessRight apart from a stored 0.
			/// </summary>
			public bool IsAccessRightNull() { return IsNull("AccessRight"); }

			public int EntityType { get { return GetValue<int>("EntityType"); } set { this["EntityType"] = value; } }

			public bool Enabled { get { return GetValue<bool>("Enabled"); } set { this["Enabled"] = value; } }
			public bool IsEnabledNull() { return IsNull("Enabled"); }
		}
	}
}
