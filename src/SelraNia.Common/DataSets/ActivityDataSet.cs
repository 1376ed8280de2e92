/*
 * Defines a typed DataSet with one ABActivities table describing an activity: its key, DocID,
 * type, creator, texts and TransactionID. Both constructors add the table through InitTables,
 * except that deserializing binary data returns before it. The ABActivities property then looks
 * the table up by name and casts it. Rows come from NewABActivitiesRow, are filled through
 * ABActivitiesRow and are attached with AddABActivitiesRow. FindByActivityID searches by the key
 * set in the constructor. There is no positional add method, so each column is set through its
 * property.
 */
using System;
using System.Data;
using System.Runtime.Serialization;

namespace SelraNia.Common.DataSets
{
	/// <summary>Cache data set of one activity (ABActivities, keyed by ActivityID).</summary>
	[Serializable]
	public partial class ActivityDataSet : DataSet
	{
		public ActivityDataSet()
		{
			InitTables();
		}

		protected ActivityDataSet(SerializationInfo info, StreamingContext context) : base(info, context, false)
		{
			if (IsBinarySerialized(info, context))
				return;
			// The table is added before GetSerializationData so the serialized rows are read into
			// the typed ABActivitiesDataTable that the ABActivities property casts to.
			InitTables();
			GetSerializationData(info, context);
			TypedDataSetSerialization.RestoreExtendedProperties(this, info);
		}

		private void InitTables()
		{
			DataSetName = "ActivityDataSet";
			Tables.Add(new ABActivitiesDataTable());
		}

		public ABActivitiesDataTable ABActivities
		{
			get { return (ABActivitiesDataTable)Tables["ABActivities"]; }
		}

		[Serializable]
		public class ABActivitiesDataTable : TypedDataTable<ABActivitiesRow>
		{
			protected ABActivitiesDataTable(SerializationInfo info, StreamingContext context) : base(info, context)
			{
			}

			public ABActivitiesDataTable() : base("ABActivities")
			{
				// Row properties read and write these columns by name, so a renamed column must be
				// renamed in ABActivitiesRow too. A type change must match the getter's
				// GetValue<T>.
				AddColumn("ActivityID", typeof(long));
				AddColumn("TStamp", typeof(int));
				AddColumn("DocID", typeof(long));
				AddColumn("ActivityType", typeof(int));
				AddColumn("CreatedOn", typeof(DateTime));
				AddColumn("CreatedBy", typeof(long));
				AddColumn("CreatedByDelegate", typeof(long));
				AddColumn("Description", typeof(string));
				AddColumn("RichDescription", typeof(string));
				AddColumn("SysText", typeof(string));
				AddColumn("SysUser", typeof(string));
				AddColumn("Params", typeof(string));
				AddColumn("TransactionID", typeof(long));
				SetKey("ActivityID");
			}

			public DataColumn TStampColumn { get { return Columns["TStamp"]; } }
			public DataColumn DocIDColumn { get { return Columns["DocID"]; } }

			public void AddABActivitiesRow(ABActivitiesRow row)
			{
				Rows.Add(row);
			}

			public ABActivitiesRow NewABActivitiesRow()
			{
				return (ABActivitiesRow)NewRow();
			}

			public void RemoveABActivitiesRow(ABActivitiesRow row)
			{
				// Rows.Remove drops the row outright instead of marking it Deleted, so no pending
				// deletion remains in the table's changes.
				Rows.Remove(row);
			}

			public ABActivitiesRow FindByActivityID(long activityID)
			{
				return FindByKey(activityID);
			}
		}

		public class ABActivitiesRow : TypedDataRow
		{
			internal ABActivitiesRow(DataRowBuilder builder) : base(builder)
			{
			}

			public long ActivityID { get { return GetValue<long>("ActivityID"); } set { this["ActivityID"] = value; } }

			public int TStamp { get { return GetValue<int>("TStamp"); } set { this["TStamp"] = value; } }

			public long DocID { get { return GetValue<long>("DocID"); } set { this["DocID"] = value; } }

			public int ActivityType { get { return GetValue<int>("ActivityType"); } set { this["ActivityType"] = value; } }
			/// <summary>
			/// Among the numeric and date columns only ActivityType has a null check, so test
			/// IsActivityTypeNull first when it may be unset.
			/// </summary>
			public bool IsActivityTypeNull() { return IsNull("ActivityType"); }

			public DateTime CreatedOn { get { return GetValue<DateTime>("CreatedOn"); } set { this["CreatedOn"] = value; } }

			public long CreatedBy { get { return GetValue<long>("CreatedBy"); } set { this["CreatedBy"] = value; } }

			public long CreatedByDelegate { get { return GetValue<long>("CreatedByDelegate"); } set { this["CreatedByDelegate"] = value; } }

			public string Description { get { return GetValue<string>("Description", null); } set { this["Description"] = value; } }
			public bool IsDescriptionNull() { return IsNull("Description"); }

			public string RichDescription { get { return GetValue<string>("RichDescription", null); } set { this["RichDescription"] = value; } }
			public bool IsRichDescriptionNull() { return IsNull("RichDescription"); }

			public string SysText { get { return GetValue<string>("SysText", null); } set { this["SysText"] = value; } }

			public string SysUser { get { return GetValue<string>("SysUser", null); } set { this["SysUser"] = value; } }

			public string Params { get { return GetValue<string>("Params", null); } set { this["Params"] = value; } }

			public long TransactionID { get { return GetValue<long>("TransactionID"); } set { this["TransactionID"] = value; } }
		}
	}
}
