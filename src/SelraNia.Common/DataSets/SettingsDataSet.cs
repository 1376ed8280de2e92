/*
 * Holds the settings as section, key and value strings in a single ABSettings table. There is no
 * primary key, so duplicate section and key pairs are accepted and a lookup must scan the rows.
 * For example, Select can do this, and its result can be cast to ABSettingsRow[] because the base
 * table reports this row type.
 */
using System;
using System.Data;
using System.Runtime.Serialization;

namespace SelraNia.Common.DataSets
{
	/// <summary>The server settings (Select * from ABSettings).</summary>
	[Serializable]
	public partial class SettingsDataSet : DataSet
	{
		public SettingsDataSet()
		{
			InitTables();
		}

		protected SettingsDataSet(SerializationInfo info, StreamingContext context) : base(info, context, false)
		{
			// A binary payload was already restored by the base constructor, so the table is not
			// added twice.
			if (IsBinarySerialized(info, context))
				return;
			InitTables();
			GetSerializationData(info, context);
			TypedDataSetSerialization.RestoreExtendedProperties(this, info);
		}

		private void InitTables()
		{
			DataSetName = "SettingsDataSet";
			Tables.Add(new ABSettingsDataTable());
		}

		public ABSettingsDataTable ABSettings
		{
			get { return (ABSettingsDataTable)Tables["ABSettings"]; }
		}

		[Serializable]
		public class ABSettingsDataTable : TypedDataTable<ABSettingsRow>
		{
			protected ABSettingsDataTable(SerializationInfo info, StreamingContext context) : base(info, context)
			{
			}

			public ABSettingsDataTable() : base("ABSettings")
			{
				AddColumn("SettingSection", typeof(string));
				AddColumn("SettingKey", typeof(string));
				AddColumn("SettingValue", typeof(string));
			}


			public ABSettingsRow AddABSettingsRow(string settingSection, string settingKey, string settingValue)
			{
				// Values go in by column position: section, then key, then value, matching the
				// AddColumn order above. Any null argument is stored as DBNull.
				return AddTypedRow(settingSection, settingKey, settingValue);
			}

			public void AddABSettingsRow(ABSettingsRow row)
			{
				Rows.Add(row);
			}

			public ABSettingsRow NewABSettingsRow()
			{
				return (ABSettingsRow)NewRow();
			}

			public void RemoveABSettingsRow(ABSettingsRow row)
			{
				Rows.Remove(row);
			}
		}

		public class ABSettingsRow : TypedDataRow
		{
			internal ABSettingsRow(DataRowBuilder builder) : base(builder)
			{
			}

			/// <summary>
			/// All three getters return null for DBNull and never throw.
			/// </summary>
			public string SettingSection { get { return GetValue<string>("SettingSection", null); } set { this["SettingSection"] = value; } }

			public string SettingKey { get { return GetValue<string>("SettingKey", null); } set { this["SettingKey"] = value; } }

			public string SettingValue { get { return GetValue<string>("SettingValue", null); } set { this["SettingValue"] = value; } }
		}
	}
}
