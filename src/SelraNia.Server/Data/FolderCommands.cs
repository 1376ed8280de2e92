/*
 * Wraps the folder stored procedures (create, delete, rename, move, count documents) as static
 * methods. Each method builds its SqlCommand on first use, with the procedure name and its typed
 * parameters, and keeps it in a static CommandPool field. Every later call reuses that pool. Each
 * call takes a PooledCommand from its pool and passes the input values to
 * CommandUtils.ExecuteNonQuery as a positional array. Methods that return a value then read it
 * from an output parameter of the same pooled command. The methods share no state beyond their own
 * pool field, and they can be called in any order.
 */
using System.Data.SqlClient;
using System.Data;
using SelraNia.Common.DataSets;

namespace SelraNia.Server.Data
{
	public class FolderCommands : BaseCommands
	{
		/// <summary>
		/// Each field stays null until its method's first call, which fills it. After that the
		/// field holds the same pool for the rest of the process, so the parameter layout is
		/// defined once per procedure.
		/// </summary>
		private static CommandPool poolCreateFolder;
		private static CommandPool poolDeleteFolder;
		private static CommandPool poolChangeFolderName;
		private static CommandPool poolMoveFolder;
        private static CommandPool poolGetDocCount;

        /// <summary>CreateFolder</summary>
        public static long CreateFolder(long principalID, long parentFolderID, string name)
        {                     
            // The command is only built when the pool is missing. Changing the parameter list
            // below therefore takes effect only in a process that has not yet called this method.
            if (poolCreateFolder == null)
            {
                SqlCommand command = CustomSqlCommand();
                command.CommandText = "dbo.[FolderCreate]";
                command.CommandType = CommandType.StoredProcedure;
        
                command.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, 0, 0, "", DataRowVersion.Current, null));
                command.Parameters.Add(new SqlParameter("@creator", SqlDbType.BigInt, 8));
                // The NVarChar size caps what is sent, so a folder name longer than 255 characters
                // reaches the procedure cut to 255.
                command.Parameters.Add(new SqlParameter("@name", SqlDbType.NVarChar, 255));
                command.Parameters.Add(new SqlParameter("@parentFolder", SqlDbType.BigInt, 8));
                // @NewID is an output parameter, so the procedure writes the new folder's ID into
                // it during execution instead of returning a result set.
                command.Parameters.Add(new SqlParameter("@NewID", SqlDbType.BigInt, 8, ParameterDirection.Output, false, 0, 0, "", DataRowVersion.Current, null));
                
                poolCreateFolder = new CommandPool("FolderCreate", command);
            }
        
            using (PooledCommand pooledCommand = poolCreateFolder.GetCommand())
            {
                // The array holds only the inputs, in the order declared above (@creator, @name,
                // @parentFolder). @RETURN_VALUE and @NewID get no value from it.
                CommandUtils.ExecuteNonQuery(pooledCommand, new object[] { principalID , name , parentFolderID });
                // The output value comes back boxed as Int64 and is unboxed to long. If the
                // procedure leaves it unset, the value is DBNull and the cast throws
                // InvalidCastException.
                return (long) pooledCommand.Parameters["@newID"].Value;
            }
        }
        
        /// <summary>DeleteFolder</summary>
        public static void DeleteFolder(long folderID)
        {                     
            if (poolDeleteFolder == null)
            {
                SqlCommand command = CustomSqlCommand();
                command.CommandText = "dbo.[FolderDelete]";
                command.CommandType = CommandType.StoredProcedure;
        
                command.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, 0, 0, "", DataRowVersion.Current, null));
                command.Parameters.Add(new SqlParameter("@folderID", SqlDbType.BigInt, 8));
                
                poolDeleteFolder = new CommandPool("FolderDelete", command);
            }
        
            // The using block disposes the pooled command even when ExecuteNonQuery throws.
            using (PooledCommand pooledCommand = poolDeleteFolder.GetCommand())
            {
                CommandUtils.ExecuteNonQuery(pooledCommand, new object[] { folderID });
            }
        }
        
        /// <summary>ChangeFolderName</summary>
        public static void ChangeFolderName(long folderID, string newName)
        {                     
            if (poolChangeFolderName == null)
            {
                SqlCommand command = CustomSqlCommand();
                command.CommandText = "dbo.[FolderChangeName]";
                command.CommandType = CommandType.StoredProcedure;
        
                command.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, 0, 0, "", DataRowVersion.Current, null));
                command.Parameters.Add(new SqlParameter("@folderID", SqlDbType.BigInt, 8));
                command.Parameters.Add(new SqlParameter("@newName", SqlDbType.NVarChar, 255));
                
                poolChangeFolderName = new CommandPool("FolderChangeName", command);
            }
        
            using (PooledCommand pooledCommand = poolChangeFolderName.GetCommand())
            {
                // The values line up with @folderID and @newName. The new name is subject to the
                // same 255-character cap as in CreateFolder.
                CommandUtils.ExecuteNonQuery(pooledCommand, new object[] { folderID , newName });
            }
        }

        public static int GetDocCount(long folderID, long principalID)
        {
            if (poolGetDocCount == null)
            {
                SqlCommand command = CustomSqlCommand();
                command.CommandText = "dbo.[DocumentsCountInFolder]";
                command.CommandType = CommandType.StoredProcedure;

                command.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, 0, 0, "", DataRowVersion.Current, null));
                command.Parameters.Add(new SqlParameter("@folderID", SqlDbType.BigInt, 8));
                command.Parameters.Add(new SqlParameter("@principalID", SqlDbType.BigInt, 8));
                command.Parameters.Add(new SqlParameter("@count", SqlDbType.Int, 4, ParameterDirection.Output, false, 0, 0, "", DataRowVersion.Current, null));

                poolGetDocCount = new CommandPool("DocumentsCountInFolder", command);
            }

            using (PooledCommand pooledCommand = poolGetDocCount.GetCommand())
            {
                CommandUtils.ExecuteNonQuery(pooledCommand, new object[] { folderID, principalID});
                // The value is unboxed as int to match the Int declaration of @count. A DBNull
                // output makes this cast throw.
                return (int)pooledCommand.Parameters["@count"].Value;
            }
        }

		/// <summary>MoveFolder</summary>
		public static void MoveFolder(long folderID, long newParentID)
		{                     
			if (poolMoveFolder == null)
			{
				SqlCommand command = CustomSqlCommand();
				command.CommandText = "dbo.[FolderMove]";
				command.CommandType = CommandType.StoredProcedure;
        
				command.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, 0, 0, "", DataRowVersion.Current, null));
				command.Parameters.Add(new SqlParameter("@folderID", SqlDbType.BigInt, 8));
				command.Parameters.Add(new SqlParameter("@newParentID", SqlDbType.BigInt, 8));
                
				poolMoveFolder = new CommandPool("FolderMove", command);
			}
        
			using (PooledCommand pooledCommand = poolMoveFolder.GetCommand())
			{
				// The values map to @folderID and @newParentID in that order. Swapping them would
				// move the parent under the child.
				CommandUtils.ExecuteNonQuery(pooledCommand, new object[] { folderID , newParentID });
			}
		}
    }
}
