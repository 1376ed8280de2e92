/*
 * Builds a typed data set holding one table, ABUpdates, whose rows carry an update's ID, code
 * name, version, URI and enabled flag. Both constructors create that table through InitTables. The
 * serialization constructor returns early when IsBinarySerialized reports binary data. Otherwise
 * it rebuilds the table first, then reads the serialized content into it and restores the extended
 * properties. Callers reach the table through the ABUpdates property and read or write each row
 * through its typed accessors, which address columns by name.
 */
using System;
using System.Data;
using System.Runtime.Serialization;

namespace SelraNia.Common.DataSets
{
	/// <summary>Client update packages (ABUpdates).</summary>
	[Serializable]
	public partial class UpdatesDataSet : DataSet
	{
		public UpdatesDataSet()
		{
			InitTables();
		}

		protected UpdatesDataSet(SerializationInfo info, StreamingContext context) : base(info, context, false)
		{
			if (IsBinarySerialized(info, context))
				return;
			// InitTables runs before GetSerializationData so that the ABUpdates table and its
			// columns already exist when the serialized content is read into the set.
			InitTables();
			GetSerializationData(info, context);
			TypedDataSetSerialization.RestoreExtendedProperties(this, info);
		}

		private void InitTables()
		{
			DataSetName = "UpdatesDataSet";
			Tables.Add(new ABUpdatesDataTable());
		}

		public ABUpdatesDataTable ABUpdates
		{
			// The cast relies on InitTables having added an ABUpdatesDataTable under the name
			// "ABUpdates". When no table has that name, the indexer gives null and so does this
			// property.
			get { return (ABUpdatesDataTable)Tables["ABUpdates"]; }
		}

		[Serializable]
		public class ABUpdatesDataTable : TypedDataTable<ABUpdatesRow>
		{
			protected ABUpdatesDataTable(SerializationInfo info, StreamingContext context) : base(info, context)
			{
			}

			public ABUpdatesDataTable() : base("ABUpdates")
			{
				AddColumn("UpdateID", typeof(long));
				AddColumn("CodeName", typeof(string));
				AddColumn("Version", typeof(string));
				AddColumn("UpdateURI", typeof(string));
				AddColumn("Enabled", typeof(bool));
			}

			public DataColumn EnabledColumn { get { return Columns["Enabled"]; } }

			public ABUpdatesRow AddABUpdatesRow(long updateID, string codeName, string version, string updateURI, bool enabled)
			{
				// The values are passed in the same order in which the constructor adds the
				// columns: UpdateID, CodeName, Version, UpdateURI, Enabled.
				return AddTypedRow(updateID, codeName, version, updateURI, enabled);
			}

			public void AddABUpdatesRow(ABUpdatesRow row)
			{
				Rows.Add(row);
			}

			public ABUpdatesRow NewABUpdatesRow()
			{
				return (ABUpdatesRow)NewRow();
			}

			public void RemoveABUpdatesRow(ABUpdatesRow row)
			{
				Rows.Remove(row);
			}
		}

		public class ABUpdatesRow : TypedDataRow
		{
			internal ABUpdatesRow(DataRowBuilder builder) : base(builder)
			{
			}

			public long UpdateID { get { return GetValue<long>("UpdateID"); } set { this["UpdateID"] = value; } }

			public string CodeName { get { return GetValue<string>("CodeName", null); } set { this["CodeName"] = value; } }

			public string Version { get { return GetValue<string>("Version", null); } set { this["Version"] = value; } }

			public string UpdateURI { get { return GetValue<string>("UpdateURI", null); } set { this["UpdateURI"] = value; } }

			/// <summary>
			/// CodeName, Version and UpdateURI pass null as the fallback to GetValue, while
			/// UpdateID and Enabled pass none. IsEnabledNull lets a caller check Enabled for a
			/// database null before reading it.
			/// </summary>
			public bool Enabled { get { return GetValue<bool>("Enabled"); } set { this["Enabled"] = value; } }
			public bool IsEnabledNull() { return IsNull("Enabled"); }
		}
	}
}
