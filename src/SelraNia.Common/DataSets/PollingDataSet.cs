/*
 * Holds queued update notices in one typed table. Each notice names a principal, a delegate, an
 * entity with its type, and an event type. The table has no key and offers no Find method. Rows
 * are added either from values through AddABPollingQueueRow or as a detached row from
 * NewABPollingQueueRow passed to the other AddABPollingQueueRow overload.
 */
using System;
using System.Data;
using System.Runtime.Serialization;

namespace SelraNia.Common.DataSets
{
	/// <summary>A principal's pending update notifications (ABPollingQueue).</summary>
	[Serializable]
	public partial class PollingDataSet : DataSet
	{
		public PollingDataSet()
		{
			InitTables();
		}

		protected PollingDataSet(SerializationInfo info, StreamingContext context) : base(info, context, false)
		{
			if (IsBinarySerialized(info, context))
				return;
			InitTables();
			GetSerializationData(info, context);
			// Reached only for XML payloads, after the rows are read.
			TypedDataSetSerialization.RestoreExtendedProperties(this, info);
		}

		private void InitTables()
		{
			DataSetName = "PollingDataSet";
			Tables.Add(new ABPollingQueueDataTable());
		}

		public ABPollingQueueDataTable ABPollingQueue
		{
			get { return (ABPollingQueueDataTable)Tables["ABPollingQueue"]; }
		}

		[Serializable]
		public class ABPollingQueueDataTable : TypedDataTable<ABPollingQueueRow>
		{
			protected ABPollingQueueDataTable(SerializationInfo info, StreamingContext context) : base(info, context)
			{
			}

			public ABPollingQueueDataTable() : base("ABPollingQueue")
			{
				AddColumn("PrincipalID", typeof(long));
				AddColumn("DelegateID", typeof(long));
				AddColumn("EntityID", typeof(long));
				AddColumn("EntityType", typeof(int));
				AddColumn("EventType", typeof(int));
			}

			public DataColumn PrincipalIDColumn { get { return Columns["PrincipalID"]; } }
			public DataColumn EntityIDColumn { get { return Columns["EntityID"]; } }

			public ABPollingQueueRow AddABPollingQueueRow(long principalID, long delegateID, long entityID, int entityType, int eventType)
			{
				// Arguments go in the same order as the AddColumn calls, so a reordered or added
				// column means changing this call too.
				return AddTypedRow(principalID, delegateID, entityID, entityType, eventType);
			}

			public void AddABPollingQueueRow(ABPollingQueueRow row)
			{
				// This overload takes a row from NewABPollingQueueRow; Rows.Add fails if the row
				// already belongs to a table.
				Rows.Add(row);
			}

			public ABPollingQueueRow NewABPollingQueueRow()
			{
				return (ABPollingQueueRow)NewRow();
			}

			public void RemoveABPollingQueueRow(ABPollingQueueRow row)
			{
				// Removes the row outright rather than marking it Deleted, so no pending deletion
				// is recorded.
				Rows.Remove(row);
			}
		}

		public class ABPollingQueueRow : TypedDataRow
		{
			internal ABPollingQueueRow(DataRowBuilder builder) : base(builder)
			{
			}

			public long PrincipalID { get { return GetValue<long>("PrincipalID"); } set { this["PrincipalID"] = value; } }

			public long DelegateID { get { return GetValue<long>("DelegateID"); } set { this["DelegateID"] = value; } }

			public long EntityID { get { return GetValue<long>("EntityID"); } set { this["EntityID"] = value; } }

			public int EntityType { get { return GetValue<int>("EntityType"); } set { this["EntityType"] = value; } }

			public int EventType { get { return GetValue<int>("EventType"); } set { this["EventType"] = value; } }
		}
	}
}
