/*
 * Reads and writes server-wide data: the main license text, sub-domain names, server details, the
 * key/value settings, user counts per role, and the system settings with their metadata. Most
 * reads cache only the command in a static CommandPool, built on first use, and run the query
 * again on every call, so nothing returned is cached. The system settings methods take their
 * command text from CommandHelper by name and run on the ConnectionContext.Current connection.
 * Writes go through one transaction that covers every changed setting. ReadSystemSettings and
 * WriteSystemSettings exchange the same SystemSettingsKey list: read fills Value, and write sends
 * only the keys marked dirty.
 */
using SelraNia.Common;
using SelraNia.Common.Config;
using SelraNia.Common.DataSets;
using SelraNia.Common.Types;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace SelraNia.Server.Data
{
	public class GeneralCommands : BaseCommands
	{
		private static CommandPool poolGetLicense;
		private static CommandPool poolGetSubDomains;
		private static CommandPool poolSettings;
        private static CommandPool poolUsersCount;
		private static CommandPool poolSystemSettingsRead;
		private static CommandPool poolSystemSettingsWrite;

		public static string GetLicense()
		{
			if (poolGetLicense == null)
			{
				SqlCommand command = CustomSqlCommand();
				command.CommandText = "Select TOP 1 License from ABLicense WHERE IsSubDomain = 0";
				command.CommandType = CommandType.Text;

				poolGetLicense = new CommandPool("GetLicense", command);
			}
			
			using (PooledCommand pooledCommand = poolGetLicense.GetCommand())
			{
				DataTable licenseDataTable = new DataTable();
				CommandUtils.ExecuteQuery(pooledCommand, licenseDataTable);
				// With no main license row the method returns null rather than throwing, so
				// callers must handle null.
				if (licenseDataTable.Rows.Count == 0)
				{
					return null;
				}
				else
				{
					DataRow dataRow = licenseDataTable.Rows[0];
					if (dataRow == null)
					{
						return null;
					}
					// Column 0 is License, the only column selected. A DBNull there makes the
					// string cast throw.
					return (string)dataRow[0];
				}
				
			}
		}
		
		public static List<string> GetSubDomains()
		{
            List<string> result = new List<string>();

			if (poolGetSubDomains == null)
			{
				SqlCommand command = CustomSqlCommand();
				command.CommandText = "Select DomainName from ABLicense WHERE IsSubDomain = 1";
				command.CommandType = CommandType.Text;

				poolGetSubDomains = new CommandPool("GetSubDomains", command);
			}

			using (PooledCommand pooledCommand = poolGetSubDomains.GetCommand())
			{				
				DataTable licenseDataTable = new DataTable();
				CommandUtils.ExecuteQuery(pooledCommand, licenseDataTable);
                foreach (DataRow row in licenseDataTable.Rows)
                {
                    // A DBNull DomainName becomes an empty string through ToString instead of
                    // being skipped.
                    result.Add(row["DomainName"].ToString());
                }
			}
            return result;
		}
		
		public static ServerDetailsDataSet GetServerDetails()
		{
			ServerDetailsDataSet details = new ServerDetailsDataSet();
			using (SqlCommand command = CustomSqlCommand())
			{
				command.CommandText = "Select * from ABServerDetails";
				command.CommandType = CommandType.Text;

				// The rows go straight into the typed ABServerDetails table of the returned
				// dataset, and this command is not pooled.
				CommandUtils.ExecuteQuery(command, details.ABServerDetails);
			}
			return details;
		}

		public static SettingsCollection Settings
		{
			get
			{
				// Only the command is pooled. Each read of this property queries ABSettings again
				// and builds a new collection.
				if (poolSettings == null)
				{
					SqlCommand command = CustomSqlCommand();
					command.CommandText = "Select * from ABSettings";
					command.CommandType = CommandType.Text;

					poolSettings = new CommandPool("Settings", command);
				}

				using (PooledCommand pooledCommand = poolSettings.GetCommand())
				{
					SettingsCollection collection = new SettingsCollection();

					SettingsDataSet data = new SettingsDataSet();
					CommandUtils.ExecuteQuery(pooledCommand, data.ABSettings);

					foreach (DataRow row in data.ABSettings.Rows)
					{
						string sectionName = row["SettingSection"].ToString();
						SettingsSection section = collection[sectionName];
						// All values are stored as strings under their section and key. A DBNull
						// value becomes an empty string.
						section[row["SettingKey"].ToString()] = row["SettingValue"].ToString();
					}

					return collection;
				}
			}
		}

        public static Dictionary<string, long> GetUsersCount()
        {
            if (poolUsersCount == null)
            {
                // The first branch gives one 'External' row with SortOrder 0, so it sorts first.
                // Each role row counts only users with usertype 10. The left joins keep roles that
                // have no authorizations: for such a role t5 is null, the CASE yields 0 and Count
                // is 0. The inner join drops items that have no attribute row. The final ORDER BY
                // sorts the whole union by SortOrder.
                SqlCommand command = CustomSqlCommand(
					@"
	SELECT 
		'External' as [Role]
		,COUNT(IsExternal) as [Count]
		,0 AS SortOrder
	FROM ABUsers WHERE ISNULL(IsExternal, 0) = 1
UNION ALL
select t1.name as [Role], sum(case when t5.usertype = 10 then 1 else 0 end) as [Count], cast(t2.attributevalue as int) AS SortOrder
	from netsqlazman_itemstable t1 with (nolock)  
	inner join netsqlazman_itemattributestable t2 with (nolock) on t1.itemid = t2.itemid  
	left join netsqlazman_authorizationstable t3 with (nolock) on t1.itemid = t3.itemid  
	left join abprincipals t4 with (nolock) on cast(t3.objectsid as bigint) = t4.principalid  
	left join abusers t5 with (nolock) on t4.principalid = t5.principalid  
	where t1.itemtype = 0  
	group by t1.name, t2.attributevalue  
	--order by cast(t2.attributevalue as int)
	order by SortOrder
");
                command.CommandType = CommandType.Text;

                poolUsersCount = new CommandPool("GetUsersCount", command);
            }

            using (PooledCommand pooledCommand = poolUsersCount.GetCommand())
            {
                DataTable count = new DataTable();
                Dictionary<string, long> counts = new Dictionary<string, long>();
                CommandUtils.ExecuteQuery(pooledCommand, count);

                foreach (DataRow row in count.Rows)
                {
                    // Dictionary.Add throws ArgumentException if two rows share a Role name, for
                    // example a role itself named 'External'. Count goes through ToString and
                    // long.Parse, whatever numeric type the column has.
                    counts.Add(row["Role"].ToString(), long.Parse(row["Count"].ToString()));
                }

                return counts;
            }

        }

		public static List<SystemSettingsKey> ReadSystemSettings()
		{
			if (poolSystemSettingsRead == null)
			{
				var command = CommandHelper.GetCommand("SystemSettingsRead");
				// The pool is keyed by the command's text instead of a fixed label.
				poolSystemSettingsRead = new CommandPool(command.CommandText, command);
			}

			var settings = new List<SystemSettingsKey>();

			using (var connection = ConnectionContext.Current)
			{
				using (var command = poolSystemSettingsRead.GetCommand())
				{
					// The command is bound to the context connection before Open, so it executes
					// on that connection.
					connection.BindCommand(command.Command);

					connection.Open();

					var reader = command.Command.ExecuteReader();
					
					// The column ordinals are looked up once, before the loop, rather than for
					// every row.
					var idxSection = reader.GetOrdinal("SettingSection");
					var idxKey = reader.GetOrdinal("SettingKey");
					var idxValue = reader.GetOrdinal("SettingValue");
					var idxCaption = reader.GetOrdinal("Caption");
					var idxDescription = reader.GetOrdinal("Description");
					var idxAllowedValues = reader.GetOrdinal("AllowedValues");

					while (reader.Read())
					{
						// SettingSection and SettingKey are read with no null check, so a DBNull
						// there throws. Caption, Description, AllowedValues and Value fall back to
						// empty strings.
						var section = reader.GetString(idxSection);
						var key = reader.GetString(idxKey);
						var caption = reader.IsDBNull(idxCaption) ? string.Empty : reader.GetString(idxCaption);
						var description = reader.IsDBNull(idxDescription) ? string.Empty : reader.GetString(idxDescription);
						var allowedValuesCsv = reader.IsDBNull(idxAllowedValues) ? string.Empty : reader.GetString(idxAllowedValues);

						var allowedValues = ReadAllowedValues(allowedValuesCsv);

						var systemSettingsKey = new SystemSettingsKey(section, key, caption, description, allowedValues);
						systemSettingsKey.Value = reader.IsDBNull(idxValue) ? string.Empty : reader.GetString(idxValue);

						settings.Add(systemSettingsKey);
					}

					reader.Close();
				}

				connection.Close();
			}

			return settings;
		}

		public static bool WriteSystemSettings(List<SystemSettingsKey> settings)
		{
			if (poolSystemSettingsWrite == null)
			{
				var command = CommandHelper.GetCommand("SystemSettingsWrite");
				poolSystemSettingsWrite = new CommandPool(command.CommandText, command);
			}

			var touched = false;
			using (var connection = ConnectionContext.Current)
			{
				connection.Open();
				// All dirty settings are written inside one transaction on the context connection,
				// so they are committed together or not at all.
				connection.BeginTransaction();

				try
				{
					using (var command = poolSystemSettingsWrite.GetCommand())
					{
						foreach (var systemSetting in settings)
						{
							if (systemSetting.IsDirty)
							{
								touched = true;
								// Clean entries are skipped. Each dirty one sends Section, Name
								// and Value, in that order.
								CommandUtils.ExecuteNonQuery(command, new object[] { systemSetting.Section, systemSetting.Name, systemSetting.Value });
							}
						}
					}

					connection.Commit();
				}
				catch (SqlException)
				{
					if (connection.InTransaction)
						connection.Rollback();
					throw;
				}
				finally
				{
					connection.Close();
				}
			}

			// True only if at least one setting was dirty. An empty or all-clean list returns
			// false after committing an empty transaction.
			return touched;
		}

		/// <summary>
		/// Parses a comma-separated list of value|caption pairs. Example: "a|Alpha,,b|B|x,c" gives
		/// a→Alpha, b→"B|x" (the split is at the first '|'), c→c. The empty entry is dropped. A
		/// repeated value keeps its last caption, and entries are not trimmed.
		/// </summary>
		private static Dictionary<string, string> ReadAllowedValues(string csv)
		{
			var allowedValues = new Dictionary<string, string>();

			if (!string.IsNullOrEmpty(csv))
			{
				var items = csv.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
				foreach (var i in items)
				{
					var idx = i.IndexOf('|');
					string value;
					string caption;
					if (idx == -1)
					{
						value = i;
						caption = value;
					}
					else
					{
						value = i.Substring(0, idx);
						caption = i.Substring(idx + 1);
					}
					
					allowedValues[value] = caption;
				}
			}

			return allowedValues;
		}
    }
}
