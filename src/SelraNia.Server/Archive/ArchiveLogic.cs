using SelraNia.Common.Config;
using SelraNia.Common.Logging;
using SelraNia.Server.Common.Helpers;
using SelraNia.Server.Common.StaticFields;
using SelraNia.Server.Data;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using NPoco;
using System;
using System.Collections.Generic;
using System.Linq;


namespace SelraNia.Server.Archive
{
	/// <summary>
	/// Singleton reached through Modal. Building the instance runs RunArchiveSql from the
	/// constructor, so the first access applies the archive script.
	/// </summary>
	public class ArchiveLogic : BaseModal
	{
		private static ArchiveLogic _Modal { get; set; }
		public static ArchiveLogic Modal
		{
			get
			{
				// Created lazily on first access, without locking.
				if (_Modal == null)
				{
					_Modal = new ArchiveLogic();
				}
				return _Modal;
			}
		}

		/// <summary>
		/// Saved the archive script for when it won't be handled by the dashboards, which are no longer used in 8.5
		/// </summary>
		public void RunArchiveSql()
		{
			Log.ServerLog.Debug("Enter RunArchiveSql: DidArciveScriptRun: " + StaticFields.DashboardStaticFields.DidArciveScriptRun);
			
			lock (LockObject)
			{
				//If already run, no need to run it again
				if (!StaticFields.DashboardStaticFields.DidArciveScriptRun)
				{
					var archiveEnabled = SettingsModal.Modal.GetServerSettings("ArchiveEnabled", false);
					if (archiveEnabled)
					{
						var lastArchiveVersion = SettingsModal.Modal.GetServerSettings("LastArchiveVersion", 0.0f);
						Log.ServerLog.Debug("RunArchiveSql: LastArchiveVersion: " + lastArchiveVersion);
						// The script runs only while the stored LastArchiveVersion is below 8.5.
						// After a successful run the setting is written as '8.5', so later starts
						// skip it.
						if (lastArchiveVersion < 8.5f)
						{
							Log.ServerLog.Info("RunArchiveSql Start");
							//Run for 8.5
							string archiveScriptResource = "SelraNia.Server.Archive.";
							string archiveScriptName = (archiveScriptResource + "Archive" + ".sql");
							string resource = ResourceHelper.GetResource(archiveScriptName);

							NPoco.Database db = GetDB();

							//Setup the database name by looking at the current connection. We use the old variables because we'll still be running on old versions
							//Get the DB Name
							string connectionDatabaseName = db.FirstOrDefault<string>("SELECT DB_NAME()");
							// NPoco reads a single @ as a parameter marker. Doubling it keeps the
							// script's @ variables as literal text.
							resource = resource.Replace("~DatabaseName~", connectionDatabaseName).Replace("@", "@@");


							// GO is a batch separator for client tools, not T-SQL, so each batch
							// is sent on its own. RemoveEmptyEntries drops the empty pieces
							// between separators.
							var statement = resource.Split(new String[] { "GO" }, StringSplitOptions.RemoveEmptyEntries).ToList();

							// Every batch shares one transaction. If any Execute throws, Complete
							// is never reached and disposing the transaction rolls the whole
							// script back.
							using (ITransaction trans = db.GetTransaction())
							{
								statement.ForEach(s => db.Execute(s));

								// everything was fine let's commit our transaction
								trans.Complete();
							}

							//Save new version
							resource = @"
							UPDATE S SET S.SettingValue = '8.5'
				FROM [" + connectionDatabaseName + @"].dbo.ABSettings S
				WHERE S.SettingKey = 'LastArchiveVersion';
							";

							// Runs after the commit and outside the transaction, so the version is
							// recorded only once the script has succeeded.
							db.Execute(resource);
							Log.ServerLog.Info("RunArchiveSql End");
						}
					}

					//Mark as now done
					StaticFields.DashboardStaticFields.DidArciveScriptRun = true;
				}
			}
			Log.ServerLog.Debug("Exit RunArchiveSql");
		}

		private object LockObject = new object();

		public ArchiveLogic()
		{
			RunArchiveSql();
		}

		/// <summary>
		/// Move closed items into the archive folder
		/// </summary>
		public void MoveCloseItemsToArchiveFolder()
		{
			Log.ServerLog.Debug("Enter MoveCloseItemsToArchiveFolder");

			// A missing setting passes -1 to the stored procedure.
			int autoArchivePeriod = SettingsModal.Modal.GetServerSettings<int>("AutoArchivePeriod", -1);

			Sql sql = StoredProcedures.SelraNia.MoveCloseItemsToArchiveFolder(autoArchivePeriod);

			NPoco.Database db = GetDB();
			// CommandTimeout is in seconds: 6000 s is 100 minutes.
			db.CommandTimeout = 6000;//100 minutes
			db.Execute(sql);

			Log.ServerLog.Debug("Exit MoveCloseItemsToArchiveFolder");
		}

		/// <summary>
		/// Select items that the user choose to archive and move them to archive.
		/// </summary>
		public void MoveToArchive()
		{
			Log.ServerLog.Debug("Enter MoveToArchive");
			string docIDs = "";
			string sqlStr = "";

			try
			{
				NPoco.Database db = GetDB();
				db.CommandTimeout = 6000;//100 minutes

				// Caps the rows moved per call. The value is concatenated into TOP, e.g. 1000
				// gives "TOP 1000".
				int archiveMaxTransfer = SettingsModal.Modal.GetServerSettings("ArchiveMaxTransfer", 1000);

				// Select files that is not in any folder.
				sqlStr = @"
				SELECT DISTINCT TOP " + archiveMaxTransfer + @" 
					DocID 
				FROM dbo.ABDocs D
				LEFT JOIN dbo.ABDocChildren DCP ON DCP.ChildID = D.DocID
				LEFT JOIN dbo.ABDocChildren DCC ON DCC.ParentID = D.DocID
				WHERE D.DocID > 0
				AND D.DocID NOT IN
				(
					SELECT
						DP.DocID 
					FROM ABDocPrincipals DP
					WHERE DP.FolderID != 101
				)
				AND 
				(
					DCP.ParentID IS NULL 
					OR 
					DCP.ParentID NOT IN
					(
						SELECT
							DP.DocID 
						FROM ABDocPrincipals DP
						WHERE DP.FolderID != 101
					)
				)
				AND 
				(
					DCC.ChildID IS NULL 
					OR 
					DCC.ChildID NOT IN
					(
						SELECT
							DP.DocID 
						FROM ABDocPrincipals DP
						WHERE DP.FolderID != 101
					)
				)";

				// Selects docs with DocID > 0 that sit in no folder except 101, and whose parents
				// and children are likewise outside other folders.
				List<Int64> itemsToArchive = db.Fetch<Int64>(sqlStr);
				// With no matching rows docIDs is "", and that empty list still goes to the
				// procedures.
				docIDs = string.Join(",", itemsToArchive);


				Sql sql = StoredProcedures.SelraNia.MoveToArchiveDB(docIDs);

				db.Execute(sql);

				// Order matters: copy docs to the archive, delete them from main, then copy
				// attachments and delete those from main.
				sqlStr = ";" + "EXEC MoveToArchiveDBDeleteFromMain";
				db.Execute(sqlStr);

				sqlStr = ";" + "EXEC MoveAttachmentsToArchiveDB";
				db.Execute(sqlStr);

				sqlStr = ";" + "EXEC MoveAttachmentsToArchiveDBDeleteFromMain";
				db.Execute(sqlStr);

			}
			catch (Exception ex)
			{
				// Errors are logged with the last attempted SQL and swallowed. Steps before the
				// failure are not undone, because no transaction wraps them.
				Log.ServerLog.Error("Error in MoveToArchive, sql: " + sqlStr, ex);
			}
			Log.ServerLog.Debug("Exit MoveToArchive docIDs: " + docIDs);
		}

		/// <summary>
		/// Run a query against the ArchiveDB and see if there is an item there with the wanted ID
		/// </summary>
		/// <param name="docID"></param>
		/// <returns></returns>
		public bool IsInArchiveDB(long docID)
		{
			NPoco.Database db = GetDB();
			var archivedItem = db.SingleOrDefaultById<ABArchive>(docID);

			bool retVal = (archivedItem != null);
			if (retVal)
			{
				Log.ServerLog.Debug("IsInArchiveDB: docID: " + docID + " was found in Archive db");
			}

			return retVal;
		}


		public void MoveToMainDB(long docID)
		{
			MoveToMainDB(docID.ToString());
		}

		public void MoveToMainDB(long[] docIDs)
		{
			MoveToMainDB(docIDs.ToList());
		}

		public void MoveToMainDB(List<long> docIDs)
		{
			MoveToMainDB(string.Join(",", docIDs));
		}

		public void MoveToMainDB(string docIDs)
		{
			Log.ServerLog.Debug("Enter MoveToMainDB docIDs: " + docIDs);

			string timeStr = SettingsModal.Modal.GetServerSettings("ArchiveTime", "");

			Log.ServerLog.Debug("Enter MoveToMainDB timeStr: " + timeStr);

			// With ArchiveTime empty, nothing is moved back and the call does nothing.
			if (!string.IsNullOrEmpty(timeStr))
			{
				var sql = StoredProcedures.SelraNia.MoveToMainDB(docIDs);

				NPoco.Database db = GetStaticDB();
				db.Execute(sql);
			}

			Log.ServerLog.Debug("Exit MoveToMainDB");

		}


		/// <summary>
		/// Takes in a sql and changed table names that need to be archived into archive table names.
		/// </summary>
		/// <param name="sql"></param>
		/// <returns></returns>
		public string ReplaceTablesInSQLToArchive(string sql)
		{
			//Get tables that need its name changed
			List<string> tablesToUpdate = new List<string>() { "ABActivities", "ABAttachments", "ABCustomFields",
			"ABDocPrincipals", "ABDocRights", "ABDocs", "ABDocSettings", "ABMeetings", "ABTasks", "V_ImplicitDocRights", "V_DelegateDocRights" };

			//Get archive db name
			string archiveDatabaseName = SettingsModal.Modal.GetServerSettings("ArchiveDatabaseName", "");
			// With a name "Arc", "dbo.ABDocs" becomes "Arc.dbo.ABDocs". With no name, the "dbo."
			// prefix is simply removed.
			if (!string.IsNullOrWhiteSpace(archiveDatabaseName))
			{
				archiveDatabaseName += ".dbo.";
			}


			tablesToUpdate.ForEach(i =>
			{
				//Replace table names. These are all named to have 'dbo.' in front. This solves the cases where the tables reside in a different database as well
				sql = sql.Replace("dbo." + i, archiveDatabaseName + i);
				// Catches names written without "dbo." after a space. Replace is ordinal and
				// case-sensitive, so other casings are left untouched.
				sql = sql.Replace(" " + i, " " + archiveDatabaseName + i);
			});

			return sql;
		}
	}
}
