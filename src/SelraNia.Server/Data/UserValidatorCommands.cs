/*
 * Wraps the user-authentication stored procedures: assigning or deleting a login, and loading
 * matching rows by login name, email or guid into a caller-supplied DataSet. Each method builds
 * its command once into a static CommandPool on first use and borrows a PooledCommand for each
 * call. The three lookup methods fill ds.Tables[0], so the caller's DataSet must already contain
 * at least one table.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using SelraNia.Common.Helpers;
using SelraNia.Common.Types;

namespace SelraNia.Server.Data
{
	public class UserValidatorCommands : BaseCommands
	{
		#region Command pools
		private static CommandPool poolAssignUser;
		private static CommandPool poolDeleteUser;
		private static CommandPool poolGetUser;
		private static CommandPool poolUsersByEmail;
		private static CommandPool poolUsersByGuid;
		#endregion Command pools
		/// <summary>
		/// Parameters are assigned by name on the borrowed command rather than passed as a value
		/// list.
		/// </summary>
		public static void AssignUser(string uniqueID, string loginName, UserTypesEnum userType, string userName, string email)
		{
			if (poolAssignUser == null)
			{
				SqlCommand command = CustomSqlCommand();
				command.CommandText = "dbo.[UserAuthenticationAssignUser]";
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
				command.Parameters.Add(new SqlParameter("@LoginName", SqlDbType.NVarChar, 255));
				command.Parameters.Add(new SqlParameter("@UserName", SqlDbType.NVarChar, 255));
				command.Parameters.Add(new SqlParameter("@UserType", SqlDbType.Int));
				command.Parameters.Add(new SqlParameter("@Email", SqlDbType.VarChar, 255));
				poolAssignUser = new CommandPool("UserAuthenticationAssignUser", command);
			}
			using (PooledCommand pCmd = poolAssignUser.GetCommand())
			{
				// A null or empty uniqueID is replaced by a new reference from
				// GuidHelper.CreateReference.
				pCmd.Parameters["@UniqueID"].Value = String.IsNullOrEmpty(uniqueID)
					? GuidHelper.CreateReference()
					: uniqueID;
				pCmd.Parameters["@LoginName"].Value = loginName;
				// @UserName and @Email are assigned only when non-empty; otherwise this method
				// does not set them.
				if (!String.IsNullOrEmpty(userName))
				{
					pCmd.Parameters["@UserName"].Value = userName;
				}
				// The enum value is assigned directly to the Int @UserType parameter.
				pCmd.Parameters["@UserType"].Value = userType;
				if (!String.IsNullOrEmpty(email))
				{
					pCmd.Parameters["@Email"].Value = email;
				}
				CommandUtils.ExecuteNonQuery(pCmd);
			}

		}

		/// <summary>
		/// Removes the authentication record identified by login name only.
		/// </summary>
		public static void DeleteUser(string loginName)
		{
			if (poolDeleteUser == null)
			{
				SqlCommand command = CustomSqlCommand();
				command.CommandText = "dbo.[UserAuthenticationDeleteUser]";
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
				command.Parameters.Add(new SqlParameter("@LoginName", SqlDbType.NVarChar, 255));
				poolDeleteUser = new CommandPool("UserAuthenticationDeleteUser", command);
			}

			using (PooledCommand pCmd = poolDeleteUser.GetCommand())
			{
				pCmd.Parameters["@LoginName"].Value = loginName;
				CommandUtils.ExecuteNonQuery(pCmd);
			}
		}

		public static void GetUser(string loginName, DataSet ds)
		{
			if (poolGetUser == null)
			{
				SqlCommand command = CustomSqlCommand();
				command.CommandText = "dbo.[UserAuthenticationByLoginName]";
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
				command.Parameters.Add(new SqlParameter("@loginName", SqlDbType.NVarChar, 255));
				poolGetUser = new CommandPool("UserAuthenticationByLoginName", command);
			}

			using (PooledCommand pCmd = poolGetUser.GetCommand())
			{
				// The login name fills @loginName, and the resulting rows are loaded into the
				// first table of ds.
				CommandUtils.ExecuteQuery(pCmd, ds.Tables[0], loginName);
			}
		}

		public static void PrincipalsByEmail(string email, DataSet ds)
		{
			if (poolUsersByEmail == null)
			{
				SqlCommand command = CustomSqlCommand();
				command.CommandText = "dbo.[UserAuthenticationByEmail]";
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
				command.Parameters.Add(new SqlParameter("@email", SqlDbType.NVarChar, 255));
				poolUsersByEmail = new CommandPool("UserAuthenticationByEmail", command);
			}

			using (PooledCommand pCmd = poolUsersByEmail.GetCommand())
			{
				// Rows for the email are loaded into ds.Tables[0], the same table the other
				// lookups use.
				CommandUtils.ExecuteQuery(pCmd, ds.Tables[0], email);
			}
		}

		public static void PrincipalsByGuid(string guid, DataSet ds)
		{
			if (poolUsersByGuid == null)
			{

				// The command comes from CommandHelper, and the pool takes its name from that
				// command's CommandText.
				SqlCommand command = CommandHelper.GetCommand("UserAuthenticationByGuid");
				poolUsersByGuid = new CommandPool(command.CommandText, command);
			}
			using (PooledCommand pCmd = poolUsersByGuid.GetCommand())
			{
				CommandUtils.ExecuteQuery(pCmd, ds.Tables[0], guid);
			}
		}
	}
}
