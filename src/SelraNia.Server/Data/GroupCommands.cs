/*
 * Wraps the group stored procedures: create, delete, add, remove or replace members, list and
 * count members, and resolve groups by LDAP ID. Each method builds its SqlCommand on first use,
 * with the procedure name and typed parameters, and keeps it in its own static CommandPool. Every
 * call then takes a PooledCommand and runs it through CommandUtils with the inputs as a positional
 * array. List inputs are turned into a single database value by DataUtil.GetDBArray before they
 * are sent. Results come back either through an output parameter or as rows in the IDS table of a
 * new EntityIDDataSet.
 */
using System.Data.SqlClient;
using System.Data;
using SelraNia.Common.DataSets;
using SelraNia.Common.Types;

namespace SelraNia.Server.Data
{
	public class GroupCommands : BaseCommands
	{
		/// <summary>
		/// Each pool field is filled by its method's first call and then reused for the rest of the
		/// process.
		/// </summary>
		private static CommandPool poolCreateGroup;
		private static CommandPool poolSetEmails;
		private static CommandPool poolNameUniqness;
		private static CommandPool poolDeleteGroup;
		private static CommandPool poolAddMembers;
		private static CommandPool poolRemoveMembers;
		private static CommandPool poolGetMembers;
		private static CommandPool poolGetMemberCount;
        private static CommandPool poolGetGroupsByLdapID;
        private static CommandPool poolGetGroupByLdapID;
        private static CommandPool poolUpdatePrincipal;
        private static CommandPool poolUpdateGroupMembers;

        /// <summary>CreateGroup</summary>
		public static long CreateGroup(long creatorID, string name, string[] emails, bool canCreateDoc, bool canReceiveDoc, string ldapID)
		{                     
			if (poolCreateGroup == null)
			{
				SqlCommand command = CustomSqlCommand();
				command.CommandText = "dbo.[GroupCreate]";
				command.CommandType = CommandType.StoredProcedure;
        
				command.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, 0, 0, "", DataRowVersion.Current, null));
				command.Parameters.Add(new SqlParameter("@creator", SqlDbType.BigInt, 8));
				command.Parameters.Add(new SqlParameter("@name", SqlDbType.NVarChar, 255));
				// @emails is a Text parameter because the whole email array travels as one value,
				// built by DataUtil.GetDBArray.
				command.Parameters.Add(new SqlParameter("@emails", SqlDbType.Text));
				command.Parameters.Add(new SqlParameter("@canCreateDoc", SqlDbType.Bit, 1));
				command.Parameters.Add(new SqlParameter("@canReceiveDoc", SqlDbType.Bit, 1));
				// @ldapID is non-Unicode VarChar with a 255 size, so longer IDs are cut when sent.
				command.Parameters.Add(new SqlParameter("@ldapID", SqlDbType.VarChar, 255));
				command.Parameters.Add(new SqlParameter("@NewID", SqlDbType.BigInt, 8, ParameterDirection.Output, false, 0, 0, "", DataRowVersion.Current, null));
				
				poolCreateGroup = new CommandPool("GroupCreate", command);
			}
			using (PooledCommand pooledCommand = poolCreateGroup.GetCommand())
			{
				// The values follow the declared inputs in order: creator, name, emails, the two
				// Bit flags and ldapID. Inserting a parameter above means inserting its value at
				// the same place here.
				CommandUtils.ExecuteNonQuery(pooledCommand, new object[] { creatorID , name , DataUtil.GetDBArray(emails) , canCreateDoc , canReceiveDoc, ldapID });
				// The new group's ID comes from the @NewID output parameter. A DBNull there makes
				// the cast to long throw.
				return (long) pooledCommand.Parameters["@newID"].Value;
			}
		}
		
        /// <summary>DeleteGroup</summary>
		public static void DeleteGroup(long groupID)
		{                     
			if (poolDeleteGroup == null)
			{
				SqlCommand command = CustomSqlCommand();
				command.CommandText = "dbo.[GroupDelete]";
				command.CommandType = CommandType.StoredProcedure;
        
				command.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, 0, 0, "", DataRowVersion.Current, null));
				command.Parameters.Add(new SqlParameter("@groupID", SqlDbType.BigInt, 8));
                
				poolDeleteGroup = new CommandPool("GroupDelete", command);
			}
        
			using (PooledCommand pooledCommand = poolDeleteGroup.GetCommand())
			{
				// Only the group ID is sent. The procedure decides what happens to the group's
				// memberships.
				CommandUtils.ExecuteNonQuery(pooledCommand, new object[] { groupID });
			}
		}
		
        /// <summary>AddMembers</summary>
		public static void AddMembers(long groupID, long[] principalIDs)
		{                     
			if (poolAddMembers == null)
			{
				SqlCommand command = CustomSqlCommand();
				command.CommandText = "dbo.[GroupAddMembers]";
				command.CommandType = CommandType.StoredProcedure;
        
				command.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, 0, 0, "", DataRowVersion.Current, null));
				command.Parameters.Add(new SqlParameter("@groupID", SqlDbType.BigInt, 8));
				// @memberIDs is declared with int.MaxValue as its size, so a long list of IDs is
				// not capped at a fixed length.
				command.Parameters.Add(new SqlParameter("@memberIDs", SqlDbType.VarChar, int.MaxValue));
                
				poolAddMembers = new CommandPool("GroupAddMembers", command);
			}
        
			using (PooledCommand pooledCommand = poolAddMembers.GetCommand())
			{
				// The long array is turned into one value by DataUtil.GetDBArray. RemoveMembers
				// uses the same conversion, so both procedures get the same list format.
				CommandUtils.ExecuteNonQuery(pooledCommand, new object[] { groupID , DataUtil.GetDBArray(principalIDs) });
            }
		}
		
        /// <summary>RemoveMembers</summary>
		public static void RemoveMembers(long groupID, long[] principalIDs)
		{                     
			if (poolRemoveMembers == null)
			{
				SqlCommand command = CustomSqlCommand();
				command.CommandText = "dbo.[GroupRemoveMembers]";
				command.CommandType = CommandType.StoredProcedure;
        
				command.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, 0, 0, "", DataRowVersion.Current, null));
				command.Parameters.Add(new SqlParameter("@groupID", SqlDbType.BigInt, 8));
				command.Parameters.Add(new SqlParameter("@memberIDs", SqlDbType.VarChar, int.MaxValue));
                
				poolRemoveMembers = new CommandPool("GroupRemoveMembers", command);
			}
        
			using (PooledCommand pooledCommand = poolRemoveMembers.GetCommand())
			{
				CommandUtils.ExecuteNonQuery(pooledCommand, new object[] { groupID , DataUtil.GetDBArray(principalIDs) });
			}
		}
		
        /// <summary>GetMembers</summary>
		public static EntityIDDataSet GetMembers(long groupID)
		{
			if (poolGetMembers == null)
			{
				SqlCommand command = CustomSqlCommand();
				command.CommandText = "dbo.[GroupGetMembers]";
				command.CommandType = CommandType.StoredProcedure;
        
				command.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, 0, 0, "", DataRowVersion.Current, null));
				command.Parameters.Add(new SqlParameter("@groupID", SqlDbType.BigInt, 8));
                
				poolGetMembers = new CommandPool("GroupGetMembers", command);
			}

            using (PooledCommand pooledCommand = poolGetMembers.GetCommand())
			{
                EntityIDDataSet data = new EntityIDDataSet();
                // This ExecuteQuery overload takes the input values as well, and fills the IDS
                // table of a new EntityIDDataSet with the rows the procedure returns.
                CommandUtils.ExecuteQuery(pooledCommand, data.IDS, new object[] { groupID });
                return data;
			}
		}

        /// <summary>
        /// Unlike AddMembers and RemoveMembers, this method takes memberIds as a string that is
        /// already formatted and passes it on unchanged. Callers must build the list in the format
        /// the procedure expects.
        /// </summary>
        public static void UpdateGroupMembers(long groupID, string memberIds)
        {
            if (poolUpdateGroupMembers == null)
            {
                SqlCommand command = CustomSqlCommand();
                command.CommandText = "dbo.[UpdateGroupMembers]";
                command.CommandType = CommandType.StoredProcedure;

                command.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, 0, 0, "", DataRowVersion.Current, null));
                command.Parameters.Add(new SqlParameter("@groupID", SqlDbType.BigInt, 8));
                command.Parameters.Add(new SqlParameter("@memberIds", SqlDbType.VarChar, int.MaxValue));

                poolUpdateGroupMembers = new CommandPool("UpdateGroupMembers", command);
            }
            
            using (PooledCommand pooledCommand = poolUpdateGroupMembers.GetCommand())
            {
                CommandUtils.ExecuteNonQuery(pooledCommand, new object[] { groupID, memberIds });
            }
        }
			
        /// <summary>GetGroupByLdapID</summary>
        public static long GetGroupByLdapID(string ldapID)
        {
            if (poolGetGroupByLdapID == null)
            {
                SqlCommand command = CustomSqlCommand();
                // The procedure name carries no brackets, and the pool is registered under
                // GetGroupByLdapID rather than the procedure's own name.
                command.CommandText = "dbo.GroupByLdapID";
                command.CommandType = CommandType.StoredProcedure;

                command.Parameters.AddRange(new SqlParameter[]{
					new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, 0, 0, "", DataRowVersion.Current, null)
					,new SqlParameter("@ldapID", SqlDbType.VarChar, 255)
					,new SqlParameter("@groupID", SqlDbType.BigInt, 8, ParameterDirection.Output, false, 0, 0, "", DataRowVersion.Current, null)});

                poolGetGroupByLdapID = new CommandPool("GetGroupByLdapID", command);
            }

            using (PooledCommand pooledCommand = poolGetGroupByLdapID.GetCommand())
            {
                CommandUtils.ExecuteNonQuery(pooledCommand, new object[] { ldapID });
                // The group ID comes only from the @groupID output parameter. If the procedure
                // leaves it unset for an unknown LDAP ID, the value is DBNull and the cast throws.
                return (long)pooledCommand.Parameters["@groupID"].Value;
            }
        }

        /// <summary>GetGroupsByLdapID</summary>
        public static EntityIDDataSet GetGroupsByLdapID(string[] ldapIDs)
        {
            if (poolGetGroupsByLdapID == null)
            {
                SqlCommand command = CustomSqlCommand();
                command.CommandText = "dbo.GroupsByLdapID";
                command.CommandType = CommandType.StoredProcedure;

                command.Parameters.AddRange(new SqlParameter[]{
					new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, 0, 0, "", DataRowVersion.Current, null)
					,new SqlParameter("@ldapIDs", SqlDbType.Text)
					});

                poolGetGroupsByLdapID = new CommandPool("GetGroupsByLdapID", command);
            }

            using (PooledCommand pooledCommand = poolGetGroupsByLdapID.GetCommand())
            {
                EntityIDDataSet data = new EntityIDDataSet();
                // The LDAP IDs are sent as one Text value built by DataUtil.GetDBArray. The
                // matching group IDs come back as rows of IDS.
                CommandUtils.ExecuteQuery(pooledCommand, data.IDS, new object[] { DataUtil.GetDBArray(ldapIDs) });
                return data;
            }
        }

        /// <summary>GetMemberCount</summary>
		public static int GetMemberCount(long groupID)
		{
			if (poolGetMemberCount == null)
			{
				SqlCommand command = CustomSqlCommand();
				command.CommandText = "dbo.[GroupGetMemberCount]";
				command.CommandType = CommandType.StoredProcedure;
        
				command.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, 0, 0, "", DataRowVersion.Current, null));
				command.Parameters.Add(new SqlParameter("@groupID", SqlDbType.BigInt, 8));
				// @memberCount is an Int output parameter, so the count comes back without a
				// result set.
				command.Parameters.Add(new SqlParameter("@memberCount", SqlDbType.Int, 4, ParameterDirection.Output, false, 0, 0, "", DataRowVersion.Current, null));
                
				poolGetMemberCount = new CommandPool("GroupGetMemberCount", command);
			}
        
			using (PooledCommand pooledCommand = poolGetMemberCount.GetCommand())
			{
				CommandUtils.ExecuteNonQuery(pooledCommand, new object[] { groupID });
				// The value is unboxed as int to match the Int declaration. A DBNull output makes
				// this cast throw.
				return (int) pooledCommand.Parameters["@memberCount"].Value;
			}
		}
    }
}
