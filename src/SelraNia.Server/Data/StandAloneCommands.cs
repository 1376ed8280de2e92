/*
 * Wraps six SQL Server stored procedures that record, edit, delete and list activity entries and
 * register a server name, each exposed as a static method. Every method follows the same path. On
 * first use it builds a SqlCommand with CustomSqlCommand, declares the procedure's parameters and
 * stores the command in its own static CommandPool. Each later call takes a command from that pool
 * inside a using block and runs it through CommandUtils with plain argument values. The pools are
 * shared by all callers for the life of the process, so each parameter list is built once.
 * AddActivity alone reads extra state, the cached principal and the current connection's
 * transaction ID, and reads an output parameter back.
 */
using System.Data.SqlClient;
using SelraNia.Common;
using SelraNia.Common.DataSets;
using SelraNia.Common.Entities;
using SelraNia.Common.Logging;
using SelraNia.Common.Types;
using NPoco;

namespace SelraNia.Server.Data
{
    public class StandAloneCommands : BaseCommands
    {
        /// <summary>
        /// The exact text of an XML document holding only an empty Settings element; a params
        /// string equal to it carries no settings.
        /// </summary>
        private static readonly string EMPTY_PARAMS_XML = "<?xml version=\"1.0\" encoding=\"utf-8\"?><xd:Settings xmlns:xd=\"http://selrania.com/Settings.xsd\" />";

        /// <summary>
        /// One pool per procedure, each created lazily by its method on first call and kept for the
        /// process lifetime; a null field is what triggers building the command.
        /// </summary>
        private static CommandPool poolAddActivity;
        private static CommandPool poolDeleteActivity;
        private static CommandPool poolDeleteActivities;
        private static CommandPool poolGetActivities;
        private static CommandPool poolUpdateActivity;
        private static CommandPool poolRegisterServer;

        /// <summary>
        /// True for null, an empty string, or a string equal character for character to
        /// EMPTY_PARAMS_XML. The comparison is ordinal and case-sensitive, so the same XML with
        /// extra whitespace or a different declaration counts as not empty.
        /// </summary>
        private static bool IsActivityEmpty(string activityText) { return string.IsNullOrEmpty(activityText) || activityText.Equals(EMPTY_PARAMS_XML); }

        public static long AddActivity(long entityID, long accountID, long delegateID, ActivityTypeEnum activityType, string description, string richDescription, string paramsXML)
        {
            // Both conditions must hold: a DocumentRead with no settings is dropped, while any
            // other type with empty params, or a DocumentRead with settings, is still stored.
            // Callers must treat 0 as nothing written.
            if (IsActivityEmpty(paramsXML) && activityType == ActivityTypeEnum.DocumentRead)
            {
                Log.GetLog().Debug("Not adding activity");
                return 0;
            }

            // The as-cast yields null when the cache returns nothing or a principal that is not a
            // User; then @jobTitle is sent as null rather than the call throwing.
            var user = PrincipalCache.GetPrincipal(accountID) as User;
            var jobTitle = user == null ? null : user.JobTitle;

            if (poolAddActivity == null)
            {
                var command = CustomSqlCommand();
                command.CommandText = "dbo.[AddActivity]";
                command.CommandType = System.Data.CommandType.StoredProcedure;
                // The template declares every parameter once. @RETURN_VALUE comes first and is
                // never read by this class, and @activityID is an output the procedure fills.
                command.Parameters.Add(new SqlParameter("@RETURN_VALUE", System.Data.SqlDbType.Int, 4, System.Data.ParameterDirection.ReturnValue, false, ((byte)(0)), ((byte)(0)), string.Empty, System.Data.DataRowVersion.Current, null));
                command.Parameters.Add(new SqlParameter("@entityID", System.Data.SqlDbType.BigInt));
                command.Parameters.Add(new SqlParameter("@accountID", System.Data.SqlDbType.BigInt));
                command.Parameters.Add(new SqlParameter("@delegateID", System.Data.SqlDbType.BigInt));
                // The declared size caps @jobTitle at 255 characters.
                command.Parameters.Add(new SqlParameter("@jobTitle", System.Data.SqlDbType.NVarChar, 255));
                command.Parameters.Add(new SqlParameter("@activityType", System.Data.SqlDbType.Int, 4, System.Data.ParameterDirection.Input, false, ((byte)(0)), ((byte)(0)), string.Empty, System.Data.DataRowVersion.Current, null));
                // Size 0 on the NText parameters leaves the length to the value passed, so long
                // descriptions and params XML are not capped by the declaration.
                command.Parameters.Add(new SqlParameter("@description", System.Data.SqlDbType.NText, 0, System.Data.ParameterDirection.Input, false, ((byte)(0)), ((byte)(0)), string.Empty, System.Data.DataRowVersion.Current, null));
                command.Parameters.Add(new SqlParameter("@richDescription", System.Data.SqlDbType.NText, 0, System.Data.ParameterDirection.Input, false, ((byte)(0)), ((byte)(0)), string.Empty, System.Data.DataRowVersion.Current, null));
                command.Parameters.Add(new SqlParameter("@paramsXML", System.Data.SqlDbType.NText, 0, System.Data.ParameterDirection.Input, false, ((byte)(0)), ((byte)(0)), string.Empty, System.Data.DataRowVersion.Current, null));
                command.Parameters.Add(new SqlParameter("@transactionID", System.Data.SqlDbType.BigInt, 8, System.Data.ParameterDirection.Input, false, ((byte)(0)), ((byte)(0)), string.Empty, System.Data.DataRowVersion.Current, null));
                command.Parameters.Add(new SqlParameter("@activityID", System.Data.SqlDbType.BigInt, 8, System.Data.ParameterDirection.Output, false, ((byte)(0)), ((byte)(0)), string.Empty, System.Data.DataRowVersion.Current, null));
                poolAddActivity = new CommandPool("AddActivity", command);
            }

            // Each call takes its own command from the pool and disposes it when the block ends,
            // whether the procedure succeeds or throws.
            using (var cmd = poolAddActivity.GetCommand())
            {
                long transactionID;

                // The transaction ID is copied out before the context is disposed, so only the
                // number is used below; it is passed as @transactionID alongside the activity.
                using (var ctx = ConnectionContext.Current)
                    transactionID = ctx.TransactionID;

                Log.GetLog().Debug("Adding activity");

                // Arguments follow the order in which the input parameters were added after
                // @RETURN_VALUE, ending with transactionID; adding or reordering a parameter means
                // changing both lists together.
                CommandUtils.ExecuteNonQuery(
                    cmd,
                    entityID,
                    accountID,
                    delegateID,
                    jobTitle,
                    activityType,
                    description,
                    richDescription,
                    paramsXML,
                    transactionID
                );

                // The unboxing cast requires the procedure to have set @activityID to a bigint
                // value.
                var activityID = (long)cmd.Parameters["@activityID"].Value;
                return activityID;
            }

        }

        /// <summary>
        /// Sends new plain and rich descriptions for an existing activity together with creatorID;
        /// nothing is returned and the procedure's return value is not checked.
        /// </summary>
        public static void UpdateActivity(long activityID, long creatorID, string description, string richDescription)
        {
            if (poolUpdateActivity == null)
            {
                var command = CustomSqlCommand();
                command.CommandText = "dbo.[UpdateActivity]";
                command.CommandType = System.Data.CommandType.StoredProcedure;
                command.Parameters.Add(new SqlParameter("@RETURN_VALUE", System.Data.SqlDbType.Int, 4, System.Data.ParameterDirection.ReturnValue, false, ((byte)(0)), ((byte)(0)), string.Empty, System.Data.DataRowVersion.Current, null));
                command.Parameters.Add(new SqlParameter("@activityID", System.Data.SqlDbType.BigInt, 8, System.Data.ParameterDirection.Input, false, ((byte)(0)), ((byte)(0)), string.Empty, System.Data.DataRowVersion.Current, null));
                command.Parameters.Add(new SqlParameter("@creatorID", System.Data.SqlDbType.BigInt, 8, System.Data.ParameterDirection.Input, false, ((byte)(0)), ((byte)(0)), string.Empty, System.Data.DataRowVersion.Current, null));
                command.Parameters.Add(new SqlParameter("@description", System.Data.SqlDbType.NText, 0, System.Data.ParameterDirection.Input, false, ((byte)(0)), ((byte)(0)), string.Empty, System.Data.DataRowVersion.Current, null));
                command.Parameters.Add(new SqlParameter("@richDescription", System.Data.SqlDbType.NText, 0, System.Data.ParameterDirection.Input, false, ((byte)(0)), ((byte)(0)), string.Empty, System.Data.DataRowVersion.Current, null));
                poolUpdateActivity = new CommandPool("UpdateActivity", command);
            }

            using (var cmd = poolUpdateActivity.GetCommand())
            {
                CommandUtils.ExecuteNonQuery(
                    cmd,
                    activityID,
                    creatorID,
                    description,
                    richDescription
                );
            }
        }


        /// <summary>
        /// Removes a single activity by ID; the procedure's return value is declared but not
        /// inspected.
        /// </summary>
        public static void DeleteActivity(long activityID)
        {
            if (poolDeleteActivity == null)
            {
                var command = CustomSqlCommand();
                command.CommandText = "dbo.[DeleteActivity]";
                command.CommandType = System.Data.CommandType.StoredProcedure;
                command.Parameters.Add(new SqlParameter("@RETURN_VALUE", System.Data.SqlDbType.Int, 4, System.Data.ParameterDirection.ReturnValue, false, ((byte)(0)), ((byte)(0)), string.Empty, System.Data.DataRowVersion.Current, null));
                command.Parameters.Add(new SqlParameter("@activityID", System.Data.SqlDbType.BigInt, 8, System.Data.ParameterDirection.Input, false, ((byte)(0)), ((byte)(0)), string.Empty, System.Data.DataRowVersion.Current, null));
                poolDeleteActivity = new CommandPool("DeleteActivity", command);
            }

            using (var cmd = poolDeleteActivity.GetCommand())
            {
                CommandUtils.ExecuteNonQuery(
                    cmd,
                    activityID
                );
            }
        }

        public static void DeleteActivities(long[] activityIDs)
        {
            if (poolDeleteActivities == null)
            {
                var command = CustomSqlCommand();
                command.CommandText = "dbo.[DeleteActivities]";
                command.CommandType = System.Data.CommandType.StoredProcedure;
                command.Parameters.Add(new SqlParameter("@RETURN_VALUE", System.Data.SqlDbType.Int, 4, System.Data.ParameterDirection.ReturnValue, false, ((byte)(0)), ((byte)(0)), string.Empty, System.Data.DataRowVersion.Current, null));
                command.Parameters.Add(new SqlParameter("@activityIDs", System.Data.SqlDbType.NVarChar, -1, System.Data.ParameterDirection.Input, false, ((byte)(0)), ((byte)(0)), string.Empty, System.Data.DataRowVersion.Current, null));
                poolDeleteActivities = new CommandPool("DeleteActivities", command);
            }

            using (var cmd = poolDeleteActivities.GetCommand())
            {
                CommandUtils.ExecuteNonQuery(
                    cmd,
                    DataUtil.GetDBArray(activityIDs)
                );
            }
        }

        public static void RegisterServer(string serverName)
        {
            if (poolRegisterServer == null)
            {
                var command = CustomSqlCommand();
                command.CommandText = "dbo.[RegisterServer]";
                command.CommandType = System.Data.CommandType.StoredProcedure;
                command.Parameters.Add(new SqlParameter("@RETURN_VALUE", System.Data.SqlDbType.Int, 4, System.Data.ParameterDirection.ReturnValue, false, ((byte)(0)), ((byte)(0)), string.Empty, System.Data.DataRowVersion.Current, null));
                command.Parameters.Add(new SqlParameter("@ServerName", System.Data.SqlDbType.NVarChar, 225));
                poolRegisterServer = new CommandPool("RegisterServer", command);
            }

            using (var cmd = poolRegisterServer.GetCommand())
            {
                CommandUtils.ExecuteNonQuery(cmd,
                    serverName
                );
            }
        }

        /// <summary>
        /// Fills the IDS table of a new EntityIDDataSet with the rows dbo.GetDocActivities yields
        /// for entityID. The dataset is created before the query, so the method returns a dataset
        /// or throws, never null. An entity with no rows leaves IDS empty.
        /// </summary>
        public static EntityIDDataSet GetDocActivities(long entityID)
        {
            // The field is named poolGetActivities but holds the GetDocActivities command.
            if (poolGetActivities == null)
            {
                var command = CustomSqlCommand();
                command.CommandText = "dbo.[GetDocActivities]";
                command.CommandType = System.Data.CommandType.StoredProcedure;
                command.Parameters.Add(new SqlParameter("@RETURN_VALUE", System.Data.SqlDbType.Int, 4, System.Data.ParameterDirection.ReturnValue, false, ((byte)(0)), ((byte)(0)), string.Empty, System.Data.DataRowVersion.Current, null));
                command.Parameters.Add(new SqlParameter("@entityID", System.Data.SqlDbType.BigInt, 8, System.Data.ParameterDirection.Input, false, ((byte)(0)), ((byte)(0)), string.Empty, System.Data.DataRowVersion.Current, null));
                poolGetActivities = new CommandPool("GetDocActivities", command);
            }

            using (var cmd = poolGetActivities.GetCommand())
            {
                EntityIDDataSet dataset = new EntityIDDataSet();
                CommandUtils.ExecuteQuery(
                    cmd,
                    dataset.IDS,
                    entityID
                );

                return dataset;
            }
        }
    }
}
