/*
 * Wraps the server's search data access, mostly as calls to stored procedures. Most methods build
 * their SqlCommand and parameter list on the first call, keep it in a static CommandPool, and then
 * borrow a PooledCommand for each call. Argument values are passed by position to CommandUtils,
 * and array arguments go through DataUtil.GetDBArray into text parameters. CreateSearch takes the
 * account and user ID from the current thread's session, and GetStrongRights takes the account ID
 * the same way; neither gets them from the caller. The PerformSearch overloads skip pooling and
 * run SQL text, either generated by QueryParser from ABQL or passed in directly.
 */
using System;
using System.Collections.Generic;
using SelraNia.Common.Types;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using SelraNia.Common;
using SelraNia.Common.DataSets;
using SelraNia.Common.Logging;
using SelraNia.Common.ABQL;
using SelraNia.Common.Search;

namespace SelraNia.Server.Data
{
	#region SearchCommands

    /// <summary>
    /// Holds all commands used for the SearchDB class.
    /// </summary>
	public class SearchCommands: BaseCommands
	{
        /// <summary>
        /// Each pool stays null until the first call of its method builds the command. From then
        /// on, every later call in the process reuses that pool, since no code in this class sets
        /// these fields back to null.
        /// </summary>
        private static CommandPool poolCreateSearch = null;
        private static CommandPool poolSearchExists = null;
        private static CommandPool poolSetSearchRights = null;
        private static CommandPool poolSetSearchDetails = null;
        private static CommandPool poolSetUserDirectives = null;
        private static CommandPool poolDeleteSearch = null;
        private static CommandPool poolAddToFavorites = null;
        private static CommandPool poolRemoveFromFavorites = null;
        private static CommandPool poolGetFavorites = null;
        private static CommandPool poolGetAvailable = null;
        private static CommandPool poolGetStrongRights = null;
        private static CommandPool poolSetSubSearches = null;

        /// <summary>
        /// Creates the search in the database.
        /// </summary>
        /// <param name="search">The search.</param>
        /// <returns></returns>
        public static long CreateSearch(CreateSearchStruct search)
        {
            // The parameter list is built only once, here. A change to a procedure's signature
            // must be made in this block and in the value list passed at execution.
            if (poolCreateSearch == null)
            {
				SqlCommand command = SearchCommands.CustomSqlCommand();
				command.CommandText	        = "dbo.[SearchCreate]";
                command.CommandType			= CommandType.StoredProcedure;
                // The return value comes first and @searchID comes last. The eleven values passed
                // at execution line up one to one with the eleven input parameters between them,
                // in the same order. A new input parameter must go in the same position in both
                // places.
                command.Parameters.Add(new SqlParameter("@RETURN_VALUE",  SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, 0, 0, String.Empty, DataRowVersion.Current, null));
                command.Parameters.Add("@name",          SqlDbType.NVarChar, 255); 
                command.Parameters.Add("@abql",          SqlDbType.NText);
                command.Parameters.Add("@accountID",     SqlDbType.BigInt);
                command.Parameters.Add("@userID",        SqlDbType.BigInt);
                command.Parameters.Add("@searchType",    SqlDbType.Int);
                command.Parameters.Add("@ownerID",       SqlDbType.BigInt);
                command.Parameters.Add("@crossData",     SqlDbType.Int);
                command.Parameters.Add("@regularUsers",  SqlDbType.Text);
                command.Parameters.Add("@adminUsers",    SqlDbType.Text);
                command.Parameters.Add("@userDirectives",SqlDbType.NText);
                command.Parameters.Add("@addToFavorites",SqlDbType.Bit);
                // @searchID is an output parameter and is given no value at execution. The stored
                // procedure fills it, and it is read back once the call completes.
                command.Parameters.Add(new SqlParameter("@searchID",      SqlDbType.BigInt, 8, ParameterDirection.Output, false, 0, 0, String.Empty, DataRowVersion.Current, null));
                poolCreateSearch = new CommandPool("CreateSearch", command);
            }
			using (PooledCommand pooledCommand = poolCreateSearch.GetCommand())
			{
                // Enums are cast to int to match the Int parameters. A null UserDirectives is sent
                // as DBNull.Value, and the AddToFavorites bool becomes 1 or 0 for the Bit
                // parameter. For example, AddToFavorites true with null directives sends 1 and
                // DBNull.Value.
                CommandUtils.ExecuteNonQuery(pooledCommand, search.Name, search.Criteria, CommonSessionInfo.GetThreadSession().AccountID, CommonSessionInfo.GetThreadSession().UserID, (int)search.SearchType, search.OwnerID, (int)search.CrossData, DataUtil.GetDBArray(search.RegularUsers), DataUtil.GetDBArray(search.AdminUsers), search.UserDirectives != null ? (object)search.UserDirectives : DBNull.Value, search.AddToFavorites ? 1 : 0);
                // The value must be read inside the using block, while this pooled command is
                // still held. If the procedure left the output as DBNull, this cast would throw
                // InvalidCastException.
                return (long)pooledCommand.Parameters["@searchID"].Value;
			}
        }

        /// <summary>
        /// Searches the exists.
        /// </summary>
        /// <param name="ownerID">The owner ID.</param>
        /// <param name="name">The name.</param>
        /// <returns></returns>
        public static bool SearchExists(long ownerID, string name)
        {
            // The procedure gives no result set. Its answer comes back only through @RETURN_VALUE.
            if (poolSearchExists == null)
            {
				SqlCommand command = SearchCommands.CustomSqlCommand();
				command.CommandText	        = "dbo.[SearchExists]";
                command.CommandType			= CommandType.StoredProcedure;
                command.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, 0, 0, "", DataRowVersion.Current, null));
                command.Parameters.Add("@ownerID",      SqlDbType.BigInt,8); 
                command.Parameters.Add("@name",         SqlDbType.NVarChar,255); 
                poolSearchExists = new CommandPool("SearchExists", command);
            }
			using (PooledCommand pooledCommand = poolSearchExists.GetCommand())
			{
                // The values go to @ownerID and then @name, in that order. The lookup is by owner
                // and name together, not by name alone.
                CommandUtils.ExecuteNonQuery(pooledCommand, ownerID, name);
                // Only a return value of exactly 1 counts as existing. The procedure returning 0,
                // 2 or any other value gives false.
                return ((int)pooledCommand.Parameters["@RETURN_VALUE"].Value == 1);
			}
        }

        /// <summary>
        /// Sets the search rights.
        /// </summary>
        /// <param name="searchID">The search ID.</param>
        /// <param name="regularUsers">The regular users.</param>
        /// <param name="adminUsers">The admin users.</param>
        public static void SetSearchRights(long searchID, long[] regularUsers, long[] adminUsers)
        {
            // The regular and admin user lists are sent together in one call. Callers pass both
            // arrays even if they change only one of them.
            if (poolSetSearchRights == null)
            {
				SqlCommand command = SearchCommands.CustomSqlCommand();
				command.CommandText	        = "dbo.[SearchSetRights]";
                command.CommandType			= CommandType.StoredProcedure;
                command.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, 0, 0, "", DataRowVersion.Current, null));
                command.Parameters.Add("@searchID",     SqlDbType.BigInt,8); 
                command.Parameters.Add("@regularUsers", SqlDbType.Text); 
                command.Parameters.Add("@adminUsers",   SqlDbType.Text); 
                poolSetSearchRights = new CommandPool("SearchSetRights", command);
            }
			using (PooledCommand pooledCommand = poolSetSearchRights.GetCommand())
			{
                // Each ID array is turned into text by DataUtil.GetDBArray, to match the Text
                // parameters declared above. The regular users must come before the admin users.
                CommandUtils.ExecuteNonQuery(pooledCommand, searchID, DataUtil.GetDBArray(regularUsers), DataUtil.GetDBArray(adminUsers));
			}
        }

        /// <summary>
        /// Sets the search details.
        /// </summary>
        /// <param name="details">The details.</param>
        public static void SetSearchDetails(SearchDetailsStruct details)
        {
            // Only the core fields are updated here: name, ABQL criteria, type, owner and
            // cross-data mode. Rights, user directives and favorites are left to their own
            // methods.
            if (poolSetSearchDetails == null)
            {
				SqlCommand command = SearchCommands.CustomSqlCommand();
				command.CommandText	        = "dbo.[SearchSetDetails]";
                command.CommandType			= CommandType.StoredProcedure;
                command.Parameters.Add(new SqlParameter("@RETURN_VALUE",  SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, 0, 0, String.Empty, DataRowVersion.Current, null));
                command.Parameters.Add("@searchID", SqlDbType.BigInt); 
                command.Parameters.Add("@name",     SqlDbType.NVarChar, 255); 
                command.Parameters.Add("@abql",     SqlDbType.NText);
                command.Parameters.Add("@searchType", SqlDbType.Int);
                command.Parameters.Add("@ownerID",  SqlDbType.BigInt);
                command.Parameters.Add("@crossData",SqlDbType.Int);
                poolSetSearchDetails = new CommandPool("SearchSetDetails", command);
            }
			using (PooledCommand pooledCommand = poolSetSearchDetails.GetCommand())
			{
                // SearchID goes first, to match @searchID. The two enums are cast to int for their
                // Int parameters, just as in CreateSearch.
                CommandUtils.ExecuteNonQuery(pooledCommand, details.SearchID, details.Name, details.Criteria, (int)details.SearchType, details.OwnerID, (int)details.CrossData);
			}
        }

        /// <summary>
        /// Sets the user directives.
        /// </summary>
        /// <param name="searchID">The search ID.</param>
        /// <param name="accountID">The account ID.</param>
        /// <param name="directives">The directives.</param>
        public static void SetUserDirectives(long searchID, long accountID, string directives)
        {
            // The directives are stored per account for a given search. Here the account comes
            // from the caller, not from the thread session.
            if (poolSetUserDirectives == null)
            {
                SqlCommand command = SearchCommands.CustomSqlCommand();
                command.CommandText = "dbo.[SearchSetUserDirectives]";
                command.CommandType = CommandType.StoredProcedure;
                command.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, 0, 0, String.Empty, DataRowVersion.Current, null));
                command.Parameters.Add("@searchID", SqlDbType.BigInt,8); 
                command.Parameters.Add("@accountID", SqlDbType.BigInt,8); 
                command.Parameters.Add("@directives", SqlDbType.NText); 
                poolSetUserDirectives = new CommandPool("SearchSetUserDirectives", command);
            }
			using (PooledCommand pooledCommand = poolSetUserDirectives.GetCommand())
			{
                // The values are passed in parameter order: search, account, then the directives
                // text for @directives.
                CommandUtils.ExecuteNonQuery(pooledCommand, searchID, accountID, directives);
			}
        }

        /// <summary>
        /// Deletes the searches.
        /// </summary>
        /// <param name="searchIDs">The search I ds.</param>
        public static void DeleteSearches(long[] searchIDs)
        {
            // Many searches can be deleted in one round trip. The whole ID array is sent as a
            // single text parameter.
            if (poolDeleteSearch == null)
            {
				SqlCommand command = SearchCommands.CustomSqlCommand();
				command.CommandText	        = "dbo.[SearchDelete]";
                command.CommandType			= CommandType.StoredProcedure;
                command.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, 0, 0, "", DataRowVersion.Current, null));
                command.Parameters.Add("@searchIDs",    SqlDbType.Text); 
                poolDeleteSearch = new CommandPool("SearchDelete", command);
            }
			using (PooledCommand pooledCommand = poolDeleteSearch.GetCommand())
			{
                // The ID array is turned into one text value by DataUtil.GetDBArray, to match the
                // Text parameter @searchIDs.
                CommandUtils.ExecuteNonQuery(pooledCommand, DataUtil.GetDBArray(searchIDs));
			}
        }

        /// <summary>
        /// Adds to favorites.
        /// </summary>
        /// <param name="acountID">The acount ID.</param>
        /// <param name="searchIDs">The search I ds.</param>
        public static void AddToFavorites(long acountID, long[] searchIDs)
        {
            // The account is bound to @accountID, and every ID in the array is sent in one call as
            // text.
            if (poolAddToFavorites == null)
            {
				SqlCommand command = SearchCommands.CustomSqlCommand();
				command.CommandText	        = "dbo.[SearchAddToFavorites]";
                command.CommandType			= CommandType.StoredProcedure;
                command.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, 0, 0, "", DataRowVersion.Current, null));
                command.Parameters.Add("@accountID",    SqlDbType.BigInt,8); 
                command.Parameters.Add("@searchIDs",    SqlDbType.Text); 
                poolAddToFavorites = new CommandPool("SearchAddToFavorites", command);
            }
			using (PooledCommand pooledCommand = poolAddToFavorites.GetCommand())
			{
                // acountID fills @accountID and the converted array fills @searchIDs, in that
                // order.
                CommandUtils.ExecuteNonQuery(pooledCommand, acountID, DataUtil.GetDBArray(searchIDs));
			}
        }

        /// <summary>
        /// Removes from favorites.
        /// </summary>
        /// <param name="accountID">The account ID.</param>
        /// <param name="searchIDs">The search I ds.</param>
        public static void RemoveFromFavorites(long accountID, long[] searchIDs)
        {
            // This mirrors AddToFavorites, with the same parameter order and the same text
            // encoding of the ID array.
            if (poolRemoveFromFavorites == null)
            {
				SqlCommand command = SearchCommands.CustomSqlCommand();
				command.CommandText	        = "dbo.[SearchRemoveFromFavorites]";
                command.CommandType			= CommandType.StoredProcedure;
                command.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, 0, 0, "", DataRowVersion.Current, null));
                command.Parameters.Add("@accountID",    SqlDbType.BigInt,8); 
                command.Parameters.Add("@searchIDs",    SqlDbType.Text); 
                poolRemoveFromFavorites = new CommandPool("SearchRemoveFromFavorites", command);
            }
			using (PooledCommand pooledCommand = poolRemoveFromFavorites.GetCommand())
			{
                // The same argument shape as AddToFavorites, so the two methods can be swapped for
                // one another when toggling favorites.
                CommandUtils.ExecuteNonQuery(pooledCommand, accountID, DataUtil.GetDBArray(searchIDs));
			}
        }

        /// <summary>
        /// Gets the favorite searches.
        /// </summary>
        /// <param name="accountID">The account ID.</param>
        /// <returns></returns>
        public static EntityNameDataSet GetFavoriteSearches(long accountID)
        {
            // This returns the rows the procedure produces for the account. They are loaded into
            // the List table of a new EntityNameDataSet.
            if (poolGetFavorites == null)
            {
				SqlCommand command = SearchCommands.CustomSqlCommand();
				command.CommandText	        = "dbo.[SearchGetFavorites]";
                command.CommandType			= CommandType.StoredProcedure;
                command.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, 0, 0, "", DataRowVersion.Current, null));
                command.Parameters.Add("@accountID",   SqlDbType.BigInt, 8); 
                poolGetFavorites = new CommandPool("SearchGetFavorites", command);
            }
			using (PooledCommand pooledCommand = poolGetFavorites.GetCommand())
			{
                // A new dataset is made on every call. It stays usable after the pooled command is
                // returned, because it already holds the rows.
                EntityNameDataSet ds = new EntityNameDataSet();
                CommandUtils.ExecuteQuery(pooledCommand, ds.List, accountID);
                return ds;
			}
        }

        /// <summary>
        /// Gets the available searches.
        /// </summary>
        /// <param name="principalID">The principal ID.</param>
        /// <param name="groupIDs">The group I ds.</param>
        /// <param name="rights">The rights.</param>
        /// <returns></returns>
        public static EntityIDDataSet GetAvailableSearches(long principalID, long[] groupIDs, SearchAccessRight[] rights)
        {
            // principalID is bound to @userID. The group IDs are encoded as text, and the access
            // rights are folded into one integer mask.
            if (poolGetAvailable == null)
            {
				SqlCommand command = SearchCommands.CustomSqlCommand();
				command.CommandText	        = "dbo.[SearchGetAvailable]";
                command.CommandType			= CommandType.StoredProcedure;
                command.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, 0, 0, "", DataRowVersion.Current, null));
                command.Parameters.Add("@userID",         SqlDbType.BigInt,8); 
                command.Parameters.Add("@groupIDs",       SqlDbType.Text); 
                command.Parameters.Add("@roleMask",       SqlDbType.Int,4); 
                poolGetAvailable = new CommandPool("SearchGetAvailable", command);
            }
			using (PooledCommand pooledCommand = poolGetAvailable.GetCommand())
			{
                EntityIDDataSet ds = new EntityIDDataSet();
                // The rights are ORed together, so rights with values 1 and 4 give a mask of 5. An
                // empty array gives 0. A null array throws at rights.Length before the database is
                // reached.
                int roleMask = 0;
                for (int i = 0; i < rights.Length; i++)
                    roleMask |= (int)rights[i];
                // The values go to @userID, @groupIDs and @roleMask, in that order, and the result
                // rows fill the IDS table.
                CommandUtils.ExecuteQuery(pooledCommand, ds.IDS, principalID, DataUtil.GetDBArray(groupIDs), roleMask);
                return ds;
			}
        }

        /// <summary>
        /// Peforms the search.
        /// </summary>
        /// <param name="abql">The abql.</param>
        /// <param name="crossData">The cross data.</param>
        /// <returns></returns>
        public static EntityIDDataSet PerformSearch(string abql, CrossDataSearch crossData, List<KeyValuePair<long, string>> subAbqlList, QueryParserOptions options)
        {
            // The generated SQL is thrown away here. Callers who need it use the overload with the
            // out parameter.
            string sql;
            return PerformSearch(abql, crossData, subAbqlList, options, out sql);
        }

        /// <summary>
        /// Peforms the search.
        /// </summary>
        /// <param name="abql">The abql.</param>
        /// <param name="crossData">The cross data.</param>
        /// <returns></returns>
        /// <example>
        /// The following example returns the searched items.
        /// <code>
        /// EntityIDDataSet searchResults = SearchCommands.PerformSearch(abql, crossData, subAbqlList, options);
        /// </code>
        /// </example>
        public static EntityIDDataSet PerformSearch(string abql, CrossDataSearch crossData, List<KeyValuePair<long, string>> subAbqlList, QueryParserOptions options, out string sql)
        {
            // The sub-search constructor is used only when a list of sub-ABQL entries is supplied.
            // Passing null picks the three-argument constructor.
            QueryParser parser = subAbqlList == null ? new QueryParser(abql, crossData, options) : new QueryParser(abql, crossData, options, subAbqlList);
            // The SQL is produced before any database work begins. An error from the parser is
            // thrown before a command is created.
            sql = parser.Parse();
            // No pool is used here, because the command text differs from call to call. A fresh
            // command is created and filled with the generated query.
            SqlCommand command = SearchCommands.CustomSqlCommand();
            command.CommandText	        = sql;
            command.CommandType			= CommandType.Text;
            EntityIDDataSet ds = new EntityIDDataSet();
            CommandUtils.ExecuteQuery(command, ds.IDS);
            return ds;
        }

        /// <summary>
        /// Peforms the search.
        /// </summary>
        /// <param name="sql">The SQL.</param>
        /// <returns></returns>
        public static EntityIDDataSet PerformSearch(string sql)
        {
            // The given text is run exactly as it is. It can be the SQL returned through the out
            // parameter of the overload above, run again without parsing the ABQL a second time.
            SqlCommand command = SearchCommands.CustomSqlCommand();
            command.CommandText = sql;
            command.CommandType = CommandType.Text;
            EntityIDDataSet ds = new EntityIDDataSet();
            CommandUtils.ExecuteQuery(command, ds.IDS);
            return ds;
        }

        /// <summary>
        /// Gets the strong rights.
        /// </summary>
        /// <param name="searchIDs">The search I ds.</param>
        /// <returns></returns>
        public static AccessRightsDataSet GetStrongRights(long[] searchIDs)
        {
            // @searchIDs comes before @accountID here, which is the reverse of the favorites
            // methods. The values passed must follow this order.
            if (poolGetStrongRights == null)
            {
				SqlCommand command = SearchCommands.CustomSqlCommand();
				command.CommandText	        = "dbo.[SearchGetStrongRights]";
                command.CommandType			= CommandType.StoredProcedure;
                command.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, 0, 0, "", DataRowVersion.Current, null));
                command.Parameters.Add("@searchIDs",    SqlDbType.Text); 
                command.Parameters.Add("@accountID",    SqlDbType.BigInt,8); 
                poolGetStrongRights = new CommandPool("SearchGetStrongRights", command);
            }
			using (PooledCommand pooledCommand = poolGetStrongRights.GetCommand())
			{
                AccessRightsDataSet ds = new AccessRightsDataSet();
                // The account ID is taken from the current thread's session, so this must run on a
                // thread that has one. The rows fill the Rights table.
                CommandUtils.ExecuteQuery(pooledCommand, ds.Rights, DataUtil.GetDBArray(searchIDs), CommonSessionInfo.GetThreadSession().AccountID);
                return ds;
			}
        }

        /// <summary>
        /// Sets the sub searches.
        /// </summary>
        /// <param name="searchID">The search ID.</param>
        /// <param name="subSearchIDs">The sub search I ds.</param>
        public static void SetSubSearches(long searchID, List<long> subSearchIDs)
        {
            if (poolSetSubSearches == null)
            {
                // Unlike the other methods, the command and its parameters are fetched by name
                // from CommandHelper rather than declared inline.
                SqlCommand command = CommandHelper.GetCommand("SetSubSearches");
                poolSetSubSearches = new CommandPool("SetSubSearches", command);
            }
            using (PooledCommand pooledCommand = poolSetSubSearches.GetCommand())
            {
                // The list is copied to an array for DataUtil.GetDBArray. A null subSearchIDs
                // throws at ToArray, while an empty list sends an empty array.
                CommandUtils.ExecuteNonQuery(pooledCommand, searchID, DataUtil.GetDBArray(subSearchIDs.ToArray()));
            }
        }
        
    }

	#endregion //SearchCommands
}
