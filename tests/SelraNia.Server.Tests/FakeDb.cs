/*
 * Stands in for a SQL Server connection: commands created on it record their text into Commands,
 * with parameter names replaced by values, and queries take the next queued set of tables from
 * Answers. Open and Close only flip the reported state, and transactions commit nothing, so tests
 * compare SQL strings rather than the results of real execution.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using SelraNia.Server.Data;
using SelraNia.Server.Data.Dashboard;

namespace SelraNia.Server.Tests
{
	// A database connection for the tests: each query gets the next result sets the test gives (Answer; none left: no rows), and
	// every command the program runs is recorded as its text with its parameters' values in their places.
	public class FakeDb : DbConnection
	{
		/// <summary>
		/// Each entry answers one query, either a reader or a scalar; non-queries never consume
		/// one.
		/// </summary>
		public readonly Queue<DataTable[]> Answers = new Queue<DataTable[]>();
		public readonly List<string> Commands = new List<string>();
		private ConnectionState state = ConnectionState.Closed;

		// An NPoco database over this connection, as BaseModal.GetDB builds one.
		public global::NPoco.Database NPocoDatabase()
		{
			// The connection is opened before NPoco is handed it, and the same Map mapper is
			// registered.
			Open();
			global::NPoco.Database db = new global::NPoco.Database(this, new SqlServerDatabaseType());
			db.Mappers.Add(new Map());
			return db;
		}

		public void Answer(params DataTable[] results)
		{
			Answers.Enqueue(results);
		}

		/// <summary>
		/// Columns are added without a type, so they hold strings; each row's values fill the
		/// columns in order, e.g. { 7, 5, 0, 0 } stores "7", "5", "0", "0".
		/// </summary>
		public static DataTable Rows(string columns, params object[][] rows)
		{
			DataTable table = new DataTable();
			foreach (string column in columns.Split(','))
			{
				table.Columns.Add(column);
			}
			foreach (object[] row in rows)
			{
				table.Rows.Add(row);
			}
			return table;
		}

		public override string ConnectionString { get; set; }
		public override string Database { get { return "SelraNia"; } }
		public override string DataSource { get { return "tests"; } }
		public override string ServerVersion { get { return "11.0"; } }
		public override ConnectionState State { get { return state; } }
		public override void ChangeDatabase(string databaseName) { }
		public override void Open() { state = ConnectionState.Open; }
		public override void Close() { state = ConnectionState.Closed; }
		protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) { return new Transaction(this); }
		protected override DbCommand CreateDbCommand() { return new Command(this); }

		private class Transaction : DbTransaction
		{
			private readonly FakeDb db;
			public Transaction(FakeDb db) { this.db = db; }
			public override IsolationLevel IsolationLevel { get { return IsolationLevel.ReadCommitted; } }
			protected override DbConnection DbConnection { get { return db; } }
			public override void Commit() { }
			public override void Rollback() { }
		}

		private class Command : DbCommand
		{
			private readonly FakeDb db;
			/// <summary>
			/// This SqlCommand is held only for its Parameters collection, which accepts the
			/// SqlParameter objects that CreateDbParameter makes.
			/// </summary>
			private readonly SqlCommand parameters = new SqlCommand();
			public Command(FakeDb db) { this.db = db; }
			public override string CommandText { get; set; }
			public override int CommandTimeout { get; set; }
			public override CommandType CommandType { get; set; }
			public override bool DesignTimeVisible { get; set; }
			public override UpdateRowSource UpdatedRowSource { get; set; }
			protected override DbConnection DbConnection { get { return db; } set { } }
			protected override DbTransaction DbTransaction { get; set; }
			protected override DbParameterCollection DbParameterCollection { get { return parameters.Parameters; } }
			public override void Cancel() { }
			public override void Prepare() { }
			protected override DbParameter CreateDbParameter() { return new SqlParameter(); }

			public override int ExecuteNonQuery()
			{
				Record(false);
				return 1;
			}

			/// <summary>
			/// Returns the first cell of the first answered table, or null when that table has no
			/// rows, as happens when no answer is left.
			/// </summary>
			public override object ExecuteScalar()
			{
				DataTable rows = Record(true)[0];
				return rows.Rows.Count > 0 ? rows.Rows[0][0] : null;
			}

			protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
			{
				return new DataTableReader(Record(true));
			}

			private DataTable[] Record(bool query)
			{
				string text = CommandText;
				// Longest names are replaced first, so a short name cannot eat into a longer one:
				// with @p1 = 5 and @p10 = 7, replacing @p1 first would turn @p10 into 50. A name
				// given without '@' still matches its '@' form in the text.
				foreach (SqlParameter p in parameters.Parameters.Cast<SqlParameter>().OrderByDescending(p => p.ParameterName.Length))
				{
					text = text.Replace((p.ParameterName.StartsWith("@") ? "" : "@") + p.ParameterName, Convert.ToString(p.Value));
				}
				db.Commands.Add(text);
				// Only queries dequeue an answer; with none queued they get one empty table, which
				// reads as no rows.
				return query && db.Answers.Count > 0 ? db.Answers.Dequeue() : new[] { new DataTable() };
			}
		}
	}
}
