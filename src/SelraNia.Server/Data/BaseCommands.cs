/*
 * Builds SqlCommand objects that share one timeout setting, and holds the column names used when
 * reading a stored procedure's column description.
 */
using System.Data.Common;
using System.Data.SqlClient;

namespace SelraNia.Server.Data
{
    public class BaseCommands
    {
        /// <summary>
        /// Returns a command with no text. When ServerDebug.SqlTimeout is zero or negative the
        /// command keeps the SqlCommand default; otherwise that value is used as the timeout in
        /// seconds.
        /// </summary>
        public static SqlCommand CustomSqlCommand()
        {
            SqlCommand cmd = new SqlCommand();

            if (ServerDebug.SqlTimeout > 0)
            {
                //  The default is 30 seconds
                cmd.CommandTimeout = ServerDebug.SqlTimeout;
            }

            return cmd;
        }

		

		/// <summary>
		/// Uses the same timeout rule as the parameterless overload, on a command created with the
		/// given text.
		/// </summary>
		public static SqlCommand CustomSqlCommand(string cmdText)
        {
            SqlCommand cmd = new SqlCommand(cmdText);

            if (ServerDebug.SqlTimeout > 0)
            {
                //The default is 30 seconds
                cmd.CommandTimeout = ServerDebug.SqlTimeout;
            }

            return cmd;
        }
    }

    internal sealed class SpSprocColumns
    {
        /// <summary>
        /// Special SQL Procedure column definition
        /// </summary>
        public static string ColumnName = "COLUMN_NAME";
        public static string ColumnType = "COLUMN_TYPE";
        public static string TypeName = "TYPE_NAME";
        public static string Length = "LENGTH";
        public static string Nullable = "NULLABLE";
        public static string ColumnDef = "COLUMN_DEF";
    }
}
