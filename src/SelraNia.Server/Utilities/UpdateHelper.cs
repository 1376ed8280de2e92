/*
 * Reads and writes update package records and their install log through named stored commands,
 * turning any failure in those database calls into an UpdateDataException that carries the
 * original error. Each public data method fetches its command from CommandHelper, fills parameters
 * by name and runs it through CommandUtils; argument checks sit outside the try blocks, so their
 * exceptions reach callers unwrapped. When built with notifications on, an instance also keeps a
 * cached copy of all update rows in Updates, refreshed by a TableNotifier when the watched table
 * changes, while isBusy turns away a refresh that arrives during GetUpdates. ReadInfoFromSfx
 * separately pulls package details out of a self-extracting archive.
 */
using SelraNia.Common;
using SelraNia.Common.AutoUpdate;
using SelraNia.Common.Config;
using SelraNia.Common.DataSets;
using SelraNia.Common.Logging;
using SelraNia.Common.Utilities;
using SelraNia.Server.Data;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using Compressors = SelraNia.Common.Utilities.Compressors;

namespace SelraNia.Server.Utilities
{
    /// <summary>
    /// Thrown by UpdateHelper's database methods in place of the error they hit, which is kept as
    /// the inner exception.
    /// </summary>
    [Serializable]
    public class UpdateDataException : ApplicationException
    {
        public UpdateDataException() : base() { }
        public UpdateDataException(string message) : base(message) { }
        public UpdateDataException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>
    /// Each value is the key CommandHelper.GetCommand is asked for by the matching UpdateHelper
    /// method.
    /// </summary>
    internal sealed class CommandNames
    {
        public const string Add = "UpdatesAdd";
        public const string GetAll = "UpdatesGetAll";
        public const string GetByID = "UpdatesGetByID";
        public const string GetByVersion = "UpdatesGetByVersion";
        public const string GetByCodeName = "UpdatesGetByCodeName";
        public const string GetPending = "UpdatesGetPending";
        public const string Modify = "UpdatesModify";
        public const string RemoveByID = "UpdatesRemoveByID";
        public const string RemoveByVersion = "UpdatesRemoveByVersion";
        public const string RemoveByCodeName = "UpdatesRemoveByCodeName";
        public const string GetVersions = "UpdatesGetVersions";
        public const string LogUpdate = "UpdatesLogUpdate";
        public const string LogGetAll = "UpdatesLogGetAll";
        public const string LogGetByID = "UpdatesLogGetByID";
        public const string LogGetByVersion = "UpdatesLogGetByVersion";
        public const string LogGetByCodeName = "UpdatesLogGetByCodeName";
    }

    /// <summary>
    /// Wraps database update functions.
    /// </summary>
    public class UpdateHelper
    {
        private const string setupInfoFilename = "SetupInfo.xml";
        private bool useNotifications;
        private TableNotifier tableNotifier;
        private UpdatesDataSet updateData;
        private bool isBusy;

        /// <summary>
        /// With notifications off, nothing is started and Updates throws on read. With them on, the
        /// notifier is built from the SelraNia connection string and a configurable procedure,
        /// table and polling interval (defaults GetTableVersion, ABUpdates and 10000), handlers are
        /// attached before Start so no event is missed, and the cache is filled once.
        /// </summary>
        public UpdateHelper(bool useNotifications)
        {
            this.useNotifications = useNotifications;

            // Create and start table change notifier.
            if (useNotifications)
            {
                tableNotifier = new TableNotifier(new SqlConnection(GlobalSettings.DBS.SelraNia), ConfigReader.GetValue("VersionProcedure", "GetTableVersion"), ConfigReader.GetValue("UpdatesTable", "ABUpdates"), ConfigReader.GetValue("PollingInterval", 10000L));
                tableNotifier.TableChange += tableNotifier_TableChanged;
                tableNotifier.NotifierError += tableNotifier_NotifierError;
                tableNotifier.Start();

                // Read initial update data.
                updateData = GetUpdates();
            }
        }

        /// <summary>
        /// Gets the local cached data object if helper is
        /// setup to use polling table.
        /// </summary>
        public UpdatesDataSet Updates
        {
            [DebuggerNonUserCode]
            get
            {
                // Without notifications the cache is never filled, so reading it throws rather
                // than returning null.
                if (!useNotifications)
                {
                    throw new UpdateDataException("Notifications are not used.");
                }

                return updateData;
            }
        }

        /// <summary>
        /// Helper method extracts setup details from the self-extracting archive.
        /// Returned <see cref="SetupInfo"/> is filled with package details.
        /// </summary>
        /// <param name="path">Self-extracting archive path.</param>
        /// <returns>Instance of <see cref="SetupInfo"/> with details about the package.</returns>
        public SetupInfo ReadInfoFromSfx(string path)
        {
            // A missing archive and a missing extracted file each raise FileNotFoundException
            // naming the path that was looked for.
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("Details file not found.", path);
            }

            var directoryPath = Path.GetDirectoryName(path);

            // Extract details file from the archive.
            Compressors.SevenZip.Run("e", path, setupInfoFilename, true);

            // Check that file has been extracted.
            var setupInfoPath = Path.Combine(directoryPath, setupInfoFilename);
            // The extracted file is looked for in the archive's own directory: for
            // C:\pkgs\setup.exe that is C:\pkgs\SetupInfo.xml.
            if (!File.Exists(setupInfoPath))
            {
                throw new FileNotFoundException("Failed to find setup info file.", setupInfoPath);
            }

            // Read the setup info.
            var xml = File.ReadAllText(setupInfoPath);
            // FromXml builds the returned SetupInfo; the extracted file is left on disk.
            var info = SetupInfo.FromXml(xml);

            return info;
        }

        #region Add methods

        public void AddUpdates(UpdatesDataSet updates)
        {
            // Passing null as basePath leaves every UpdateURI as supplied.
            AddUpdates(updates, null);
        }

        public void AddUpdates(UpdatesDataSet updates, string basePath)
        {
            ExceptionHelper.ThrowIfArgumentNullOrEmpty(updates, "updates");
            bool relativePath = !string.IsNullOrEmpty(basePath);

            try
            {
                // One command object serves every row: each pass overwrites the parameters that
                // match a column, then executes.
                SqlCommand command = CommandHelper.GetCommand(CommandNames.Add);

                for (int i = 0; i < updates.ABUpdates.Count; i++)
                {
                    UpdatesDataSet.ABUpdatesRow update = updates.ABUpdates[i];
                    if (relativePath && !Uri.IsWellFormedUriString(update.UpdateURI, UriKind.Absolute))
                    {
                        update.UpdateURI = Path.Combine(basePath, update.UpdateURI);
                    }

                    foreach (DataColumn column in update.Table.Columns)
                    {
                        // A column maps to the parameter named "@" plus its column name, so
                        // UpdateURI fills @UpdateURI; columns with no such parameter are skipped,
                        // and parameters with no column keep whatever value they already held.
                        string paramName = GetParameterName(column.ColumnName);
                        if (command.Parameters.Contains(paramName))
                        {
                            command.Parameters[paramName].Value = update[column];
                        }
                    }

                    CommandUtils.ExecuteNonQuery(command);
                }
            }
            catch (Exception x)
            {
                throw new UpdateDataException("AddUpdates failed. See inner exception.", x);
            }
        }

        #endregion Add methods

        #region Get methods

        /// <summary>
        /// Returns all rows, enabled or not, and is also what the constructor and the change
        /// handler use to fill the cache.
        /// </summary>
        public UpdatesDataSet GetUpdates()
        {
            return GetUpdates(false);
        }

        public UpdatesDataSet GetUpdates(bool enabledOnly)
        {
            // Only this overload sets the busy flag, and both the cache fill and the change
            // handler pass through it; a table change arriving during the read is refused instead
            // of starting a second read, and finally clears the flag even when the query throws.
            isBusy = true;
            UpdatesDataSet updates = new UpdatesDataSet();

            try
            {
                SqlCommand command = CommandHelper.GetCommand(CommandNames.GetAll);
                // @Enabled is set only when filtering; otherwise the parameter keeps the value the
                // command arrived with.
                if (enabledOnly)
                {
                    command.Parameters["@Enabled"].Value = true;
                }

                // Rows are loaded into the ABUpdates table of a fresh data set, so each call
                // returns a new object and never touches the cached Updates.
                CommandUtils.ExecuteQuery(command, updates.ABUpdates);
            }
            catch (Exception x)
            {
                throw new UpdateDataException("GetUpdates failed. See inner exception.", x);
            }
            finally { isBusy = false; }

            return updates;
        }

        public UpdatesDataSet GetUpdates(long updateID)
        {
            return GetUpdates(updateID, false);
        }

        public UpdatesDataSet GetUpdates(long updateID, bool enabledOnly)
        {
            // updateID must be positive; 0 or a negative id is rejected before any query runs.
            ExceptionHelper.ThrowIfArgumentZeroOrNegative(updateID, "updateID");
            UpdatesDataSet updates = new UpdatesDataSet();

            try
            {
                SqlCommand command = CommandHelper.GetCommand(CommandNames.GetByID);
                command.Parameters["@UpdateID"].Value = updateID;

                if (enabledOnly)
                {
                    command.Parameters["@Enabled"].Value = true;
                }

                CommandUtils.ExecuteQuery(command, updates.ABUpdates);
            }
            catch (Exception x)
            {
                throw new UpdateDataException("GetUpdates failed. See inner exception.", x);
            }

            return updates;
        }

        public UpdatesDataSet GetUpdates(Version version)
        {
            return GetUpdates(version, false);
        }

        public UpdatesDataSet GetUpdates(Version version, bool enabledOnly)
        {
            ExceptionHelper.ThrowIfArgumentNull(version, "version");
            UpdatesDataSet updates = new UpdatesDataSet();

            try
            {
                SqlCommand command = CommandHelper.GetCommand(CommandNames.GetByVersion);
                // The version's four parts go into four separate parameters.
                FillVesionParameters(command, version);
                if (enabledOnly)
                {
                    command.Parameters["@Enabled"].Value = true;
                }

                CommandUtils.ExecuteQuery(command, updates.ABUpdates);
            }
            catch (Exception x)
            {
                throw new UpdateDataException("GetUpdates failed. See inner exception.", x);
            }

            return updates;
        }

        public UpdatesDataSet GetUpdates(string codeName)
        {
            return GetUpdates(codeName, false);
        }

        public UpdatesDataSet GetUpdates(string codeName, bool enabledOnly)
        {
            ExceptionHelper.ThrowIfArgumentNullOrEmpty(codeName, "codeName");
            UpdatesDataSet updates = new UpdatesDataSet();

            try
            {
                SqlCommand command = CommandHelper.GetCommand(CommandNames.GetByCodeName);
                command.Parameters["@CodeName"].Value = codeName;
                if (enabledOnly)
                {
                    command.Parameters["@Enabled"].Value = true;
                }

                CommandUtils.ExecuteQuery(command, updates.ABUpdates);
            }
            catch (Exception x)
            {
                throw new UpdateDataException("GetUpdates failed. See inner exception.", x);
            }

            return updates;
        }

        public UpdatesDataSet GetPending(Version version, bool selfUpdate)
        {
            ExceptionHelper.ThrowIfArgumentNull(version, "version");
            UpdatesDataSet updates = new UpdatesDataSet();

            try
            {
                SqlCommand command = CommandHelper.GetCommand(CommandNames.GetPending);
                // @SelfUpdate receives the selfUpdate flag alongside the version parts; which rows
                // count as pending is decided by the stored command.
                FillVesionParameters(command, version, selfUpdate);
                CommandUtils.ExecuteQuery(command, updates.ABUpdates);
            }
            catch (Exception x)
            {
                throw new UpdateDataException("GetPending failed. See inner exception.", x);
            }

            return updates;
        }

        #endregion Get methods

        #region Modify methods

        public void ModifyUpdates(UpdatesDataSet updates)
        {
            // Rows are written back the same way AddUpdates sends them, by column-to-parameter
            // name match, but UpdateURI is never rewritten here.
            ExceptionHelper.ThrowIfArgumentNullOrEmpty(updates, "updates");

            try
            {
                SqlCommand command = CommandHelper.GetCommand(CommandNames.Modify);

                for (int i = 0; i < updates.ABUpdates.Count; i++)
                {
                    UpdatesDataSet.ABUpdatesRow update = updates.ABUpdates[i];

                    foreach (DataColumn column in update.Table.Columns)
                    {
                        string paramName = GetParameterName(column.ColumnName);
                        if (command.Parameters.Contains(paramName))
                        {
                            command.Parameters[paramName].Value = update[column];
                        }
                    }

                    CommandUtils.ExecuteNonQuery(command);
                }
            }
            catch (Exception x)
            {
                throw new UpdateDataException("ModifyUpdates failed. See inner exception.", x);
            }
        }

        #endregion Modify methods

        #region Remove methods

        /// <summary>
        /// Deletion by id, version or code name uses a separate command for each; every overload
        /// validates its key first and wraps any database error.
        /// </summary>
        public void RemoveUpdates(long updateID)
        {
            ExceptionHelper.ThrowIfArgumentZeroOrNegative(updateID, "updateID");

            try
            {
                SqlCommand command = CommandHelper.GetCommand(CommandNames.RemoveByID);
                command.Parameters["@UpdateID"].Value = updateID;
                CommandUtils.ExecuteNonQuery(command);
            }
            catch (Exception x)
            {
                throw new UpdateDataException("RemoveUpdates failed. See inner exception.", x);
            }
        }

        public void RemoveUpdates(Version version)
        {
            ExceptionHelper.ThrowIfArgumentNull(version, "version");

            try
            {
                SqlCommand command = CommandHelper.GetCommand(CommandNames.RemoveByVersion);
                FillVesionParameters(command, version);
                CommandUtils.ExecuteNonQuery(command);
            }
            catch (Exception x)
            {
                throw new UpdateDataException("RemoveUpdates failed. See inner exception.", x);
            }
        }

        public void RemoveUpdates(string codeName)
        {
            ExceptionHelper.ThrowIfArgumentNullOrEmpty(codeName, "codeName");

            try
            {
                SqlCommand command = CommandHelper.GetCommand(CommandNames.RemoveByCodeName);
                command.Parameters["@CodeName"].Value = codeName;
                CommandUtils.ExecuteNonQuery(command);
            }
            catch (Exception x)
            {
                throw new UpdateDataException("RemoveUpdates failed. See inner exception.", x);
            }
        }

        #endregion Remove methods

        #region Version methods

        public string[] GetVersions()
        {
            List<string> versions = new List<string>();

            try
            {
                SqlCommand command = CommandHelper.GetCommand(CommandNames.GetVersions);
                DataTable versionsData = new DataTable();
                CommandUtils.ExecuteQuery(command, versionsData);

                for (int i = 0; i < versionsData.Rows.Count; i++)
                {
                    DataRow row = versionsData.Rows[i];
                    versions.Add(string.Format("{0}.{1}.{2}.{3}", row[0], row[1], row[2], row[3]));
                }
            }
            catch (Exception x)
            {
                throw new UpdateDataException("RemoveUpdates failed. See inner exception.", x);
            }

            return versions.ToArray();
        }

        #endregion Version methods

        #region Update log methods

        public void LogUpdate(string codeName, string machineName, DateTime clientTime, bool success, string details)
        {
            // Only codeName and machineName are checked for null or empty; clientTime, success and
            // details are passed on unchecked.
            ExceptionHelper.ThrowIfArgumentNullOrEmpty(codeName, "codeName");
            ExceptionHelper.ThrowIfArgumentNullOrEmpty(machineName, "machineName");

            try
            {
                SqlCommand command = CommandHelper.GetCommand(CommandNames.LogUpdate);
                command.Parameters["@CodeName"].Value = codeName;
                command.Parameters["@MachineName"].Value = machineName;
                command.Parameters["@ClientTime"].Value = clientTime;
                command.Parameters["@Success"].Value = success;
                command.Parameters["@Details"].Value = details;
                CommandUtils.ExecuteNonQuery(command);
            }
            catch (Exception x)
            {
                throw new UpdateDataException("LogUpdate failed. See inner exception.", x);
            }
        }

        public DataTable GetLog()
        {
            // Every log query fills a new, empty table named "Log", so results from separate calls
            // never share rows.
            DataTable log = NewLogTable;

            try
            {
                SqlCommand command = CommandHelper.GetCommand(CommandNames.LogGetAll);
                CommandUtils.ExecuteQuery(command, log);
            }
            catch (Exception x)
            {
                throw new UpdateDataException("GetLog failed. See inner exception.", x);
            }

            return log;
        }

        public DataTable GetLog(long updateID)
        {
            ExceptionHelper.ThrowIfArgumentZeroOrNegative(updateID, "updateID");
            DataTable log = NewLogTable;

            try
            {
                SqlCommand command = CommandHelper.GetCommand(CommandNames.LogGetByID);
                command.Parameters["@UpdateID"].Value = updateID;
                CommandUtils.ExecuteQuery(command, log);
            }
            catch (Exception x)
            {
                throw new UpdateDataException("GetLog failed. See inner exception.", x);
            }

            return log;
        }

        public DataTable GetLog(string codeName)
        {
            ExceptionHelper.ThrowIfArgumentNullOrEmpty(codeName, "codeName");
            DataTable log = NewLogTable;

            try
            {
                SqlCommand command = CommandHelper.GetCommand(CommandNames.LogGetByCodeName);
                command.Parameters["@CodeName"].Value = codeName;
                CommandUtils.ExecuteQuery(command, log);
            }
            catch (Exception x)
            {
                throw new UpdateDataException("GetLog failed. See inner exception.", x);
            }

            return log;
        }

        public DataTable GetLog(Version version)
        {
            ExceptionHelper.ThrowIfArgumentNull(version, "version");
            DataTable log = NewLogTable;

            try
            {
                SqlCommand command = CommandHelper.GetCommand(CommandNames.LogGetByVersion);
                FillVesionParameters(command, version);
                CommandUtils.ExecuteQuery(command, log);
            }
            catch (Exception x)
            {
                throw new UpdateDataException("GetLog failed. See inner exception.", x);
            }

            return log;
        }

        #endregion Update log methods

        #region Event handlers

        /// <summary>
        /// Runs when the notifier reports a change. While a GetUpdates call is in progress the
        /// change is marked not accepted and the cache is left as is; otherwise all rows are read
        /// again and replace the cached data set.
        /// </summary>
        private void tableNotifier_TableChanged(object sender, EventArgs e)
        {
            // Ignore change if we're busy.
            if (isBusy)
            {
                (e as TableChangeArgs).Accepted = false;
                return;
            }

            // The replacement is a new data set, so a caller holding an earlier Updates value
            // keeps the old rows.
            updateData = GetUpdates();
        }

        private void tableNotifier_NotifierError(object sender, EventArgs e)
        {
            // The notifier's error is logged as a warning and otherwise dropped; the cached data
            // stays as it was.
            NotifierErrorArgs args = e as NotifierErrorArgs;
            Log.GetLog().Warn("Updates data change notification reported an error.", e == null ? null : args.Error);
        }

        #endregion Event handlers

        #region Helper methods

        private void FillVesionParameters(SqlCommand command, Version version)
        {
            // Each part goes in as an int; parts a Version was built without are -1, so new
            // Version(2, 1) sends -1 for build and revision.
            command.Parameters["@VersionMajor"].Value = version.Major;
            command.Parameters["@VersionMinor"].Value = version.Minor;
            command.Parameters["@VersionBuild"].Value = version.Build;
            command.Parameters["@VersionRevision"].Value = version.Revision;
        }

        private void FillVesionParameters(SqlCommand command, Version version, bool selfUpdate)
        {
            FillVesionParameters(command, version);
            // @SelfUpdate is set after the shared version parts, for commands that take both.
            command.Parameters["@SelfUpdate"].Value = selfUpdate;
        }

        private string GetParameterName(string name)
        {
            return String.Format("@{0}", name);
        }

        private DataTable NewLogTable
        {
            get { return new DataTable("Log"); }
        }
        #endregion Helper methods
    }
}
