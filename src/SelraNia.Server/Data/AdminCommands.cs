/*
 * Provides the data access behind administrative operations: installing a license, listing user
 * IDs in batches, searching users, moving documents or a whole user's work to another user, and
 * clearing manager–employee data. Most operations create one static CommandPool the first time
 * they are called and then borrow a PooledCommand from it in a using block for each call. Some of
 * these pooled commands have their parameter lists written out by hand. Others are built by
 * CommandHelper.GetCommand from the stored procedure's own metadata. SelectUsers is the one
 * exception: it runs a text query it assembles on each call, with no pool.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using SelraNia.Common.DataSets;
using SelraNia.Common.Types;

namespace SelraNia.Server.Data
{
    /// <summary>
    /// The pool fields here are static, so each pool is shared by every caller in the process once
    /// it has been created.
    /// </summary>
    public class AdminCommands : BaseCommands
    {
        #region Licences

        #region uploadLicense
        /// <summary>
        /// Stays null until the first UploadLicense call creates the pool.
        /// </summary>
        private static CommandPool poolUploadLicense;
        /// <summary>
        /// Uploads and installs a new serial.
        /// </summary>
        /// <param name="license">The Serial file.</param>
        public static void UploadLicense(string license)
        {
            // The command template is created only on the first call; later calls reuse the pool
            // it was handed to.
            if (poolUploadLicense == null)
            {//	UploadLicense(license String)
                SqlCommand command = CustomSqlCommand();
                command.CommandText = "dbo.[UploadLicense]";
                command.CommandType = CommandType.StoredProcedure;

                // @RETURN_VALUE is declared first, so @license is the only input parameter, and
                // the single value passed to ExecuteNonQuery is the license text.
                command.Parameters.Add(new SqlParameter("@RETURN_VALUE",
                    SqlDbType.Int, 4, ParameterDirection.ReturnValue,
                    false, ((byte) (0)), ((byte) (0)), "", DataRowVersion.Current, null));
                // NText lets a whole license file go through as one value without a declared
                // length.
                command.Parameters.Add(new SqlParameter("@license", SqlDbType.NText));
                poolUploadLicense = new CommandPool("UploadLicense", command);
            }
            using (PooledCommand command = poolUploadLicense.GetCommand())
            {
                CommandUtils.ExecuteNonQuery(command, license);
            }
        }
        #endregion
        #endregion
        #region select
        /// <summary>
        /// Returns up to batchSize User principals whose ID is at least minID, with their TStamp,
        /// in the IDS table of the data set. A batchSize of -1 removes the limit. For example,
        /// batchSize 500 and minID 1000 give "Select Top 500 … PrincipalID &gt;= 1000", and
        /// batchSize -1 gives "Select Top 100 Percent …". The bound is inclusive, so passing the
        /// last ID already read returns that row again.
        /// </summary>
        public static EntityIDDataSet SelectUsers(long minID, int batchSize)
        {
            // The enum is cast to int so that its numeric value, not its name, is written into the
            // SQL text.
            SqlCommand command = CustomSqlCommand(
                string.Format("Select Top {0} PrincipalID [EntityID], TStamp From ABPrincipals " +
                              "Where PrincipalType = {1} And PrincipalID >= {2}",
                    batchSize == -1 ? @"100 Percent " : batchSize.ToString(),
                    (int)PrincipalType.User, minID));
            EntityIDDataSet ds = new EntityIDDataSet();
            CommandUtils.ExecuteQuery(command, ds.IDS);
            return ds;
        }
        #endregion
        private static CommandPool poolSearchUsers;
        /// <summary>
        /// Builds the AdminGetUsers pool on first access from the procedure's metadata, and returns
        /// the same pool after that.
        /// </summary>
        public static CommandPool SearchUsersPool
        {
            [System.Diagnostics.DebuggerNonUserCode]
            get
            {
                if (poolSearchUsers == null)
                {
                    SqlCommand command = CommandHelper.GetCommand("AdminGetUsers");
                    poolSearchUsers = new CommandPool("AdminGetUsers", command);
                }
                return poolSearchUsers;
            }
        }

        private static CommandPool poolSearchUsersByIds;
        /// <summary>
        /// Same lazy pattern as SearchUsersPool, but for AdminGetUsersByIDs.
        /// </summary>
        public static CommandPool SearchUsersByIDsPool
        {
            [System.Diagnostics.DebuggerNonUserCode]
            get
            {
                if (poolSearchUsersByIds == null)
                {
                    SqlCommand command = CommandHelper.GetCommand("AdminGetUsersByIDs");
                    poolSearchUsersByIds = new CommandPool("AdminGetUsersByIDs", command);
                }
                return poolSearchUsersByIds;
            }
        }

        /// <summary>
        /// Searches every user type except InlineUser, with no department filter and default
        /// authentication, limited to all role names that AccessControlHelper returns.
        /// </summary>
        public static EntityNameDataSet SearchUsers(string searchString, bool showGroupMembers = false)
        {
            var roles = Server.Logic.AccessControl.AccessControlHelper.GetRoleNames();
            var userTypeFilter = new System.Collections.Generic.List<UserTypesEnum>();
            // The shared static list is copied before InlineUser is removed, so allUserTypes
            // itself keeps all ten entries for later calls.
            userTypeFilter.AddRange(allUserTypes);
            userTypeFilter.Remove(UserTypesEnum.InlineUser);
            return SearchUsers(searchString, null, userTypeFilter, AuthenticationType.Default, roles, showGroupMembers);
        }

        /// <summary>
        /// Lists all ten user types. Callers must copy it rather than change it, because the
        /// instance is shared by every call.
        /// </summary>
        private static readonly System.Collections.Generic.List<UserTypesEnum> allUserTypes = new System.Collections.Generic.List<UserTypesEnum>(new UserTypesEnum[] { UserTypesEnum.Application, UserTypesEnum.ApplicationRole, UserTypesEnum.ApplicationUser, UserTypesEnum.AuthProvider, UserTypesEnum.AuthProviderGroup, UserTypesEnum.ADGroup, UserTypesEnum.ADUser, UserTypesEnum.DLGroup, UserTypesEnum.DLUser, UserTypesEnum.InlineUser });
        public static EntityNameDataSet SearchUsers(string searchString, string department,
            System.Collections.Generic.List<UserTypesEnum> userTypeFilter, AuthenticationType authentication,
            System.Collections.Generic.List<string> roleFilter, bool showGroupMembers = false)
        {
            using (PooledCommand pooledCommand = SearchUsersPool.GetCommand())
            {
                EntityNameDataSet ds = new EntityNameDataSet();
                                        // Null filters are passed as null instead of being
                                        // converted, and the boolean is sent as 1 or 0.
                                        CommandUtils.ExecuteQuery(pooledCommand, ds.List, searchString, department,
                        userTypeFilter == null ? (object)null : DataUtil.GetDBArray(userTypeFilter.ToArray()),
                        (int)authentication, roleFilter == null ? (object)null : DataUtil.GetDBArray(roleFilter.ToArray()),
                        showGroupMembers ? 1 : 0);
                return ds;
            }
        }

        /// <summary>
        /// Passes membersString to AdminGetUsersByIDs unchanged, together with the showGroupMembers
        /// flag as 1 or 0.
        /// </summary>
        public static EntityNameDataSet SearchUsersByIDs(string membersString, bool showGroupMembers)
        {
            using (PooledCommand pooledCommand = SearchUsersByIDsPool.GetCommand())
            {
                EntityNameDataSet ds = new EntityNameDataSet();
                CommandUtils.ExecuteQuery(pooledCommand, ds.List, membersString, showGroupMembers ? 1 : 0);
                return ds;
            }
        }

        private static CommandPool poolTransferDocs;
        public static System.Data.DataTable TransferDocs(long accountID, string jobTitle,
            long sourceUserID, string sourceJobTitle,
            long targetUserID, string targetJobTitle, long[] docIDs)
        {
            if (poolTransferDocs == null)
            {
                SqlCommand command = CustomSqlCommand();
                command.CommandText = "dbo.[TransferDocs]";
                command.CommandType = CommandType.StoredProcedure;
                // Allows up to 600 seconds (ten minutes) before the command times out, which is
                // much longer than the default.
                command.CommandTimeout = 600;
                command.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, ((byte)(0)), ((byte)(0)), "", DataRowVersion.Current, null));
                command.Parameters.Add(new SqlParameter("@DocIDs", SqlDbType.Text));
                command.Parameters.Add(new SqlParameter("@TargetUser", SqlDbType.BigInt));
                command.Parameters.Add(new SqlParameter("@TargetUserJob", SqlDbType.NVarChar, 256));
                command.Parameters.Add(new SqlParameter("@SourceUser", SqlDbType.BigInt));
                command.Parameters.Add(new SqlParameter("@SourceUserJob", SqlDbType.NVarChar, 256));
                command.Parameters.Add(new SqlParameter("@CurrentUser", SqlDbType.BigInt));
                command.Parameters.Add(new SqlParameter("@CurrentUserJob", SqlDbType.NVarChar, 256));
                poolTransferDocs = new CommandPool("TransferDocs", command);
            }
            using (PooledCommand command = poolTransferDocs.GetCommand())
            {
                DataTable dataTable = new DataTable();
                // The values follow the order in which the parameters are declared after
                // @RETURN_VALUE: documents, then target, then source, then current user. This
                // order is not the order of the method's arguments.
                CommandUtils.ExecuteQuery(command, dataTable, DataUtil.GetDBArray(docIDs),
                    targetUserID, targetJobTitle, sourceUserID, sourceJobTitle, accountID, jobTitle);

                return dataTable;
            }
        }

        private static CommandPool poolTransferUser;

        /// <summary>
        /// Same as TransferDocs but with no document list, moving everything of the source user in
        /// a single procedure call; it has the same ten-minute timeout.
        /// </summary>
        public static DataTable TransferUser(long accountID, string jobTitle,
            long sourceUserID, string sourceJobTitle,
            long targetUserID, string targetJobTitle)
        {
            if (poolTransferUser == null)
            {
                SqlCommand command = CustomSqlCommand();
                command.CommandText = "dbo.[TransferUser]";
                command.CommandType = CommandType.StoredProcedure;
                command.CommandTimeout = 600;
                command.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, ((byte)(0)), ((byte)(0)), "", DataRowVersion.Current, null));
                command.Parameters.Add(new SqlParameter("@TargetUser", SqlDbType.BigInt));
                command.Parameters.Add(new SqlParameter("@TargetUserJob", SqlDbType.NVarChar, 256));
                command.Parameters.Add(new SqlParameter("@SourceUser", SqlDbType.BigInt));
                command.Parameters.Add(new SqlParameter("@SourceUserJob", SqlDbType.NVarChar, 256));
                command.Parameters.Add(new SqlParameter("@CurrentUser", SqlDbType.BigInt));
                command.Parameters.Add(new SqlParameter("@CurrentUserJob", SqlDbType.NVarChar, 256));
                poolTransferUser = new CommandPool("TransferUser", command);
            }
            using (PooledCommand command = poolTransferUser.GetCommand())
            {
                DataTable dataTable = new DataTable();
                CommandUtils.ExecuteQuery(command, dataTable,
                    targetUserID, targetJobTitle, sourceUserID, sourceJobTitle, accountID, jobTitle);

                return dataTable;
            }
        }

        private static CommandPool poolClearManagerEmployee;

        /// <summary>
        /// Runs ClearManagerEmployee with no arguments, using a pool built from that procedure's
        /// metadata.
        /// </summary>
        public static void ClearManangerEmployee()
        {
            if (poolClearManagerEmployee == null)
            {
                SqlCommand command = CommandHelper.GetCommand("ClearManagerEmployee");
                poolClearManagerEmployee = new CommandPool("ClearManagerEmployee", command);
            }
            using (PooledCommand command = poolClearManagerEmployee.GetCommand())
            {
                CommandUtils.ExecuteNonQuery(command);
            }
        }
    }
}
