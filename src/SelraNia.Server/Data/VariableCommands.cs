/*
 * Stores and reads named values through the VariableSet and VariableGet procedures. Both pools are
 * built from procedure metadata on first use. The typed getter converts the raw value and turns
 * DBNull into the type's default.
 */
using System;
using System.Data.SqlClient;

namespace SelraNia.Server.Data
{
    public class VariableCommands
    {
        public sealed class VariableNames
        {
            /// <summary>
            /// Names a variable that can be passed to VaribaleSet and VaribaleGet.
            /// </summary>
            public const string MigrationDate = "MigrationDate";
        }

        private static CommandPool poolVariableSet;
        /// <summary>
        /// Passes the name and value to VariableSet, in that order.
        /// </summary>
        public static void VaribaleSet(string name, object value)
        {
            if (poolVariableSet == null)
            {
                SqlCommand command = CommandHelper.GetCommand(StoredProcedure.VariableSet);
                poolVariableSet = new CommandPool(StoredProcedure.VariableSet.ToString(), command);
            }
            using (PooledCommand command = poolVariableSet.GetCommand())
            {
                CommandUtils.ExecuteNonQuery(command, name, value);
            }
        }

        private static CommandPool poolVariableGet;
        public static object VaribaleGet(string name)
        {
            if (poolVariableGet == null)
            {
                SqlCommand command = CommandHelper.GetCommand(StoredProcedure.VariableGet);
                poolVariableGet = new CommandPool(StoredProcedure.VariableGet.ToString(), command);
            }
            object value;
            using (PooledCommand command = poolVariableGet.GetCommand())
            {
                // The value comes back through the @Value parameter and not a result set, so the
                // command is run as a non-query and the parameter is read afterwards.
                CommandUtils.ExecuteNonQuery(command, name);
                value = command.Parameters["@Value"].Value;
            }
            return value;
        }
        /// <summary>
        /// Converts the stored value to T, so that, for example, a stored "42" requested as int
        /// gives 42. If the variable holds DBNull, the result is default(T), such as 0 for int or
        /// null for string.
        /// </summary>
        public static T VaribaleGet<T>(string name)
        {
            object res = VaribaleGet(name);
            if (res != DBNull.Value)
            {
                return (T)Convert.ChangeType(res, typeof(T));
            }
            else
            {
                return default(T);
            }
        }
    }
}
