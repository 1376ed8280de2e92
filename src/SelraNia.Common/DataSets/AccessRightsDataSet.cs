/*
 * Defines a typed DataSet holding one Rights table of EntityID and AccessRight pairs, keyed by
 * EntityID for FindByEntityID. AddRightsRow builds and adds a row from the two values, and
 * RightsRow reads them back by column name.
 */
using System;
using System.Data;
using System.Runtime.Serialization;

namespace SelraNia.Common.DataSets
{
	/// <summary>Access rights per entity (table Rights: EntityID, AccessRight).</summary>
	[Serializable]
	public partial class AccessRightsDataSet : DataSet
	{
		public AccessRightsDataSet()
		{
			InitTables();
		}

		protected AccessRightsDataSet(SerializationInfo info, StreamingContext context) : base(info, context, false)
		{
			// Unlike the report, activity and attachment sets, this constructor restores no
			// extended properties after reading the data.
			if (IsBinarySerialized(info, context))
				return;
			InitTables();
			GetSerializationData(info, context);
		}

		private void InitTables()
		{
			DataSetName = "AccessRightsDataSet";
			Tables.Add(new RightsDataTable());
		}

		public RightsDataTable Rights
		{
			get { return (RightsDataTable)Tables["Rights"]; }
		}

		[Serializable]
		public class RightsDataTable : TypedDataTable<RightsRow>
		{
			protected RightsDataTable(SerializationInfo info, StreamingContext context) : base(info, context)
			{
			}

			public RightsDataTable() : base("Rights")
			{
				AddColumn("EntityID", typeof(long));
				AddColumn("AccessRight", typeof(int));
				SetKey("EntityID");
			}

			public DataColumn EntityIDColumn
			{
				get { return Columns["EntityID"]; }
			}

			public DataColumn AccessRightColumn
			{
				get { return Columns["AccessRight"]; }
			}

			/// <summary>
			/// Arguments follow the column order: AddRightsRow(12, 3) gives EntityID 12 and
			/// AccessRight 3.
			/// </summary>
			public RightsRow AddRightsRow(long entityID, int accessRight)
			{
				return AddTypedRow(entityID, accessRight);
			}

			public RightsRow FindByEntityID(long entityID)
			{
				return FindByKey(entityID);
			}
		}

		public class RightsRow : TypedDataRow
		{
			internal RightsRow(DataRowBuilder builder) : base(builder)
			{
			}

			public long EntityID
			{
				get { return GetValue<long>("EntityID"); }
				set { this["EntityID"] = value; }
			}

			public int AccessRight
			{
				// The getter passes 0 to GetValue as a second argument, while EntityID passes
				// none.
				get { return GetValue<int>("AccessRight", 0); }
				set { this["AccessRight"] = value; }
			}
		}
	}
}
