/*
 * Wraps the stored procedures and inline SQL that read and update user records. Most methods build
 * their SqlCommand the first time they run and keep it in a static CommandPool field. Each call
 * after that borrows a PooledCommand from the pool inside a using block, and the values it passes
 * match, in order, the input parameters declared after @RETURN_VALUE. UpdateUser groups the user
 * update, principal update, email list and delegate list in one transaction on the current
 * ConnectionContext. The external-user methods instead use Dapper on their own SqlConnection,
 * opened from GlobalSettings.DBS.SelraNia.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

using SelraNia.Common.Config;
using SelraNia.Common.DataSets;
using SelraNia.Common.Entities.Objects;
using SelraNia.Common.Helpers;
using SelraNia.Common.Types;
using SelraNia.Common.Utilities;
using Dapper;
using DbType = System.Data.DbType;


namespace SelraNia.Server.Data
{
	public class UserCommands : BaseCommands
	{
		#region Command pools
		/// <summary>
		/// Each pool stays null until its method first runs. That method then builds the command
		/// and assigns the pool, and later calls reuse it.
		/// </summary>
		private static CommandPool poolUserByLdapID;
		private static CommandPool poolUsersByLdapID;
		private static CommandPool poolUserIsDelegate;
		private static CommandPool poolSetEmails;
		private static CommandPool poolLdapQueryFailed;
		private static CommandPool poolLdapQueried;
		private static CommandPool poolUserByEmail;
		#endregion Command pools

		public static long UserByLdapID(string ldapID)
		{
			if (poolUserByLdapID == null)
			{
				SqlCommand command = CustomSqlCommand();
				command.CommandText = "dbo.[UserByLdapID]";
				command.CommandType = CommandType.StoredProcedure;
				command.Parameters.Add(new SqlParameter(
					"@RETURN_VALUE",
					SqlDbType.Int,
					4,
					ParameterDirection.ReturnValue, false,
					0,
					0,
					"",
					DataRowVersion.Current,
					null));
				command.Parameters.Add(new SqlParameter("@ldapID", SqlDbType.VarChar, 255));
				command.Parameters.Add(new SqlParameter(
					"@userID",
					SqlDbType.BigInt,
					8,
					ParameterDirection.Output, false,
					0,
					0,
					"",
					DataRowVersion.Current,
					null));
				poolUserByLdapID = new CommandPool("UserByLdapID", command);
			}
			using (PooledCommand pCmd = poolUserByLdapID.GetCommand())
			{
				// The single value fills @ldapID, the only input parameter.
				CommandUtils.ExecuteNonQuery(pCmd, ldapID);
				return (long)pCmd.Parameters["@userID"].Value;
			}
		}

		public static long UserByEmail(string email)
		{
			if (poolUserByEmail == null)
			{
				SqlCommand command = CustomSqlCommand();
				command.CommandText = "dbo.[UserByEmail]";
				command.CommandType = CommandType.StoredProcedure;
				command.Parameters.Add(new SqlParameter(
					"@RETURN_VALUE",
					SqlDbType.Int,
					4,
					ParameterDirection.ReturnValue, false,
					0,
					0,
					"",
					DataRowVersion.Current,
					null));
				command.Parameters.Add(new SqlParameter("@email", SqlDbType.VarChar, 255));
				command.Parameters.Add(new SqlParameter(
					"@userID",
					SqlDbType.BigInt,
					8,
					ParameterDirection.Output, false,
					0,
					0,
					"",
					DataRowVersion.Current,
					null));
				poolUserByEmail = new CommandPool("UserByEmail", command);
			}
			using (PooledCommand pCmd = poolUserByEmail.GetCommand())
			{
				CommandUtils.ExecuteNonQuery(pCmd, email);
				return (long)pCmd.Parameters["@userID"].Value;
			}
		}

		/// <summary>
		/// An empty array returns an empty result before any pool is created or the database is
		/// touched. Otherwise all IDs travel in one Text parameter built by DataUtil.GetDBArray.
		/// The returned rows are loaded into idDS.IDS and converted to long[].
		/// </summary>
		public static long[] UsersByLdapID(string[] ldapIDs)
		{
			if (ldapIDs.Length == 0)
				return new long[0];
			if (poolUsersByLdapID == null)
			{
				SqlCommand command = CustomSqlCommand();
				command.CommandText = "dbo.[UsersByLdapID]";
				command.CommandType = CommandType.StoredProcedure;
				command.Parameters.Add(new SqlParameter(
					"@RETURN_VALUE",
					SqlDbType.Int,
					4,
					ParameterDirection.ReturnValue, false,
					0,
					0,
					"",
					DataRowVersion.Current,
					null));
				command.Parameters.Add(new SqlParameter("@ldapIDs", SqlDbType.Text));
				poolUsersByLdapID = new CommandPool("UserByLdapID", command);
			}
			using (PooledCommand pCmd = poolUsersByLdapID.GetCommand())
			{
				EntityIDDataSet idDS = new EntityIDDataSet();
				CommandUtils.ExecuteQuery(
					pCmd,
					idDS.IDS,
					DataUtil.GetDBArray(ldapIDs));
				return UtilitiesFormat.ConvertEntityIDDSToLong(idDS);
			}
		}

        /// <summary>
        /// The answer comes from the procedure's return value, not from a result set. A return of 1
        /// gives true and 0 gives false.
        /// </summary>
        public static bool UserIsDelegate(long userID, long accountID)
        {
            if (poolUserIsDelegate == null)
            {
                SqlCommand command = CustomSqlCommand();
                command.CommandText = "dbo.[UserIsDelegate]";
                command.CommandType = CommandType.StoredProcedure;
                command.Parameters.Add(new SqlParameter(
                    "@RETURN_VALUE",
                    SqlDbType.Int,
                    4,
                    ParameterDirection.ReturnValue, false,
                    0,
                    0,
                    "",
                    DataRowVersion.Current,
                    null));
                command.Parameters.Add(new SqlParameter("@accountID", SqlDbType.BigInt));
                command.Parameters.Add(new SqlParameter("@userID", SqlDbType.BigInt));
                poolUserIsDelegate = new CommandPool("UserIsDelegate", command);

            }

            using (PooledCommand pCmd = poolUserIsDelegate.GetCommand())
            {
				// accountID is passed first because @accountID is declared before @userID, which
				// is the reverse of the method's signature.
				CommandUtils.ExecuteNonQuery(pCmd, accountID, userID);
				return (int)pCmd.Parameters["@RETURN_VALUE"].Value != 0;
			}
		}

		public static void UpdateUser(long userID, UserDetails details)
		{
			if (poolUpdateUser == null)
			{
				SqlCommand command = CustomSqlCommand();
				command.CommandText = "dbo.[UserUpdate]";
				command.CommandType = CommandType.StoredProcedure;
				command.Parameters.Add(new SqlParameter("@PrincipalID", SqlDbType.BigInt));
				command.Parameters.Add(new SqlParameter("@UserType", SqlDbType.Int));
				command.Parameters.Add(new SqlParameter("@JobTitle", SqlDbType.NVarChar, 255));
				command.Parameters.Add(new SqlParameter("@Department", SqlDbType.NVarChar, 255));
				command.Parameters.Add(new SqlParameter("@IsPrivate", SqlDbType.Bit));
				command.Parameters.Add(new SqlParameter("@ClientType", SqlDbType.Int));
				command.Parameters.Add(new SqlParameter("@UpdateMask", SqlDbType.Int));
				poolUpdateUser = new CommandPool("UserUpdate", command);
			}
			Hashtable parameterTable = new Hashtable();
			if ((details.DetailsMask & UserDetailsEnum.UserType) != 0)
			{
				parameterTable.Add("@UserType", details.UserType);
			}
			if ((details.DetailsMask & UserDetailsEnum.JobTitle) != 0)
			{
				// A null JobTitle is sent as DBNull.Value.
				parameterTable.Add("@JobTitle", (details.JobTitle != null) ? (object)details.JobTitle : DBNull.Value);
			}
			if ((details.DetailsMask & UserDetailsEnum.Department) != 0)
			{
				parameterTable.Add("@Department", details.Department);
			}
			if ((details.DetailsMask & UserDetailsEnum.IsPrivate) != 0)
			{
				parameterTable.Add("@IsPrivate", details.IsPrivate);
			}
			if ((details.DetailsMask & UserDetailsEnum.UserClient) != 0)
			{
				// The enum is cast to int to match the Int @ClientType parameter.
				parameterTable.Add("@ClientType", (int) details.UserClient);
			}
			// The key and mask are added only when there is at least one field, so Count > 0 later
			// means there is something to update.
			if (parameterTable.Count > 0)
			{
				parameterTable.Add("@PrincipalID", userID);
				parameterTable.Add("@UpdateMask", details.DetailsMask);
			}

			string[] emails = null;
			bool principalDetailsIncluded = (details.DetailsMask & UserDetailsEnum.PrincipalDetails) != 0;

			// The principal pool is created whether or not principal details are included in this
			// call.
			if (poolUpdatePrincipal == null)
			{
				poolUpdatePrincipal = PrincipalCommands.CreatePoolUpdatePrincipal();
			}
			Hashtable updatePrincipalParams = null;
			if (principalDetailsIncluded)
			{
				// Also returns the email list through out; emails stays null when the
				// PrincipalDetails bit is clear.
				updatePrincipalParams = PrincipalCommands.HandleUpdatePrincipalDetails(
					details.principalDetails,
					out emails);
			}
			if (updatePrincipalParams != null && updatePrincipalParams.Count > 0)
			{
				updatePrincipalParams.Add("@PrincipalID", userID);
				updatePrincipalParams.Add("@UpdateMask", details.principalDetails.DetailsMask);
			}

			// Every write below runs between BeginTransaction and Commit on the same
			// ConnectionContext. Only a SqlException triggers the rollback here, and it is
			// rethrown. Any exception falls through to finally, which closes the connection.
			using (ConnectionContext cc = ConnectionContext.Current)
			{
				try
				{
					cc.Open();
					cc.BeginTransaction();
					if (parameterTable.Count > 0)
					{
						using (PooledCommand pCmd = poolUpdateUser.GetCommand())
						{
							CommandUtils.ExecuteNonQuery(pCmd, parameterTable);
						}
					}
					if (updatePrincipalParams != null && updatePrincipalParams.Count > 0)
					{
						using (PooledCommand pCmd = poolUpdatePrincipal.GetCommand())
						{
							CommandUtils.ExecuteNonQuery(pCmd, updatePrincipalParams);
						}
					}
					// The email list is written only when it has at least one entry. All addresses
					// go in one VarChar parameter built by DataUtil.GetDBArray.
					if (emails != null && emails.Length > 0)
					{
						if (poolSetEmails == null)
						{
							SqlCommand command = CustomSqlCommand();
							command.CommandText = "dbo.[PrincipalSetEmails]";
							command.CommandType = CommandType.StoredProcedure;
							command.Parameters.Add(new SqlParameter(
								"@RETURN_VALUE",
								SqlDbType.Int,
								4,
								ParameterDirection.ReturnValue, false,
								0,
								0,
								"",
								DataRowVersion.Current,
								null));
							command.Parameters.Add(new SqlParameter("@principalID", SqlDbType.BigInt));
							command.Parameters.Add(new SqlParameter("@emails", SqlDbType.VarChar, Int32.MaxValue));
							poolSetEmails = new CommandPool("PrincipalSetEmails", command);
						}
						using (PooledCommand pCmd = poolSetEmails.GetCommand())
						{
							CommandUtils.ExecuteNonQuery(pCmd, userID, DataUtil.GetDBArray(emails));
						}
					}
					// Delegates are set with the fixed right MicroSoftOfficeEdit, before Commit
					// and inside the try block.
					if ((details.DetailsMask & UserDetailsEnum.UserDelegates) != 0)
					{
						PrincipalCommands.SetDelegates(userID, details.userDelegates, UserAccessRightsEnum.MicroSoftOfficeEdit);
					}
					cc.Commit();
				}
				catch (System.Data.SqlClient.SqlException)
				{
					if (cc.InTransaction)
					{
						cc.Rollback();
					}
					throw;
				}
				finally
				{
					cc.Close();
				}
			}
		}

		private static CommandPool poolUpdateUser;
		private static CommandPool poolUpdatePrincipal;

		/// <summary>
		/// Passes all user IDs in one Text parameter, together with the time of the query.
		/// </summary>
		public static void SetLdapQueryFailed(long[] userIDs, DateTime queryTime)
		{
			if (poolLdapQueryFailed == null)
			{
				SqlCommand command = CustomSqlCommand();
				command.CommandText = "dbo.[UsersLdapQueryFailed]";
				command.CommandType = CommandType.StoredProcedure;
				command.Parameters.Add(new SqlParameter(
					"@RETURN_VALUE",
					SqlDbType.Int,
					4,
					ParameterDirection.ReturnValue, false,
					0,
					0,
					"",
					DataRowVersion.Current,
					null));
				command.Parameters.Add(new SqlParameter("@userIDs", SqlDbType.Text));
				command.Parameters.Add(new SqlParameter("@queryTime", SqlDbType.DateTime, 8));
				poolLdapQueryFailed = new CommandPool("UsersLdapQueryFailed", command);
			}
			using (PooledCommand pCmd = poolLdapQueryFailed.GetCommand())
			{
				CommandUtils.ExecuteNonQuery(pCmd, DataUtil.GetDBArray(userIDs), queryTime);
			}
		}

		/// <summary>
		/// Same parameters as SetLdapQueryFailed, but calls UsersLdapQueried.
		/// </summary>
		public static void SetLdapQueried(long[] userIDs, DateTime queryTime)
		{
			if (poolLdapQueried == null)
			{
				SqlCommand command = CustomSqlCommand();
				command.CommandText = "dbo.[UsersLdapQueried]";
				command.CommandType = CommandType.StoredProcedure;
				command.Parameters.Add(new SqlParameter(
					"@RETURN_VALUE",
					SqlDbType.Int,
					4,
					ParameterDirection.ReturnValue, false,
					0,
					0,
					String.Empty,
					DataRowVersion.Current,
					null));
				command.Parameters.Add(new SqlParameter("@userIDs", SqlDbType.Text));
				command.Parameters.Add(new SqlParameter("@queryTime", SqlDbType.DateTime, 8));
				poolLdapQueried = new CommandPool("UsersLdapQueried", command);
			}
			using (PooledCommand pCmd = poolLdapQueried.GetCommand())
			{
				CommandUtils.ExecuteNonQuery(pCmd, DataUtil.GetDBArray(userIDs), queryTime);
			}
		}

		private static CommandPool poolUpdateAuthentication;
		public static void UpdateAuthentication(string uniqueID, string salt, string hash)
		{
			if (poolUpdateAuthentication == null)
			{
				SqlCommand command = CustomSqlCommand();
				command.CommandText = "dbo.[UserAuthenticationUpdate]";
				command.CommandType = CommandType.StoredProcedure;
				command.Parameters.Add(new SqlParameter(
					"@RETURN_VALUE",
					SqlDbType.Int,
					4,
					ParameterDirection.ReturnValue, false,
					0,
					0,
					String.Empty,
					DataRowVersion.Current,
					null));
				command.Parameters.Add(new SqlParameter("@UniqueID", SqlDbType.NVarChar, 255));
				command.Parameters.Add(new SqlParameter("@PIN1", SqlDbType.NVarChar, 12));
				command.Parameters.Add(new SqlParameter("@PIN2", SqlDbType.NVarChar, 28));
				poolUpdateAuthentication = new CommandPool("UpdateAuthentication", command);
			}
			using (PooledCommand pCmd = poolUpdateAuthentication.GetCommand())
			{
				CommandUtils.ExecuteNonQuery(pCmd, uniqueID, salt, hash);
			}
		}

	    private static CommandPool poolGetAllowedOperations;

        /// <summary>
        /// The command definition comes from CommandHelper. Before the connection opens, the
        /// command is bound to the current ConnectionContext and its transaction. The first column
        /// of each row is read as an int, and no rows give an empty list.
        /// </summary>
        public static List<int> GetAllowedOperations(long userID)
        {
            if (poolGetAllowedOperations == null)
            {
                SqlCommand command = CommandHelper.GetCommand("GetAllowedOperations");
                poolGetAllowedOperations = new CommandPool("GetAllowedOperations", command);
            }

            List<int> list = new List<int>();

            using (ConnectionContext cc = ConnectionContext.Current)
            {
                using (PooledCommand pCmd = poolGetAllowedOperations.GetCommand())
                {
                    cc.BindCommand(pCmd.Command);
                    // Attaching cc.Transaction lets the read run inside any transaction already
                    // open on this context.
                    pCmd.Command.Transaction = cc.Transaction;
                    pCmd.Parameters["@UserID"].Value = userID;
                    try
                    {
                        cc.Open();
                        using (SqlDataReader dr = pCmd.ExecuteReader())
                        {
                            while (dr.Read())
                            {
                                int record = dr.GetInt32(0);
                                list.Add(record);
                            }
                            dr.Close();
                        }
                    }
                    finally
                    {
                        cc.Close();
                    }
                }
            }
            return list;
        }

	    /// <summary>
	    /// Only the first row is used. When the procedure returns no rows, a default-constructed
	    /// NotificationOptions is returned, so the result is never null.
	    /// </summary>
	    public static NotificationOptions GetUserNotificationOptions(long principalID)
	    {
		    SqlConnection conn = new SqlConnection(GlobalSettings.DBS.SelraNia);
		    DynamicParameters p = new DynamicParameters();
		    p.Add("@PrincipalID", principalID, DbType.Int32, ParameterDirection.Input);
		    List<NotificationOptions> r = conn.Query<NotificationOptions>("GetUserNotificationOptions", p, null, true, null, CommandType.StoredProcedure).ToList();
		    if (r.Count == 0)
		    {
			    r.Add(new NotificationOptions());
		    }
		    return r[0];
	    }

	    /// <summary>
	    /// Returns every principal whose ABUsers row has IsExternal = 1. Dapper maps the three
	    /// selected columns to ExternalUser by name.
	    /// </summary>
	    public static List<ExternalUser> GetExternalUsers()
	    {
		    string sql = @"
	SELECT
		P.PrincipalID
		,P.PrincipalName
		,P.PrimaryEmail
	FROM ABPrincipals P
	INNER JOIN ABUsers U ON U.PrincipalID = P.PrincipalID
	WHERE U.IsExternal = 1
";
		    SqlConnection conn = new SqlConnection(GlobalSettings.DBS.SelraNia);
		    List<ExternalUser> users = conn.Query<ExternalUser>(sql).ToList();
		    conn.Close();
		    conn.Dispose();
		    return users;
	    }

	    /// <summary>
	    /// Nothing is removed from the list. Each listed principal whose ABUsers row has UserType
	    /// other than 40 gets IsImported = false and an error message on its ExternalUser object.
	    /// Dictionary.Add throws ArgumentException if the list holds the same PrincipalID twice.
	    /// </summary>
	    private static void RemoveNonNotifyUsersFromExternalUserList(SqlConnection conn, List<ExternalUser> externalUsers)
	    {
		    List<string> ids = new List<string>();
		    // The IDs are joined into the IN list; for example, IDs 5 and 9 become "IN(5,9)".
		    externalUsers.ForEach(u => { ids.Add(u.PrincipalID.ToString()); });
		    if (ids.Count > 0)
		    {
			    Dictionary<long, ExternalUser> externalUsersDic = new Dictionary<long, ExternalUser>();
			    externalUsers.ForEach(u =>
				    {
					    externalUsersDic.Add(u.PrincipalID, u);
				    });
			    string sql = @"
		SELECT 
			PrincipalID 
		FROM ABUsers
		WHERE PrincipalID IN(" + String.Join(",", ids.ToArray()) + ") AND UserType <> 40" + @"
	";
			    List<ExternalUser> users = conn.Query<ExternalUser>(sql).ToList();
			    users.ForEach(u =>
				    {
					    if (externalUsersDic.ContainsKey(u.PrincipalID))
					    {
						    externalUsersDic[u.PrincipalID].IsImported = false;
						    externalUsersDic[u.PrincipalID].Error = "The user is not a 'Notify Only' user";
					    }
				    });
		    }
	    }

	    /// <summary>
	    /// With overwrite, IsExternal is first cleared on every ABUsers row; otherwise the existing
	    /// flags stay. Then the listed principals are flagged, but only rows with UserType 40.
	    /// Entries marked by RemoveNonNotifyUsersFromExternalUserList keep their ID in the list,
	    /// yet the UserType filter keeps them from being flagged.
	    /// </summary>
	    public static void AddExternalUsers(List<ExternalUser> externalUsers, bool overwrite)
	    {
		    int logsCount = 0;
		    SqlConnection conn = new SqlConnection(GlobalSettings.DBS.SelraNia);
		    // The flags are set on the caller's ExternalUser objects, so the caller can read
		    // IsImported and Error afterwards.
		    RemoveNonNotifyUsersFromExternalUserList(conn, externalUsers);
		    if (overwrite)
		    {
			    string sql = @"
	UPDATE ABUsers SET IsExternal = 0
";
			    conn.Execute(sql);
		    }
		    else
		    {
			    string sql = @"
	SELECT
		COUNT(P.PrincipalID) ExternalCount
	FROM ABPrincipals P
	INNER JOIN ABUsers U ON U.PrincipalID = P.PrincipalID
	WHERE U.IsExternal = 1
";
			    List<int> rs = conn.Query<int>(sql).ToList();
			    if (rs.Count > 0)
			    {
				    logsCount = rs[0];
			    }
		    }


		    List<string> ids = new List<string>();
		    externalUsers.ForEach(u => { ids.Add(u.PrincipalID.ToString());});
		    if (ids.Count > 0)
		    {
			    // For IDs 5 and 9 this runs "... WHERE PrincipalID IN(5,9) AND UserType = 40".
			    string sql = "UPDATE ABUsers SET IsExternal = 1 WHERE PrincipalID IN(" + String.Join(",", ids.ToArray()) + ") AND UserType = 40";
			    conn.Execute(sql);
		    }
			
		    conn.Close();
		    conn.Dispose();
	    }
	}
}
