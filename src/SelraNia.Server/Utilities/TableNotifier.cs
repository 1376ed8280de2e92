/*
 * Polls a stored procedure on a timer to detect changes to one table through a version GUID, and
 * raises events for changes and failures. The constructor prepares the command once with the table
 * name bound. Each tick runs it, compares the GUID with the last one seen and raises TableChange
 * or NotifierError. A TableChange handler can clear Accepted so the change is raised again on
 * later ticks.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Timers;

namespace SelraNia.Server.Utilities
{
    using SelraNia.Server.Data;

    internal class TableChangeArgs : EventArgs
    {
        public readonly Guid TableVersion;
        public readonly string TableName;
        /// <summary>
        /// Starts true; a handler sets it false to have the notifier raise TableChange again on the
        /// next tick.
        /// </summary>
        public bool Accepted;

        public TableChangeArgs(Guid tableVersion, string tableName)
        {
            this.TableVersion = tableVersion;
            this.TableName = tableName;
            Accepted = true;
        }
    }

    internal class NotifierErrorArgs : TableChangeArgs
    {
        public readonly Exception Error;

        public NotifierErrorArgs(Guid tableVersion, string tableName, Exception error)
            : base(tableVersion, tableName)
        {
            this.Error = error;
        }
    }


    internal class TableNotifier
    {
        private readonly string tableName;
        private readonly SqlCommand command;
        /// <summary>
        /// A System.Timers.Timer raises Elapsed on pool threads, so events arrive off the thread
        /// that started the notifier.
        /// </summary>
        private readonly System.Timers.Timer timer;

        private bool isAccepted;
        private Guid version;
		
        public TableNotifier(SqlConnection connection, string versionProcedure, string tableName, double interval)
        {
            this.tableName = tableName;
			command = GetCommand(connection, versionProcedure, tableName);
            // The interval is in milliseconds; the timer stays off until Start or Enabled is set.
            timer = new System.Timers.Timer(interval);
            timer.Elapsed += timer_Elapsed;
        }

        public bool Enabled
        {
            get { return timer.Enabled; }
            set { timer.Enabled = value; }
        }

        #region Events
        #region TableChange event
        public event EventHandler<TableChangeArgs> tableChange;
        public event EventHandler<TableChangeArgs> TableChange
        {
            add { tableChange += value; }
            remove { tableChange -= value; }
        }
        #endregion
        #region NotifierError event
        public event EventHandler<NotifierErrorArgs> notifierError;
        public event EventHandler<NotifierErrorArgs> NotifierError
        {
            add { notifierError += value; }
            remove { notifierError -= value; }
        }
        #endregion 
        #endregion
 
    
        public void Start()
        {
            if (!Enabled) Enabled = true;
        }

        public void Stop()
        {
            if (Enabled) Enabled = false;
        }
 
        void timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            OnTimerElapsed();
        }

        /// <summary>
        /// Binds the table name to the first parameter that is not the return value and throws when
        /// the procedure has no such parameter.
        /// </summary>
        private SqlCommand GetCommand(SqlConnection connection, string versionProcedure, string tableName)
        {
            SqlCommand versionCommand = CommandHelper.GetCommand(versionProcedure);

            if (versionCommand.Parameters.Count == 0)
				throw new Exception("Command must have at least one parameter.");
            
			versionCommand.Connection = connection;

            int iterator = 0;
            if (versionCommand.Parameters[0].Direction == ParameterDirection.ReturnValue)
            {
                if (versionCommand.Parameters.Count == 1)
					throw new Exception("Command must have at least one input parameter.");
                
				iterator = 1;
            }
            versionCommand.Parameters[iterator].Value = tableName;

            return versionCommand;
        }

        /// <summary>
        /// Opens the shared connection only when closed and always closes it afterwards. Any other
        /// open state is used as is. No row gives Guid.Empty.
        /// </summary>
        private Guid GetVersion()
        {
            Guid result = Guid.Empty;
            if (command.Connection.State == ConnectionState.Closed)
                command.Connection.Open();

            using (SqlDataReader reader = command.ExecuteReader())
            {
                if (reader.Read())
                    result = reader.GetGuid(0);
            }
            command.Connection.Close();
            return result;
        }
		
        private void OnTimerElapsed()
        {
            // A query failure reports the last known version, while an empty GUID reports as an
            // error with Guid.Empty. Neither changes the stored state.
            Guid tmpVersion = Guid.Empty;
            try
            {
                tmpVersion = GetVersion();
            }
            catch (Exception error)
            {
                OnNotifierError(new NotifierErrorArgs(version, tableName, error));
                return;
            }
            if (tmpVersion == Guid.Empty)
            {
                OnNotifierError(new NotifierErrorArgs(tmpVersion, tableName, new Exception("Empty GUID.")));
                return;
            }

            // The first good poll only records the version, since version starts empty. isAccepted
            // also starts false, so the next poll raises TableChange even when unchanged. Example:
            // with version A stored and B polled, the event fires, and if Accepted is cleared, B
            // fires again on each tick until a handler leaves it true.
            if (tmpVersion != version || !isAccepted)
            {
                if (version != Guid.Empty)
                {
                    TableChangeArgs args = new TableChangeArgs(tmpVersion, tableName);
                    OnTableChange(args);
                    isAccepted = args.Accepted;
                }
                version = tmpVersion;
            }
        }
        private void OnTableChange(TableChangeArgs args)
        {
            if (tableChange != null)
                tableChange(this, args);
        }
        private void OnNotifierError(NotifierErrorArgs args)
        {
            if (notifierError != null)
                notifierError(this, args);
        }
    }

}
