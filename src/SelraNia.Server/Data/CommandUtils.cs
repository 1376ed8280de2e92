/*
 * Runs SQL commands on the calling thread's ConnectionContext connection, with a timing stopwatch,
 * optional parameter logging and a single retry when SQL Server reports a deadlock (error 1205).
 * The non-query path opens the connection itself when needed and closes it again afterwards, while
 * the query paths leave opening and closing to SqlDataAdapter.Fill. Overloads that take a value
 * list or a Hashtable fill the command's parameters first and then delegate to the SqlCommand
 * versions.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections;
using System.Text;
using SelraNia.Common.Logging;

namespace SelraNia.Server.Data
{
	public class CommandUtils
	{
		public static void ExecuteNonQuery(SqlCommand cmd)
		{
			// Reading Current raises the context's reference count, and the finally block disposes
			// the context to release it; BindCommand attaches the thread's shared connection.
			ConnectionContext context = ConnectionContext.Current;			
			
			context.BindCommand(cmd);
			// Records whether this call is the one opening the connection, so a connection the
			// caller already opened is left open afterwards.
			bool needClose = (cmd.Connection.State != ConnectionState.Open);
			if(needClose)
				cmd.Connection.Open();

			LogCommand(cmd, DebugFlags.SqlNonQuery);
			
			try
			{
				using(new DebugStopwatch(DebugFlags.SqlCommands, "ExecuteNonQuery", cmd.CommandText))
				{
					// The command runs as it is: this path does not copy the context's
					// transaction, so the caller must already have set the command's Transaction.
					cmd.ExecuteNonQuery();
				}
			}
			catch (SqlException ex)
			{
				// Only the deadlock error is retried, and only once; a second failure of any kind
				// is logged and rethrown, and other SQL errors propagate unchanged.
				if(ex.Number == 1205)
				{
					Log.ServerLog.Error("First chance deadlock ExecuteNonQuery in managed thread #" + System.Threading.Thread.CurrentThread.ManagedThreadId + ".", ex);
					using(new DebugStopwatch(DebugFlags.SqlCommands, "ExecuteNonQuery", cmd.CommandText))
					{
						try
						{
							Log.ServerLog.Error("Managed thread #" + System.Threading.Thread.CurrentThread.ManagedThreadId + " running " + cmd.CommandText + " again");
							cmd.ExecuteNonQuery();
						}
						catch (Exception ex2)
						{
							Log.ServerLog.Error("Managed thread #" + System.Threading.Thread.CurrentThread.ManagedThreadId + " failed running! ", ex2);
							throw ex2;
						}
					}
				}
				else
				{
					throw;
				}
			}
			finally
			{
				
				if(needClose && cmd.Connection.State == ConnectionState.Open)
					cmd.Connection.Close();
				if(context != null)
					context.Dispose();
			}
		}

		public static void ExecuteNonQuery(PooledCommand cmd)
		{
			ExecuteNonQuery(cmd.Command);
		}

		public static void ExecuteNonQuery(PooledCommand cmd, params object[] paramValues)
		{
			 
			for (int i = 0; i < paramValues.Length; i++)
			{
				// Values map to parameters starting at index 1, and index 0 is left untouched; for
				// example, two values set Parameters[1] and Parameters[2]. A null value is sent as
				// DBNull.
				cmd.Parameters[i + 1].Value = paramValues[i] == null ? DBNull.Value : paramValues[i];
			}

			ExecuteNonQuery(cmd.Command);
		}

		public static void ExecuteNonQuery(PooledCommand cmd, Hashtable args)
		{
			// Each key's string form must name an existing parameter. An unknown name throws
			// before execution, although parameters for earlier keys will already have been
			// assigned.
			foreach (object key in args.Keys)
			{
				string paramName = key.ToString();
				if (cmd.Parameters.Contains(paramName))
					cmd.Parameters[paramName].Value = args[key] == null ? DBNull.Value : args[key];
				else
					throw new Exception(string.Format("Parameter {0} doesn't exists.", paramName));
			}
			
			ExecuteNonQuery(cmd.Command);
		}

		public static void ExecuteQuery(SqlCommand cmd, DataTable table)
		{
			
			using(SqlDataAdapter adapter = new SqlDataAdapter(cmd))
			{
				using(ConnectionContext context = ConnectionContext.Current)
				{
					context.BindCommand(cmd);
					// Unlike ExecuteNonQuery, this path assigns the context's current transaction
					// and does not open the connection, because Fill opens and closes a closed
					// connection on its own.
					cmd.Transaction = context.Transaction;

					LogCommand(cmd, DebugFlags.SqlQuery);
					
					try
					{
						using(new DebugStopwatch(DebugFlags.SqlCommands, "ExecuteQuery", cmd.CommandText))
						{
							adapter.Fill(table);
						}
					}
					catch (SqlException ex)
					{
						if (ex.Number == 1205)
						{
							Log.ServerLog.Error("First chance deadlock ExecuteQuery in managed thread #" + System.Threading.Thread.CurrentThread.ManagedThreadId + ".", ex);
							using (new DebugStopwatch(DebugFlags.SqlCommands, "ExecuteQuery", cmd.CommandText))
							{
								try
								{
									Log.ServerLog.Error("Managed thread #" + System.Threading.Thread.CurrentThread.ManagedThreadId + " running " + cmd.CommandText + " again");
									adapter.Fill(table);
								}
								catch (Exception ex2)
								{
									Log.ServerLog.Error("Managed thread #" + System.Threading.Thread.CurrentThread.ManagedThreadId + " failed running! ", ex2);
									throw ex2;
								}
							}
						}
						else
						{
							throw;
						}
					}

				}
			}
		}

		public static void ExecuteQuery(SqlCommand cmd, DataSet ds)
		{
			
			using(SqlDataAdapter adapter = new SqlDataAdapter(cmd))
			{
				for (int i = 0; i < ds.Tables.Count; i++)
				{
					string tableName = ds.Tables[i].TableName;
					// Maps the adapter's default result-set names to the DataSet's tables by
					// position: "Table" for the first, then "Table1", "Table2" and so on. For
					// example, tables Orders and Lines receive the first and second result sets.
					string tableMapping = "Table" + (i == 0 ? (string.Empty) : i.ToString());
					adapter.TableMappings.Add(tableMapping, tableName);
				}

				using(ConnectionContext context = ConnectionContext.Current)
				{
					context.BindCommand(cmd);
					cmd.Transaction = context.Transaction;

					LogCommand(cmd, DebugFlags.SqlQuery);
					
					try
					{
						using(new DebugStopwatch(DebugFlags.SqlCommands, "ExecuteQuery", cmd.CommandText))
						{
							adapter.Fill(ds);
						}
					}
					catch (SqlException ex)
					{
						if (ex.Number == 1205)
						{
							Log.ServerLog.Error("First chance deadlock ExecuteQuery1 in managed thread #" + System.Threading.Thread.CurrentThread.ManagedThreadId + ".", ex);
							using (new DebugStopwatch(DebugFlags.SqlCommands, "ExecuteQuery", cmd.CommandText))
							{
								try
								{
									Log.ServerLog.Error("Managed thread #" + System.Threading.Thread.CurrentThread.ManagedThreadId + " running " + cmd.CommandText + " again");
									adapter.Fill(ds);
								}
								catch (Exception ex2)
								{
									Log.ServerLog.Error("Managed thread #" + System.Threading.Thread.CurrentThread.ManagedThreadId + " failed running! ", ex2);
									throw ex2;
								}
							}
						}
						else
						{
							throw;
						}
					}
				}
			}
		}

		public static void ExecuteQuery(SqlCommand cmd, DataTable table, params object[] paramValues)
		{
			 
			for (int i = 0; i < paramValues.Length; i++)
			{
				cmd.Parameters[i + 1].Value = paramValues[i] == null ? DBNull.Value : paramValues[i];
			}
			ExecuteQuery(cmd, table);
		}
		public static void ExecuteQuery(PooledCommand cmd, DataTable table, params object[] paramValues)
		{
			
			for (int i = 0; i < paramValues.Length; i++)
			{
				cmd.Parameters[i + 1].Value = paramValues[i] == null ? DBNull.Value : paramValues[i];
			}
			ExecuteQuery(cmd.Command, table);
		}
		public static void ExecuteQuery(PooledCommand cmd, DataTable table)
		{
			ExecuteQuery(cmd.Command, table);
		}

		/// <summary>
		/// The text is built only when the flag is enabled: the command text, then "name=value; "
		/// for each parameter. Values are cut to 15 characters plus "...", so a 20-character value
		/// keeps its first 15, and newlines become spaces. Null, DBNull and empty values print only
		/// the separator, and a value whose formatting throws prints [ERROR].
		/// </summary>
		private static void LogCommand(SqlCommand cmd, DebugFlags flag)
		{
			if (ServerDebug.Debug(flag))
			{ 
				StringBuilder param = new StringBuilder();
				param.Append(cmd.CommandText + " ");
				
				foreach (SqlParameter sqlParam in cmd.Parameters)
				{
					try
					{
						if (sqlParam.Value != null && sqlParam.Value != DBNull.Value)
						{
							string valueString = sqlParam.Value.ToString();
							if (!string.IsNullOrEmpty(valueString))
							{
								if (valueString.Length > 15)
									valueString = valueString.Substring(0, 15) + "...";
								valueString = valueString.Replace(Environment.NewLine, " ");
								param.Append(sqlParam.ParameterName + "=" + valueString);
							}
						}
					}	
					catch (Exception)
					{
						param.Append("[ERROR]");
					}
					
					param.Append("; ");
				}
				
				ServerDebug.Log(flag, param.ToString());
			}
		}
	}
}
