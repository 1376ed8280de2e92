/*
 * Gives each borrower its own SqlCommand, copied from a CommandPool's prototype, so parameter
 * values never touch the shared prototype. The execute methods simply forward to that inner
 * command. Dispose detaches the connection and returns the wrapper to its pool through
 * releaseCommand, so callers wrap it in a using block.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Xml;
using SelraNia.Common.Logging;

namespace SelraNia.Server.Data
{
	public class PooledCommand : IDisposable
	{
		CommandPool pool;
		SqlCommand cmd;

		/// <summary>
		/// Only code in the same assembly can construct this, and the copy of the prototype is made
		/// immediately.
		/// </summary>
		internal PooledCommand(CommandPool pool)
		{
			this.pool = pool;
			createCommand();
		}

		public SqlCommand Command
		{
			get { return cmd; }
		}

		public CommandPool Pool
		{
			get { return pool; }
		}

		void createCommand()
		{
			SqlCommand prototype = pool.Prototype;

			cmd = new SqlCommand(prototype.CommandText);

            // A positive ServerDebug.SqlTimeout replaces the prototype's timeout for every new
            // command. A value of zero or below keeps the prototype's timeout.
            if (ServerDebug.SqlTimeout > 0)
            {
                cmd.CommandTimeout = ServerDebug.SqlTimeout;
                Log.ServerLog.Debug("createCommand changed default timeout to " + ServerDebug.SqlTimeout + " seconds.");
            }
            else
            {
                cmd.CommandTimeout = prototype.CommandTimeout;
            }

            cmd.CommandType = prototype.CommandType;
			cmd.UpdatedRowSource = prototype.UpdatedRowSource;

			// Each parameter is recreated with the same name, type, size, direction and other
			// settings, along with the prototype's current value. This lets the caller set values
			// on the copy without changing the prototype.
			foreach (SqlParameter p in prototype.Parameters)
			{
				cmd.Parameters.Add(new SqlParameter(p.ParameterName, p.SqlDbType, p.Size,
					p.Direction, p.IsNullable, p.Precision, p.Scale, p.SourceColumn,
					p.SourceVersion, p.Value));
			}
		}

		public SqlConnection Connection
		{
			get { return cmd.Connection; }
			set { cmd.Connection = value; }
		}

		public SqlParameterCollection Parameters
		{
			get { return cmd.Parameters; }
		}

		public int ExecuteNonQuery()
		{
			return cmd.ExecuteNonQuery();
		}

		public SqlDataReader ExecuteReader(CommandBehavior behavior)
		{
			return cmd.ExecuteReader(behavior);
		}

		public SqlDataReader ExecuteReader()
		{
			return cmd.ExecuteReader();
		}

		public object ExecuteScalar()
		{
			return cmd.ExecuteScalar();
		}

		public XmlReader ExecuteXmlReader()
		{
			return cmd.ExecuteXmlReader();
		}

		/// <summary>
		/// The connection is cleared before the command goes back to the pool, so a reused command
		/// does not keep a previous caller's connection.
		/// </summary>
		public void Dispose()
		{
			cmd.Connection = null;
			pool.releaseCommand(this);
		}
	}
}
