using System.Data;
using System.Data.Common;
using System.Linq;
using NPoco;

namespace SelraNia.Server.Data
{
	/// <summary>
	/// NPoco's SQL Server dialect. NPoco 6 moved its SqlServerDatabaseType to the NPoco.SqlServer package, whose
	/// Microsoft.Data.SqlClient dependency can't be restored here; this one runs on System.Data.SqlClient
	/// (BaseModal passes SqlClientFactory.Instance with it). Paging with OFFSET/FETCH (SQL Server 2012 and later),
	/// inserts return their new key through OUTPUT INSERTED or SCOPE_IDENTITY().
	/// </summary>
	public class SqlServerDatabaseType : DatabaseType
	{
		public override string GetProviderName()
		{
			return "System.Data.SqlClient";
		}

		public override string EscapeSqlIdentifier(string str)
		{
			return "[" + str + "]";
		}

		public override bool UseColumnAliases()
		{
			return true;
		}

		public override string GetExistsSql()
		{
			return "IF EXISTS (SELECT 1 FROM {0} WHERE {1}) SELECT 1 ELSE SELECT 0";
		}

		public override string BuildPageQuery(long skip, long take, SQLParts parts, ref object[] args)
		{
			string sql = parts.sql;
			if (string.IsNullOrEmpty(parts.sqlOrderBy))
			{
				sql += " ORDER BY (SELECT NULL)";
			}
			sql += " OFFSET @" + args.Length + " ROWS FETCH NEXT @" + (args.Length + 1) + " ROWS ONLY";
			args = args.Concat(new object[] { skip, take }).ToArray();
			return sql;
		}

		public override string GetInsertOutputClause(string primaryKeyName, bool useOutputClause)
		{
			return useOutputClause ? " OUTPUT INSERTED.[" + primaryKeyName + "]" : "";
		}

		public override string GetDefaultInsertSql(string tableName, string primaryKeyName, bool useOutputClause, string[] names, string[] parameters)
		{
			return "INSERT INTO " + EscapeTableName(tableName) + GetInsertOutputClause(primaryKeyName, useOutputClause) + " DEFAULT VALUES";
		}

		public override object ExecuteInsert<T>(IDatabase db, DbCommand cmd, string primaryKeyName, bool useOutputClause, T poco, object[] args)
		{
			if (!useOutputClause)
			{
				cmd.CommandText += ";SELECT SCOPE_IDENTITY();";
			}
			return ((IDatabaseHelpers)db).ExecuteScalarHelper(cmd);
		}

		public override IsolationLevel GetDefaultTransactionIsolationLevel()
		{
			return IsolationLevel.ReadCommitted;
		}
	}
}
