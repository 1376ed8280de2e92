/*
 * Builds SqlCommand objects for stored procedures by reading each procedure's parameter metadata
 * from the database, so callers do not have to declare parameters by hand. The name-based
 * GetCommand runs sp_sproc_columns and turns each returned row into a SqlParameter. The enum-based
 * overload caches those commands per procedure behind a lock and hands out clones. Two private
 * helpers convert the metadata's column-type code and type name into ParameterDirection and
 * SqlDbType values.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data;

namespace SelraNia.Server.Data
{
    /// <summary>
    /// Helper class to integrate stored procedure commands
    /// </summary>
    public class CommandHelper : BaseCommands
    {
        /// <summary>
        /// Guards the commands dictionary, so only one thread checks for, builds, or clones a
        /// cached command at a time.
        /// </summary>
        private static object syncRoot = new System.Object();

        /// <summary>
        /// Define the cache variable.
        /// </summary>
        private static Dictionary<StoredProcedure, SqlCommand> commands = new Dictionary<StoredProcedure, SqlCommand>();

        /// <summary>
        /// Gets command from cache by Operation Type. If no operation founed, new command executed from database.
        /// </summary>
        /// <param name="procedure">Operation type</param>
        /// <returns>Sql Command object</returns>
        internal static SqlCommand GetCommand(StoredProcedure procedure)
        {
            // Building the command happens inside the lock, so the first caller for a procedure
            // holds up the others until the database round trip is done.
            lock (syncRoot)
            {
                if (!commands.ContainsKey(procedure))
                {
                    // Retrieves the command in case that the key is not exists in dictionary.
                    commands[procedure] = GetCommand(GetProcedureName(procedure));
                }
                // Each caller gets a clone, so setting parameter values on it never changes the
                // cached template.
                return commands[procedure].Clone();
            }
        }


        /// <summary>
        /// Gets command by procedure name.
        /// </summary>
        /// <param name="procedureName">Name of the stored procedure.</param>
        /// <returns>configured SqlCommand</returns>
        public static SqlCommand GetCommand(string procedureName)
        {
            SqlCommand spCommand = null;
            // Looks up the procedure's parameters with sp_sproc_columns, passing the name as a
            // parameter rather than putting it into the SQL text.
            SqlCommand command = CustomSqlCommand("sp_sproc_columns @procedure_name = @procedureName");
            command.Parameters.AddWithValue("@procedureName", procedureName);
            using (ConnectionContext context = ConnectionContext.Current)
            {
                context.BindCommand(command);
                command.Transaction = context.Transaction;
                // The connection comes from the current ConnectionContext and is closed in the
                // finally block even if reading fails.
                context.Open();
                try
                {
                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        if (reader != null)
                        {

                            // An unknown procedure returns no metadata rows, and that is reported
                            // as an exception naming the procedure.
                            if (!reader.HasRows) throw new Exception(String.Format("Stored procedure '{0}' not found.", procedureName));
                            spCommand = CustomSqlCommand();
                            spCommand.CommandText = procedureName;
                            spCommand.CommandType = CommandType.StoredProcedure;

                            while (reader.Read())
                            {
                                SqlParameter param = new SqlParameter();
                                param.ParameterName = reader[SpSprocColumns.ColumnName].ToString();
                                // The metadata's numeric column type becomes the direction. The
                                // type name becomes the SqlDbType, the length becomes Size, and
                                // the column default becomes the initial Value.
                                param.Direction = GetParameterDirection(Convert.ToInt32(reader[SpSprocColumns.ColumnType]));
                                param.SqlDbType = GetParameterType(Convert.ToString(reader[SpSprocColumns.TypeName]));
                                param.Size = Convert.ToInt32(reader[SpSprocColumns.Length]);
                                param.IsNullable = Convert.ToBoolean(reader[SpSprocColumns.Nullable]);
                                param.Value = reader[SpSprocColumns.ColumnDef];

                                spCommand.Parameters.Add(param);
                            }
                            reader.Close();
                        }
                    }
                }
                finally
                {
                    context.Close();
                }
                // Is null only if ExecuteReader returned no reader; otherwise the command carries
                // one parameter per metadata row.
                return spCommand;
            }
        }
        private static string GetProcedureName(StoredProcedure operation)
        {
            // The procedure name is the enum member's name exactly as written, for example
            // StoredProcedure.VariableSet gives "VariableSet".
            return String.Format("{0}", operation.ToString());
        }
        private static ParameterDirection GetParameterDirection(int value)
        {
            // Codes 2, 3 and 4 become Output and 5 becomes ReturnValue. Any other code, including
            // 1, falls through to Input.
            switch (value)
            {
                case 2:
                case 3:
                case 4:
                    return ParameterDirection.Output;
                case 5:
                    return ParameterDirection.ReturnValue;
                default:
                    return ParameterDirection.Input;
            }
        }
        private static SqlDbType GetParameterType(string name)
        {
            SqlDbType type;
            // "sql_variant" is handled separately because its underscore keeps it from matching
            // any SqlDbType name. It maps to Variant.
            if (name.Equals("sql_variant"))
            {
                type = SqlDbType.Variant;
            }
            else
            {
                // The match ignores case, so "nvarchar" gives NVarChar and "int" gives Int. A name
                // with no matching member makes Enum.Parse throw ArgumentException.
                type = (SqlDbType)Enum.Parse(typeof(SqlDbType), name, true);
            }
            return type;
        }
    }
}
