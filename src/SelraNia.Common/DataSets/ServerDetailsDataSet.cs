/*
 * Holds server records in a single ABServerDetails table with ServerID and ServerName columns. The
 * table sets no primary key, so it offers no Find method and accepts rows with the same ServerID.
 * Rows are added either from plain values through the two-argument overload or as detached rows
 * the caller fills.
 */
using System;
using System.Data;
using System.Runtime.Serialization;

namespace SelraNia.Common.DataSets
{
	/// <summary>The server record (Select * from ABServerDetails).</summary>
	[Serializable]
	public partial class ServerDetailsDataSet : DataSet
	{
		public ServerDetailsDataSet()
		{
			InitTables();
		}

		protected ServerDetailsDataSet(SerializationInfo info, StreamingContext context) : base(info, context, false)
		{
			// A binary payload was already restored by the base constructor, so this returns
			// before adding the table again.
			if (IsBinarySerialized(info, context))
				return;
			InitTables();
			GetSerializationData(info, context);
			TypedDataSetSerialization.RestoreExtendedProperties(this, info);
		}

		private void InitTables()
		{
			DataSetName = "ServerDetailsDataSet";
			Tables.Add(new ABServerDetailsDataTable());
		}

		public ABServerDetailsDataTable ABServerDetails
		{
			get { return (ABServerDetailsDataTable)Tables["ABServerDetails"]; }
		}

		[Serializable]
		public class ABServerDetailsDataTable : TypedDataTable<ABServerDetailsRow>
		{
			protected ABServerDetailsDataTable(SerializationInfo info, StreamingContext context) : base(info, context)
			{
			}

			public ABServerDetailsDataTable() : base("ABServerDetails")
			{
				AddColumn("ServerID", typeof(long));
				AddColumn("ServerName", typeof(string));
			}


			public ABServerDetailsRow AddABServerDetailsRow(long serverID, string serverName)
			{
				// AddTypedRow fills columns by position, so serverID goes to ServerID and
				// serverName to ServerName, in the constructor's AddColumn order. A null name is
				// stored as DBNull and reads back as null.
				return AddTypedRow(serverID, serverName);
			}

			public void AddABServerDetailsRow(ABServerDetailsRow row)
			{
				Rows.Add(row);
			}

			public ABServerDetailsRow NewABServerDetailsRow()
			{
				return (ABServerDetailsRow)NewRow();
			}

			public void RemoveABServerDetailsRow(ABServerDetailsRow row)
			{
				Rows.Remove(row);
			}
		}

		public class ABServerDetailsRow : TypedDataRow
		{
			internal ABServerDetailsRow(DataRowBuilder builder) : base(builder)
			{
			}

			public long ServerID { get { return GetValue<long>("ServerID"); } set { this["ServerID"] = value; } }

			public string ServerName { get { return GetValue<string>("ServerName", null); } set { this["ServerName"] = value; } }
		}
	}
}
