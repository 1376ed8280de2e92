/*
 * Runs raw SQL text through the ADO.NET provider chosen at construction and opens a new connection
 * for every call; only ExecuteReader hands its connection on, inside the reader it returns.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.Odbc;
using System.Data.OleDb;
using System.Data.SqlClient;

namespace SelraNia.Common.Utilities
{
	/// <summary>Runs plain SQL text on a connection string through the provider given (SQL Server, OLE DB, ODBC).</summary>
	public class GenericDal
	{
		private readonly string connectionString;
		private readonly DataProvider provider;

		public GenericDal(string connectionString, DataProvider provider)
		{
			if (string.IsNullOrEmpty(connectionString))
			{
				throw new ArgumentNullException("connectionString");
			}
			this.connectionString = connectionString;
			this.provider = provider;
		}

		public DataProvider Provider
		{
			get { return provider; }
		}

		/// <summary>A reader over the query's rows; closing the reader closes its connection.</summary>
		public IDataReader ExecuteReader(string sql)
		{
			DbConnection connection = CreateConnection();
			try
			{
				connection.Open();
				DbCommand command = connection.CreateCommand();
				command.CommandText = sql;
				return command.ExecuteReader(CommandBehavior.CloseConnection);
			}
			catch
			{
				// If opening or executing fails, no reader exists to close the connection, so it
				// is disposed here before the exception is rethrown.
				connection.Dispose();
				throw;
			}
		}

		public int ExecuteNonQuery(string sql)
		{
			// The connection and command are disposed when the call returns, so each call pays for
			// a full open and close.
			using (DbConnection connection = CreateConnection())
			using (DbCommand command = connection.CreateCommand())
			{
				connection.Open();
				command.CommandText = sql;
				return command.ExecuteNonQuery();
			}
		}

		public object ExecuteScalar(string sql)
		{
			using (DbConnection connection = CreateConnection())
			using (DbCommand command = connection.CreateCommand())
			{
				connection.Open();
				command.CommandText = sql;
				// Returns the first column of the first row, or null when the query returns no
				// rows.
				return command.ExecuteScalar();
			}
		}

		private DbConnection CreateConnection()
		{
			switch (provider)
			{
				case DataProvider.OLEDB:
					return new OleDbConnection(connectionString);
				case DataProvider.ODBC:
					return new OdbcConnection(connectionString);
				// Any value other than OLEDB or ODBC, SQL included, falls through to SQL Server.
				default:
					return new SqlConnection(connectionString);
			}
		}
	}
}
