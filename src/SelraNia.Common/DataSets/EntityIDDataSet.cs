/*
 * Holds a flat list of entity ID and time stamp pairs in one typed table, IDS, built in code. Both
 * constructors end with the IDS table in place, and the IDS property looks it up by name on each
 * call, so it finds the table after either constructor.
 */
using System;
using System.Data;
using System.Runtime.Serialization;

namespace SelraNia.Common.DataSets
{
	/// <summary>A list of entity IDs with their time stamps (table IDS: EntityID, TStamp).</summary>
	[Serializable]
	public partial class EntityIDDataSet : DataSet
	{
		public EntityIDDataSet()
		{
			InitTables();
		}

		protected EntityIDDataSet(SerializationInfo info, StreamingContext context) : base(info, context, false)
		{
			// A binary payload is rebuilt in full by the base constructor, typed table included.
			// Adding IDS again here would clash with the restored table of the same name, so only
			// the XML form builds the schema before its rows are read.
			if (IsBinarySerialized(info, context))
				return;
			InitTables();
			GetSerializationData(info, context);
		}

		private void InitTables()
		{
			DataSetName = "EntityIDDataSet";
			Tables.Add(new IDSDataTable());
		}

		public IDSDataTable IDS
		{
			get { return (IDSDataTable)Tables["IDS"]; }
		}

		[Serializable]
		public class IDSDataTable : TypedDataTable<IDSRow>
		{
			protected IDSDataTable(SerializationInfo info, StreamingContext context) : base(info, context)
			{
			}

			public IDSDataTable() : base("IDS")
			{
				AddColumn("EntityID", typeof(long));
				AddColumn("TStamp", typeof(int));
			}

			public DataColumn EntityIDColumn
			{
				get { return Columns["EntityID"]; }
			}

			public DataColumn TStampColumn
			{
				get { return Columns["TStamp"]; }
			}

			public IDSRow AddIDSRow(long entityID, int tStamp)
			{
				// Values are passed in the order the columns were added: EntityID, then TStamp.
				return AddTypedRow(entityID, tStamp);
			}

			public IDSRow NewIDSRow()
			{
				return (IDSRow)NewRow();
			}

			public void AddIDSRow(IDSRow row)
			{
				Rows.Add(row);
			}

			public void RemoveIDSRow(IDSRow row)
			{
				Rows.Remove(row);
			}
		}

		public class IDSRow : TypedDataRow
		{
			internal IDSRow(DataRowBuilder builder) : base(builder)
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
		}
	}
}
