/*
 * Base for scheduled server jobs. InitServer performs a one-time server setup for the whole
 * process. SendErrorEmail builds an error mail that fits the job kind and sends it to the job's
 * user. AddLog writes one job log row through the AddJobLog stored procedure inside a transaction.
 * The init flag, the init error and the command pool are static, so every ServerJob in the process
 * shares them.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using SelraNia.Common;
using SelraNia.Common.Config;
using APIManager = SelraNia.Common.Config.APIManager;
using SelraNia.Common.Entities;
using SelraNia.Common.JobScheduler;
using SelraNia.Common.Logging;
using SelraNia.Server.Data;
using SelraNia.Server.Logic;
using SelraNia.Shared.JobScheduler;
using SelraNia.Shared.JobScheduler.Helpers;
using SelraNia.Shared.Resources.Messages;

namespace SelraNia.Server.Jobs
{
    public abstract class ServerJob : Job
    {
        private static readonly object _initLock = new object();
        private static readonly ServerPluginLoader _pluginLoader = new ServerPluginLoader();
        private static bool _initialized;
        protected static Exception _initError;
        /// <summary>
        /// Selects which error mail templates SendErrorEmail uses.
        /// </summary>
        private JobNameEnum _jobName;
        /// <summary>
        /// Built on the first AddLog call and then reused by all instances.
        /// </summary>
        private static CommandPool poolAddLog;

        public ServerJob(JobNameEnum jobName)
        {
            _jobName = jobName;
        }

        public ServerJob(long userId, long delegateId, long entityId, JobNameEnum jobName)
            : base(userId, delegateId, entityId)
        {
            _jobName = jobName;
        }

        public void InitServer()
        {
            // Double-checked locking: the outer test skips the lock once setup is done, and the
            // inner test stops a thread that waited on the lock from running setup a second time.
            if (!_initialized)
            {
                lock (_initLock)
                {
                    if (!_initialized)
                    {
                        try
                        {
                            GlobalSettings.IsServer = true;
                            APIManager.AssemblyName = "SelraNia.Server";
                            APIManager.FullTypeName = "SelraNia.Server.Logic.APIManager";
                            ServerSetup.Setup();

                            _pluginLoader.LoadPlugins();
                        }
                        catch (Exception ex)
                        {
                            _initError = ex;
                            Log.GetLog().Error(_jobName + " Init Error", ex);
                            Trace.TraceError(_jobName + " Init Error: " + ex);
                            throw;
                        }
                        finally
                        {
                            // Set even when setup throws, so later calls never retry; after a
                            // failure, _initError is the only record of it.
                            _initialized = true;
                        }
                    }
                }
            }
        }

        protected void SendErrorEmail(string jobName, string subject, Exception ex)
        {
            string empty = string.IsNullOrEmpty(subject) ? "(UNKNOWN SUBJECT)" : subject;
            // RecurrentTask jobs get the recurrent-task body and subject; every other job name
            // gets the scheduled-report ones.
            string text = ((!(_jobName == JobNameEnum.RecurrentTask)) ? Errors.ScheduledReportErrorBody : Errors.RecurrentTaskErrorBody);
            string title = ((!(_jobName == JobNameEnum.RecurrentTask)) ? Errors.ScheduledReportErrorSubject : Errors.RecurrentTaskErrorSubject);
            // The jobName argument, not _jobName, is appended to the title in parentheses.
            title = title + " (" + jobName + ")";
            string errorBody = GetErrorBody(text, empty, ex);
            // The mail goes only to the job's UserId.
            SendErrorEmail(title, errorBody, new long[1] { base.UserId });
        }

        protected void AddLog(string jobName, bool result, string details)
        {
            if (poolAddLog == null)
            {
                SqlCommand sqlCommand = new SqlCommand();
                // A SqlTimeout of zero or less keeps the command's default timeout.
                if (ServerDebug.SqlTimeout > 0)
                {
                    sqlCommand.CommandTimeout = ServerDebug.SqlTimeout;
                }

                sqlCommand.CommandText = "dbo.[AddJobLog]";
                sqlCommand.CommandType = CommandType.StoredProcedure;
                // The values passed to ExecuteNonQuery below come in the same order as the input
                // parameters declared after this return value.
                sqlCommand.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, 0, 0, "", DataRowVersion.Current, null));
                sqlCommand.Parameters.Add(new SqlParameter("@jobName", SqlDbType.VarChar, 50));
                sqlCommand.Parameters.Add(new SqlParameter("@result", SqlDbType.Bit, 1));
                sqlCommand.Parameters.Add(new SqlParameter("@details", SqlDbType.NVarChar, 1073741823));
                poolAddLog = new CommandPool("AddJobLog", sqlCommand);
            }

            using (ConnectionContext connectionContext = ConnectionContext.Current)
            {
                try
                {
                    connectionContext.Open();
                    connectionContext.BeginTransaction();
                    using (PooledCommand command = poolAddLog.GetCommand())
                    {
                        CommandUtils.ExecuteNonQuery(command, jobName, result, details);
                        // The commit happens only after the procedure completes. A SqlException
                        // rolls back an open transaction and is rethrown, and the connection is
                        // closed in every case.
                        connectionContext.Commit();
                    }
                }
                catch (SqlException)
                {
                    if (connectionContext.InTransaction)
                    {
                        connectionContext.Rollback();
                    }

                    throw;
                }
                finally
                {
                    connectionContext.Close();
                }
            }
        }

        public override System.Collections.IDictionary GetData()
        {
            // Adds nothing to the base data.
            System.Collections.IDictionary result = base.GetData();
            return result;
        }
    }
}
