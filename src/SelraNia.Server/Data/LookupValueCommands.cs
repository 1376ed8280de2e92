/*
 * Wraps the stored procedures that count, list, search, add, enable, rename, reorder and mark
 * defaults on lookup values for a field. Each public method owns one static CommandPool field that
 * stays null until the first call. The first call builds a stored-procedure SqlCommand with
 * CustomSqlCommand, declares its parameters and wraps it in the pool. Later calls reuse that pool,
 * take a PooledCommand from it and hand it to CommandUtils with the argument values. Array
 * arguments are flattened with DataUtil.GetDBArray into one text-typed parameter, so a whole batch
 * goes to the server in a single call. The methods return either a scalar read back from a
 * parameter or an EntityIDDataSet filled from the procedure's result rows.
 */
using System;
using System.Data;
using SelraNia.Common.Entities;
using SelraNia.Common.DataSets;
using SelraNia.Common.Types;
using SelraNia.Shared.Web.Common.Helpers;
using System.Data.SqlClient;

namespace SelraNia.Server.Data
{
    /// <summary>
    /// Has no instance state; the only shared state is the per-procedure pool fields, which live
    /// for the whole process once built.
    /// </summary>
    public class LookupValueCommands : BaseCommands
    {
        //s.d.s
        #region CountLookupValues
        private static CommandPool poolCountLookupValues;
        public static int CountLookupValues(long fieldID, long parentLookupID)
        {
            // The first call builds and stores the template command, so the parameter list below
            // is declared only once per process; later calls skip straight to the pool.
            if (poolCountLookupValues == null)
            {
                SqlCommand cmd = CustomSqlCommand();
                cmd.CommandText = "dbo.[LookupValuesCount]";
                cmd.CommandType = CommandType.StoredProcedure;
                // @RETURN_VALUE is declared first, but the value list passed to CommandUtils
                // begins with fieldID. The arguments line up with the parameters that follow this
                // one, in the order they are declared.
                cmd.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, 0, 0, String.Empty, DataRowVersion.Current, null));
                cmd.Parameters.Add(new SqlParameter("@fieldID", SqlDbType.BigInt, 8));
                cmd.Parameters.Add(new SqlParameter("@parentLookupID", SqlDbType.BigInt, 8));
                // @count is an output slot that receives no argument value; it is read back after
                // the call.
                cmd.Parameters.Add(new SqlParameter("@count", SqlDbType.Int, 4, ParameterDirection.Output, false, 0, 0, String.Empty, DataRowVersion.Current, null));
                poolCountLookupValues = new CommandPool("LookupValuesCount", cmd);
            }
            // The using block disposes the pooled command even when the procedure call throws.
            using (PooledCommand cmd = poolCountLookupValues.GetCommand())
            {
                CommandUtils.ExecuteNonQuery(cmd, fieldID, parentLookupID);
                // The output value is read only after ExecuteNonQuery has returned, because the
                // server fills it as the call completes.
                return (int)cmd.Parameters["@count"].Value;
            }
        }
        #endregion CountLookupValues

        //l.g.s
        #region GetLookupValuesByParent
        private static CommandPool poolGetLookupValuesByParent;
        /// <summary>
        /// Returns the IDs of lookup values for a field and account under one parent lookup, loaded
        /// into the IDS table of a new EntityIDDataSet.
        /// </summary>
        public static EntityIDDataSet GetLookupValuesByParent(long fieldID, long accountID, long parentLookupID)
        {
            if (poolGetLookupValuesByParent == null)
            {
                SqlCommand cmd = CustomSqlCommand();
                cmd.CommandText = "dbo.[LookupValuesByParent]";
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, 0, 0, String.Empty, DataRowVersion.Current, null));
                cmd.Parameters.Add(new SqlParameter("@fieldID", SqlDbType.BigInt, 8));
                cmd.Parameters.Add(new SqlParameter("@accountID", SqlDbType.BigInt, 8));
                cmd.Parameters.Add(new SqlParameter("@parentLookupID", SqlDbType.BigInt, 8));
                poolGetLookupValuesByParent = new CommandPool("LookupValuesByParent", cmd);
            }
            using (PooledCommand cmd = poolGetLookupValuesByParent.GetCommand())
            {
                EntityIDDataSet ds = new EntityIDDataSet();
                // A negative parentLookupID is sent as SQL NULL: -1 becomes DBNull.Value, while 42
                // is sent as 42. The cast to object gives both branches of the conditional the
                // same type.
                CommandUtils.ExecuteQuery(cmd, ds.IDS, fieldID, accountID, (parentLookupID < 0 ? DBNull.Value : (object)parentLookupID));
                return ds;
            }
        }
        #endregion GetLookupValuesByParent

        //l.g.s.f
        #region GetLookupValuesByString
        private static CommandPool poolGetLookupValuesByString;
        /// <summary>
        /// Searches a field's lookup values by text and returns the matching IDs in a new
        /// EntityIDDataSet.
        /// </summary>
        public static EntityIDDataSet GetLookupValuesByString(long fieldID, long parentLookupID, string like, LookupValueSearchEnum searchType)
        {
            if (poolGetLookupValuesByString == null)
            {
                SqlCommand cmd = CustomSqlCommand();
                cmd.CommandText = "dbo.[LookupValuesByString]";
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, 0, 0, String.Empty, DataRowVersion.Current, null));
                cmd.Parameters.Add(new SqlParameter("@fieldID", SqlDbType.BigInt, 8));
                cmd.Parameters.Add(new SqlParameter("@parentLookupID", SqlDbType.BigInt, 8));
                // The search text is declared as NVarChar(255), so that is the width the procedure
                // receives.
                cmd.Parameters.Add(new SqlParameter("@likeString", SqlDbType.NVarChar, 255));
                cmd.Parameters.Add(new SqlParameter("@searchType", SqlDbType.Int, 4));
                poolGetLookupValuesByString = new CommandPool("LookupValuesByString", cmd);
            }
            using (PooledCommand cmd = poolGetLookupValuesByString.GetCommand())
            {
                EntityIDDataSet ds = new EntityIDDataSet();
                // The LookupValueSearchEnum value goes into the Int @searchType parameter. Unlike
                // GetLookupValuesByParent, a negative parentLookupID is passed through unchanged
                // here.
                CommandUtils.ExecuteQuery(cmd, ds.IDS, fieldID, parentLookupID, like, searchType);
                return ds;
            }
        }
        #endregion GetLookupValuesByString

        //s.m
        #region AddLookupValueMulti
        private static CommandPool poolAddLookupValueMulti;
        /// <summary>
        /// Adds several lookup values under one field and parent in a single call and returns the
        /// IDs the procedure hands back as rows.
        /// </summary>
        public static EntityIDDataSet AddLookupValueMulti(long fieldID, long parentLookupID, string[] lookupValues)
        {
            if (poolAddLookupValueMulti == null)
            {
                SqlCommand cmd = CustomSqlCommand();
                cmd.CommandText = "dbo.[LookupValuesAdd]";
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, 0, 0, String.Empty, DataRowVersion.Current, null));
                cmd.Parameters.Add(new SqlParameter("@fieldID", SqlDbType.BigInt, 8));
                cmd.Parameters.Add(new SqlParameter("@parentLookupID", SqlDbType.BigInt, 8));
                // NText has no length limit, so the flattened list of new values fits in this one
                // parameter however many strings there are.
                cmd.Parameters.Add(new SqlParameter("@lookupValues", SqlDbType.NText));
                poolAddLookupValueMulti = new CommandPool("LookupValuesAdd", cmd);
            }
            using (PooledCommand cmd = poolAddLookupValueMulti.GetCommand())
            {
                EntityIDDataSet ds = new EntityIDDataSet();
                // GetDBArray turns the string array into the single value that @lookupValues
                // carries. The returned dataset holds whatever ID rows the procedure selects.
                CommandUtils.ExecuteQuery(cmd, ds.IDS, fieldID, parentLookupID, DataUtil.GetDBArray(lookupValues));
                return ds;
            }
        }
        #endregion AddLookupValueMulti

        //s.s.e.m
        #region SetEnabledStateMulti
        private static CommandPool poolSetEnabledStateMulti;
        /// <summary>
        /// Switches the enabled flag on or off for a batch of lookup IDs in one call; nothing is
        /// returned.
        /// </summary>
        public static void SetEnabledStateMulti(long[] lookupIDs, bool on)
        {
            if (poolSetEnabledStateMulti == null)
            {
                SqlCommand cmd = CustomSqlCommand();
                cmd.CommandText = "dbo.[LookupValuesSetEnabledState]";
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, 0, 0, String.Empty, DataRowVersion.Current, null));
                // The size Int32.MaxValue makes this a VarChar(max), so the flattened ID list is
                // not cut off at a fixed width.
                cmd.Parameters.Add(new SqlParameter("@lookupIDs", SqlDbType.VarChar, Int32.MaxValue));
                cmd.Parameters.Add(new SqlParameter("@on", SqlDbType.Bit, 1));
                poolSetEnabledStateMulti = new CommandPool("LookupValuesSetEnabledState", cmd);
            }
            using (PooledCommand cmd = poolSetEnabledStateMulti.GetCommand())
            {
                CommandUtils.ExecuteNonQuery(cmd, DataUtil.GetDBArray(lookupIDs), on);
            }
        }
        #endregion SetEnabledStateMulti

        //s.v
        #region SetValues
        private static CommandPool poolSetLookupValue;
        /// <summary>
        /// Renames lookup values of a field in one batch; the ID array and the value array are
        /// flattened and sent as two separate text parameters.
        /// </summary>
        public static void SetValues(long fieldID, long[] lookupIDs, string[] values)
        {
            if (poolSetLookupValue == null)
            {
                SqlCommand cmd = CustomSqlCommand();
                cmd.CommandText = "dbo.[SetLookupValues]";
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, 0, 0, String.Empty, DataRowVersion.Current, null));
                cmd.Parameters.Add(new SqlParameter("@fieldID", SqlDbType.BigInt, 8));
                cmd.Parameters.Add(new SqlParameter("@lookupIDs", SqlDbType.Text));
                cmd.Parameters.Add(new SqlParameter("@values", SqlDbType.NText));
                poolSetLookupValue = new CommandPool("SetLookupValues", cmd);
            }
            using (PooledCommand cmd = poolSetLookupValue.GetCommand())
            {
                // Each array goes through its own GetDBArray call.
                CommandUtils.ExecuteNonQuery(cmd, fieldID, DataUtil.GetDBArray(lookupIDs), DataUtil.GetDBArray(values));
            }
        }
        #endregion SetValues

        //s.s.i
        #region SetSort
        private static CommandPool poolSetLookupSortIndex;
        /// <summary>
        /// Writes sort positions for a batch of lookup IDs of a field, sending the ID array and the
        /// int array as two flattened text values.
        /// </summary>
        public static void SetSort(long fieldID, long[] lookupIDs, int[] sort)
        {
            if (poolSetLookupSortIndex == null)
            {
                SqlCommand cmd = CustomSqlCommand();
                cmd.CommandText = "dbo.[SetLookupSortIndex]";
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, 0, 0, String.Empty, DataRowVersion.Current, null));
                cmd.Parameters.Add(new SqlParameter("@fieldID", SqlDbType.BigInt, 8));
                cmd.Parameters.Add(new SqlParameter("@lookupIDs", SqlDbType.Text));
                cmd.Parameters.Add(new SqlParameter("@sortIndexes", SqlDbType.Text));
                poolSetLookupSortIndex = new CommandPool("SetLookupSortIndex", cmd);
            }
            using (PooledCommand cmd = poolSetLookupSortIndex.GetCommand())
            {
                CommandUtils.ExecuteNonQuery(cmd, fieldID, DataUtil.GetDBArray(lookupIDs), DataUtil.GetDBArray(sort));
            }
        }
        #endregion SetSort

        #region SetDefaults
        private static CommandPool poolSetDefaults;
        /// <summary>
        /// Sets or clears the default mark on a batch of lookup IDs. The bool array is flattened
        /// the same way as the ID array.
        /// </summary>
        public static void SetDefaults(long[] lookupIDs, bool[] isDefault)
        {
            if (poolSetDefaults == null)
            {
                SqlCommand cmd = CustomSqlCommand();
                cmd.CommandText = "dbo.[LookupSetDefaults]";
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, 0, 0, String.Empty, DataRowVersion.Current, null));
                cmd.Parameters.Add(new SqlParameter("@lookupIDs", SqlDbType.Text));
                cmd.Parameters.Add(new SqlParameter("@isDefault", SqlDbType.Text));
                poolSetDefaults = new CommandPool("LookupSetDefaults", cmd);
            }
            using (PooledCommand cmd = poolSetDefaults.GetCommand())
            {
                CommandUtils.ExecuteNonQuery(cmd, DataUtil.GetDBArray(lookupIDs), DataUtil.GetDBArray(isDefault));
            }
        }
        #endregion SetDefaults

        #region CountDefaults
        private static CommandPool poolCountDefaults;
        /// <summary>
        /// Returns how many defaults a field has, taken from the procedure's integer return value
        /// rather than from an output parameter or a result set.
        /// </summary>
        public static int CountDefaults(long fieldID)
        {
            if (poolCountDefaults == null)
            {
                SqlCommand cmd = CustomSqlCommand();
                cmd.CommandText = "dbo.[LookupCountDefaults]";
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, 0, 0, String.Empty, DataRowVersion.Current, null));
                cmd.Parameters.Add(new SqlParameter("@fieldID", SqlDbType.BigInt, 8));
                poolCountDefaults = new CommandPool("LookupCountDefaults", cmd);
            }
            using (PooledCommand cmd = poolCountDefaults.GetCommand())
            {
                CommandUtils.ExecuteNonQuery(cmd, fieldID);

                object rv = cmd.Parameters["@RETURN_VALUE"].Value;
                // A null or DBNull return value becomes 0, so a call that yields no value counts
                // as no defaults.
                return (rv == null || rv == DBNull.Value ? 0 : (int)rv);
            }
        }
        #endregion CountDefaults

        #region GetFirstDefault
        private static CommandPool poolGetFirstDefault;
        public static long GetFirstDefault(long fieldID)
        {
            if (poolGetFirstDefault == null)
            {
                SqlCommand cmd = CustomSqlCommand();
                cmd.CommandText = "dbo.[LookupGetFirstDefault]";
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, 0, 0, String.Empty, DataRowVersion.Current, null));
                cmd.Parameters.Add(new SqlParameter("@fieldID", SqlDbType.BigInt, 8));
                // The output parameter is declared nullable, so the procedure may leave it as
                // NULL.
                cmd.Parameters.Add(new SqlParameter("@lookupID", SqlDbType.BigInt, 8, ParameterDirection.Output, true, 0, 0, String.Empty, DataRowVersion.Current, null));
                poolGetFirstDefault = new CommandPool("LookupGetFirstDefault", cmd);
            }
            using (PooledCommand cmd = poolGetFirstDefault.GetCommand())
            {
                CommandUtils.ExecuteNonQuery(cmd, fieldID);

                object idVal = cmd.Parameters["@lookupID"].Value;
                // NULL or DBNull maps to 0, so 0 means "no default found" to callers.
                return (idVal == null || idVal == DBNull.Value ? 0 : (long)idVal);
            }
        }
        #endregion GetFirstDefault
    }
}
