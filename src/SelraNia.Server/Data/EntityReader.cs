using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using SelraNia.Common;
using SelraNia.Common.Cache;
using SelraNia.Common.DataSets;
using SelraNia.Common.Logging;
using SelraNia.Server.Archive;
using static SelraNia.Server.Data.Dashboard.SettingsModal;

namespace SelraNia.Server.Data
{
	/// <summary>
	/// Provides an API for reading entities from the data store
	/// </summary>
	public class EntityReader : BaseCommands, IEntityReader
	{
		/// <summary>
		/// Upper limit on IDs in one IN list. GetEntities and GetTimestamps both split their input
		/// into batches of this size.
		/// </summary>
		protected const int MAX_ENTITIES_PER_QUERY = 20;

		// this is the command template, usially needs string.Format().
		// 0: table, 1: unique ID, 2: ID values 
		protected const string SQL_COMMAND_FORMAT = "SELECT * FROM {0} WITH (NOLOCK) WHERE {1} IN ({2})";

		/// <summary>
		/// Reads the specified entities data from the data store
		/// </summary>
		/// <param name="ids">The IDs to read</param>
		/// <param name="ds">The CACHE dataset</param>
		public void GetEntities(long accountID, long[] ids, DataSet ds)
		{
			if (ids == null || ids.Length == 0)
				return;

			// Number of batches, rounded up. For example, 45 IDs with batches of 20 give (44 / 20)
			// + 1 = 3 queries of 20, 20 and 5 IDs. The early return above means the count is never
			// zero.
			int queries = (ids.Length - 1) / MAX_ENTITIES_PER_QUERY + 1;	// ceil(x/y) = (x-1)/y+1
			// Every table is filtered on the name of the first column of the first table, so each
			// table in the dataset must have a column with that name.
			string keyColumn = ds.Tables[0].Columns[0].ColumnName;

			// Turned off before the tables are filled batch by batch. Nothing in this method turns
			// it back on.
			ds.EnforceConstraints = false;

			for (int q = 0; q < queries; q++)
			{
				int start = q * MAX_ENTITIES_PER_QUERY;
				int end = Math.Min(start + MAX_ENTITIES_PER_QUERY, ids.Length);

				StringBuilder selectIDsBackup = new StringBuilder(ids.Length * 2);
				List<string> sqlCommands = new List<string>(ds.Tables.Count);

				for (int i = start; i < end; i++)
				{
					selectIDsBackup.Append(ids[i].ToString()).Append(",");
				}
				// Drops the trailing comma. The builder is never empty here because start is
				// always below ids.Length.
				selectIDsBackup.Length -= 1;

				foreach (DataTable dt in ds.Tables)
				{
					sqlCommands.Add(string.Format(SQL_COMMAND_FORMAT, dt.TableName, keyColumn, selectIDsBackup));
				}

				try
				{
					// One SELECT per table, sent as a single batch, so one round trip fills every
					// table in ds for this group of IDs.
					string combinedSQL = string.Join("\r\n", sqlCommands.ToArray());
					CommandUtils.ExecuteQuery(CustomSqlCommand(combinedSQL), ds);
				}
				catch (Exception e)
				{
					// A failed batch is logged and skipped. Later batches and the archive lookup
					// still run, so ds may be only partly filled.
					Log.GetLog().Error(string.Format("Failed reading {0} entities.", ds.DataSetName), e);
				}
			}

			//
			// Archive logic. Will try to check if doc exists in ABDocs and if its not found
			// will apply archive version sql query
			//
			// This function is used whenever we want to [Load] Document structure, so we
			// need a way to automatically identify whether doc resides in ABDocs or is archived
			//
			if (ds is DocDataSet)
			{
				bool archiveEnabled = Modal.GetServerSettings("ArchiveEnabled", false);


				if (archiveEnabled)
				{
					string archiveDatabaseName = Modal.GetServerSettings("ArchiveDatabaseName", "");

					if (!string.IsNullOrWhiteSpace(archiveDatabaseName))
					{
						Dictionary<long, long> dic = new Dictionary<long, long>();

						// Iterate thru resultset, and determine whether we should get data from ABDocs or from the archive
						if (ds != null && ds.Tables.Count > 0 && ds.Tables[0] != null && ds.Tables[0].Rows != null)
						{
							foreach (var record in ds.Tables[0].Rows)
							{
								if (record is DocDataSet.ABDocsRow)
								{
									long? docID = (record as DocDataSet.ABDocsRow)["DocID"] as long?;

									if (docID.HasValue)
									{
										// store to dictionary so we can easier remove records from repository set
										dic[docID.Value] = docID.Value;
									}
								}
							}
						}

						// convert ids array to more dynamic structure
						List<long> idsFromArchive = new List<long>();

						// Filter out docs that are found in active db
						ids.ToList().ForEach(i =>
						{
							// Any requested ID that the active read did not put into the first
							// table is looked up in the archive instead. Duplicate IDs in the
							// input stay duplicated here.
							if (!dic.ContainsKey(i))
							{
								idsFromArchive.Add(i);
							}
						});

						if (idsFromArchive.Count > 0)
						{
							// Remade command format so it reads from Backup database
							List<string> sqlCommands = new List<string>(ds.Tables.Count);

							// The archive lookup is a single query without batching, however many
							// IDs are missing.
							string selectIDsBackup = string.Join(",", idsFromArchive);

							foreach (DataTable dt in ds.Tables)
							{
								sqlCommands.Add(string.Format(SQL_COMMAND_FORMAT, dt.TableName, keyColumn, selectIDsBackup));
							}

							try
							{
								string combinedSQL = string.Join("\r\n", sqlCommands.ToArray());
								// The same statements, with their table names rewritten to the
								// archive ones before running.
								combinedSQL = ArchiveLogic.Modal.ReplaceTablesInSQLToArchive(combinedSQL);

								CommandUtils.ExecuteQuery(CustomSqlCommand(combinedSQL), ds);
							}
							catch (Exception e)
							{
								Log.GetLog().Error(string.Format("Failed reading {0} entities.", ds.DataSetName), e);
							}
						}
					}
				}
			}
		}


		/// <summary>
		/// Validates that the given entities exists in store, and what the current time stamp is
		/// </summary>
		/// <param name="ids">The array of IDs</param>
		/// <returns>An ID dataset containing valid rows and their time stamps</returns>
		public EntityIDDataSet ValidateTimeStamps(long[] ids, DataSet ds)
		{
			// Every ID starts with a timestamp of 0. The returned set holds only the IDs the store
			// actually returns.
			EntityIDDataSet pending = new EntityIDDataSet();

			for (int i = 0; i < ids.Length; i++)
				pending.IDS.AddIDSRow(ids[i], 0);

			return GetTimestamps(pending, ds.Tables[0].TableName, ds.Tables[0].Columns[0].ColumnName);
		}

		public static EntityIDDataSet GetTimestamps(EntityIDDataSet ids, string tableName, string keyName)
		{
			// Null or empty input returns null, not an empty dataset.
			if (ids == null || ids.IDS.Rows.Count == 0)
				return null;

			int queries = (ids.IDS.Rows.Count - 1) / MAX_ENTITIES_PER_QUERY + 1;	// ceil(x/y) = (x-1)/y+1
			// A shared prefix. Each batch appends its IDs after it, and afterwards the builder is
			// cut back to this length.
			string sqlFormat = string.Format("SELECT {0} [EntityID], TStamp FROM {1} WITH (NOLOCK) WHERE {0} IN (", keyName, tableName);
			StringBuilder sqlCommand = new StringBuilder(sqlFormat, 240);
			EntityIDDataSet timestamps = new EntityIDDataSet();

			// backup ids
			List<long?> backupIDS = new List<long?>();

			// There is no catch here, unlike GetEntities, so a failed batch aborts the whole call.
			for (int q = 0; q < queries; q++)
			{
				int start = q * MAX_ENTITIES_PER_QUERY;
				int end = Math.Min(start + MAX_ENTITIES_PER_QUERY, ids.IDS.Rows.Count);

				for (int i = start; i < end; i++)
				{
					object value = ids.IDS.Rows[i][ids.IDS.Columns[0]];
					sqlCommand.AppendFormat("{0},", value);
					// Kept across all batches for the archive fallback. A value that is not a long
					// becomes null and is skipped later.
					backupIDS.Add(value as long?);
				}

				// Overwrites the trailing comma with the closing parenthesis.
				sqlCommand[sqlCommand.Length - 1] = ')';

				// read entities from store into cache's table
				CommandUtils.ExecuteQuery(CustomSqlCommand(sqlCommand.ToString()), timestamps.IDS);

				// Truncates back to the prefix so the next batch starts from a clean IN clause.
				sqlCommand.Length = sqlFormat.Length;
			}

			//
			// Archive logic. Will try to check if doc exists in ABDocs and if its not found
			// will apply archive version sql query
			//
			// This function is used whenever we want to [Load] Document structure, so we
			// need a way to automatically identify whether doc resides in ABDocs or is archived
			//
			if (tableName == "ABDocs")
			{
				bool archiveEnabled = Modal.GetServerSettings("ArchiveEnabled", false);

				if (archiveEnabled)
				{
					string archiveDatabaseName = Modal.GetServerSettings("ArchiveDatabaseName", "");

					if (!string.IsNullOrWhiteSpace(archiveDatabaseName))
					{
						Dictionary<long, long> dic = new Dictionary<long, long>();

						// Iterate thru resultset, and determine whether we should get data from ABDocs or from the archive
						if (timestamps != null && timestamps.Tables.Count > 0 && timestamps.Tables[0] != null && timestamps.Tables[0].Rows != null)
						{
							foreach (var record in timestamps.Tables[0].Rows)
							{
								if (record is DocDataSet.ABDocsRow)
								{
									long? docID = (record as DocDataSet.ABDocsRow)["ID"] as long?;

									if (docID.HasValue)
									{
										// store to dictionary so we can easier remove records from repository set
										dic[docID.Value] = docID.Value;
									}
								}
							}
						}

						// convert ids array to more dynamic structure
						List<long> idsFromArchive = new List<long>();

						// Filter out docs that are found in active db
						backupIDS.ForEach(i =>
						{
							// Null entries are dropped, and so is any ID already returned by the
							// active table.
							if (i.HasValue && !dic.ContainsKey(i.Value))
							{
								idsFromArchive.Add(i.Value);
							}
						});

						// Remade command format so it reads from Backup database
						string sqlFormatBackup = ArchiveLogic.Modal.ReplaceTablesInSQLToArchive(sqlFormat);
						string sqlBackup = sqlFormatBackup + string.Join(",", idsFromArchive) + ")";

						// read entities from store into cache's table
						CommandUtils.ExecuteQuery(CustomSqlCommand(sqlBackup), timestamps.IDS);
					}
				}
			}

			return timestamps;
		}
	}
}
