/*
 * Carries entity IDs with a time stamp and a name in one keyed table, List, built in code. On the
 * XML deserialization path the schema is rebuilt first and then the rows are read into it. A
 * binary payload is restored by the base constructor alone, and the List property finds that table
 * by name.
 */
using System;
using System.Data;
using System.Runtime.Serialization;

namespace SelraNia.Common.DataSets
{
	/// <summary>Entity IDs with time stamp and name (table List: EntityID, TStamp, Name).</summary>
	[Serializable]
	public partial class EntityNameDataSet : DataSet
	{
		public EntityNameDataSet()
		{
			InitTables();
		}

		protected EntityNameDataSet(SerializationInfo info, StreamingContext context) : base(info, context, false)
		{
			if (IsBinarySerialized(info, context))
				return;
			InitTables();
			// Runs only after InitTables, so the serialized rows have the typed List table to be
			// read into.
			GetSerializationData(info, context);
		}

		private void InitTables()
		{
			DataSetName = "EntityNameDataSet";
			Tables.Add(new ListDataTable());
		}

		public ListDataTable List
		{
			get { return (ListDataTable)Tables["List"]; }
		}

		[Serializable]
		public class ListDataTable : TypedDataTable<ListRow>
		{
			protected ListDataTable(SerializationInfo info, StreamingContext context) : base(info, context)
			{
			}

			public ListDataTable() : base("List")
			{
				AddColumn("EntityID", typeof(long));
				AddColumn("TStamp", typeof(int));
				AddColumn("Name", typeof(string));
				// EntityID is the single key column. FindByEntityID passes its one value to
				// FindByKey, so any change to the key columns must be matched there.
				SetKey("EntityID");
			}

			public DataColumn EntityIDColumn
			{
				get { return Columns["EntityID"]; }
			}

			public DataColumn TStampColumn
			{
				get { return Columns["TStamp"]; }
			}

			public DataColumn NameColumn
			{
				get { return Columns["Name"]; }
			}

			public ListRow AddListRow(long entityID, int tStamp, string name)
			{
				// Values are passed in the order the columns were added: EntityID, TStamp, Name.
				return AddTypedRow(entityID, tStamp, name);
			}

			public ListRow FindByEntityID(long entityID)
			{
				return FindByKey(entityID);
			}
		}

		public class ListRow : TypedDataRow
		{
			internal ListRow(DataRowBuilder builder) : base(builder)
			{
			}

			public long EntityID
			{
				get { return GetValue<long>("EntityID"); }
				set { this["EntityID"] = value; }
			}

			public int TStamp
			{
				get { return GetValue<int>("TStamp", 0); }
				set { this["TStamp"] = value; }
			}

			public string Name
			{
				get { return GetValue<string>("Name", null); }
				set { this["Name"] = value; }
			}
		}
	}
}
