/*
 * Defines a typed DataSet with one ABAttachments table describing an attachment: its DocID, name,
 * notes, display text, type, size, creator, dates and a byte[] column, BinaryData. The
 * constructors add the table through InitTables unless binary data is being restored, and the
 * ABAttachments property finds it again by name. Rows are made detached by NewABAttachmentsRow,
 * filled through ABAttachmentsRow and attached with AddABAttachmentsRow. FindByAttachID searches
 * by the key set in the constructor.
 */
using System;
using System.Data;
using System.Runtime.Serialization;

namespace SelraNia.Common.DataSets
{
	/// <summary>Cache data set of one attachment (ABAttachments, keyed by AttachID).</summary>
	[Serializable]
	public partial class AttachmentDataSet : DataSet
	{
		public AttachmentDataSet()
		{
			InitTables();
		}

		protected AttachmentDataSet(SerializationInfo info, StreamingContext context) : base(info, context, false)
		{
			if (IsBinarySerialized(info, context))
				return;
			// Creating the typed table first lets GetSerializationData read the rows into the
			// class the ABAttachments property casts to.
			InitTables();
			GetSerializationData(info, context);
			TypedDataSetSerialization.RestoreExtendedProperties(this, info);
		}

		private void InitTables()
		{
			DataSetName = "AttachmentDataSet";
			Tables.Add(new ABAttachmentsDataTable());
		}

		public ABAttachmentsDataTable ABAttachments
		{
			get { return (ABAttachmentsDataTable)Tables["ABAttachments"]; }
		}

		[Serializable]
		public class ABAttachmentsDataTable : TypedDataTable<ABAttachmentsRow>
		{
			protected ABAttachmentsDataTable(SerializationInfo info, StreamingContext context) : base(info, context)
			{
			}

			public ABAttachmentsDataTable() : base("ABAttachments")
			{
				AddColumn("AttachID", typeof(long));
				AddColumn("TStamp", typeof(int));
				AddColumn("DocID", typeof(long));
				AddColumn("Name", typeof(string));
				AddColumn("Notes", typeof(string));
				AddColumn("DisplayText", typeof(string));
				AddColumn("AttachType", typeof(int));
				AddColumn("Size", typeof(int));
				AddColumn("CreatedOn", typeof(DateTime));
				AddColumn("CreatedBy", typeof(long));
				AddColumn("CreatedByDelegate", typeof(long));
				AddColumn("AttachedOn", typeof(DateTime));
				AddColumn("BinaryData", typeof(byte[]));
				// AttachID is the column FindByAttachID searches through FindByKey.
				SetKey("AttachID");
			}

			public DataColumn TStampColumn { get { return Columns["TStamp"]; } }
			public DataColumn DocIDColumn { get { return Columns["DocID"]; } }
			public DataColumn NameColumn { get { return Columns["Name"]; } }
			public DataColumn AttachTypeColumn { get { return Columns["AttachType"]; } }

			/// <summary>
			/// Takes a row made by NewABAttachmentsRow. A row created by another table's NewRow
			/// belongs to that table, and DataRowCollection.Add rejects it here with an
			/// ArgumentException.
			/// </summary>
			public void AddABAttachmentsRow(ABAttachmentsRow row)
			{
				Rows.Add(row);
			}

			public ABAttachmentsRow NewABAttachmentsRow()
			{
				return (ABAttachmentsRow)NewRow();
			}

			public void RemoveABAttachmentsRow(ABAttachmentsRow row)
			{
				Rows.Remove(row);
			}

			public ABAttachmentsRow FindByAttachID(long attachID)
			{
				return FindByKey(attachID);
			}
		}

		public class ABAttachmentsRow : TypedDataRow
		{
			internal ABAttachmentsRow(DataRowBuilder builder) : base(builder)
			{
			}

			public long AttachID { get { return GetValue<long>("AttachID"); } set { this["AttachID"] = value; } }

			public int TStamp { get { return GetValue<int>("TStamp"); } set { this["TStamp"] = value; } }

			public long DocID { get { return GetValue<long>("DocID"); } set { this["DocID"] = value; } }

			public string Name { get { return GetValue<string>("Name", null); } set { this["Name"] = value; } }
			public bool IsNameNull() { return IsNull("Name"); }

			public string Notes { get { return GetValue<string>("Notes", null); } set { this["Notes"] = value; } }
			public bool IsNotesNull() { return IsNull("Notes"); }

			public string DisplayText { get { return GetValue<string>("DisplayText", null); } set { this["DisplayText"] = value; } }
			public bool IsDisplayTextNull() { return IsNull("DisplayText"); }

			public int AttachType { get { return GetValue<int>("AttachType"); } set { this["AttachType"] = value; } }
			public bool IsAttachTypeNull() { return IsNull("AttachType"); }

			/// <summary>
			/// Size is an int, so it cannot hold more than Int32.MaxValue, and the row has no null
			/// check for it.
			/// </summary>
			public int Size { get { return GetValue<int>("Size"); } set { this["Size"] = value; } }

			public DateTime CreatedOn { get { return GetValue<DateTime>("CreatedOn"); } set { this["CreatedOn"] = value; } }

			public long CreatedBy { get { return GetValue<long>("CreatedBy"); } set { this["CreatedBy"] = value; } }

			public long CreatedByDelegate { get { return GetValue<long>("CreatedByDelegate"); } set { this["CreatedByDelegate"] = value; } }

			public DateTime AttachedOn { get { return GetValue<DateTime>("AttachedOn"); } set { this["AttachedOn"] = value; } }

			/// <summary>
			/// The getter passes no second argument to GetValue, so test IsBinaryDataNull before
			/// reading when the column may be empty.
			/// </summary>
			public byte[] BinaryData { get { return GetValue<byte[]>("BinaryData"); } set { this["BinaryData"] = value; } }
			public bool IsBinaryDataNull() { return IsNull("BinaryData"); }
			/// <summary>
			/// Clears the column by writing DBNull.Value; this is the only column of the row with
			/// such a method.
			/// </summary>
			public void SetBinaryDataNull() { this["BinaryData"] = DBNull.Value; }
		}
	}
}
