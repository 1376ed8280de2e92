/*
 * Records usage of features and reads it back for reporting. LogFeatureUsage writes one entry
 * through a pooled command whose parameters are declared by hand. GetFeatureUsage and
 * GetFeatureUsageTotal return raw DataTables through pools built from procedure metadata by
 * CommandHelper. GetFeatureUsageItems calls GetFeatureUsage again with extra filters on a separate
 * command that is not pooled. It turns each row into a FeatureUsageItem and replaces missing or
 * non-text columns with empty strings.
 */
using System;
using SelraNia.Common.Logging;
using System.Data.SqlClient;
using System.Data;
using System.Collections.Generic;
using SelraNia.Shared.Web.Common.Entities;

namespace SelraNia.Server.Data
{
    /// <summary>
    /// Contains static methods for acces to feature commands.
    /// </summary>
    public class FeatureCommands : BaseCommands
    {
        /// <summary>
        /// Created on the first LogFeatureUsage call and shared by all later calls.
        /// </summary>
        private static CommandPool poolLogFeatureUsage;
        /// <summary>
        /// Logs the feature usage information.
        /// </summary>
        /// <param name="info">The feature info.</param>
        public static void LogFeatureUsage(FeatureInfo info)
        {
            // Unpacks a FeatureInfo into the detailed overload.
            LogFeatureUsage(info.Code, info.PrincipalID, info.ClientVersionID, info.ServerVersionID, 
                info.UsageDate, info.Details, info.Data);
        }

        public static void LogFeatureUsage(FeatureCode featureCode, long principalID, long clientVersionID,
            long serverVersionID, DateTime usageDate, string details, string data)
        {
            if (poolLogFeatureUsage == null)
            {
                SqlCommand command = CustomSqlCommand();
                command.CommandText = "dbo.[LogFeatureUsage]";
                command.CommandType = CommandType.StoredProcedure;
                command.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, ((byte)(0)), ((byte)(0)), String.Empty, DataRowVersion.Current, null));
                command.Parameters.Add(new SqlParameter("@FeatureCode", SqlDbType.Int, 4));
                command.Parameters.Add(new SqlParameter("@PrincipalID", SqlDbType.BigInt, 8));
                command.Parameters.Add(new SqlParameter("@ServerVersionID", SqlDbType.BigInt, 8));
                command.Parameters.Add(new SqlParameter("@ClientVersionID", SqlDbType.BigInt, 8));
                command.Parameters.Add(new SqlParameter("@UsageDate", SqlDbType.DateTime, 8));
                command.Parameters.Add(new SqlParameter("@Details", SqlDbType.NVarChar, 100));
                // @Data is declared with the largest nvarchar size, so it can hold long payloads,
                // while @Details is limited to 100 characters.
                command.Parameters.Add(new SqlParameter("@Data", SqlDbType.NVarChar, 1073741823));
                poolLogFeatureUsage = new CommandPool("LogFeatureUsage", command);
            }
            using (PooledCommand command = poolLogFeatureUsage.GetCommand())
            {
                // The values follow the declared parameter order, in which the server version
                // comes before the client version. This is the reverse of the method's arguments,
                // so keep the two lists in step when changing either one.
                CommandUtils.ExecuteNonQuery(command, featureCode, principalID, serverVersionID, clientVersionID, usageDate, details, data);
            }
        }
        private static CommandPool poolGetFeatureUsage;
        /// <summary>
        /// Gets the feature usage information.
        /// </summary>
        /// <returns>A list of user feature usage entries.</returns>
        public static DataTable GetFeatureUsage()
        {
            // Passing null asks for usage without a feature filter.
            return GetFeatureUsage(null);
        }

        /// <summary>
        /// Gets the feature usage information.
        /// </summary>
        /// <returns>A list of user feature usage entries.</returns>
        public static DataTable GetFeatureUsage(FeatureCode? featureCode)
        {
            if (poolGetFeatureUsage == null)
            {
                SqlCommand command = CommandHelper.GetCommand("GetFeatureUsage");
                poolGetFeatureUsage = new CommandPool("GetFeatureUsage", command);
            }
            DataTable dataTable = new DataTable();
            // A feature code of Invalid returns an empty table without querying the database. A
            // null code is not equal to Invalid, so it still runs the query.
            if (featureCode == FeatureCode.Invalid) return dataTable;
            using (PooledCommand command = poolGetFeatureUsage.GetCommand())
            {
                CommandUtils.ExecuteQuery(command, dataTable, featureCode);
            }
            return dataTable;
        }

        /// <summary>
        /// Uses a fresh command that the using block disposes, not a pool, because it sends the
        /// additional department, subdomain and date-range filters.
        /// </summary>
        public static List<FeatureUsageItem> GetFeatureUsageItems(int? featureCode, string department, long? subDomainID, DateTime? fromDate, DateTime? tillDate)
        {
            using (SqlCommand command = CustomSqlCommand())
            {
                command.CommandText = "dbo.[GetFeatureUsage]";
                command.CommandType = CommandType.StoredProcedure;
                command.Parameters.Add(new System.Data.SqlClient.SqlParameter("@featureCode", System.Data.SqlDbType.Int, 4));
                command.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Department", System.Data.SqlDbType.NVarChar, 255));
                command.Parameters.Add(new System.Data.SqlClient.SqlParameter("@subDomainID", System.Data.SqlDbType.BigInt, 8));
                command.Parameters.Add(new System.Data.SqlClient.SqlParameter("@fromDate", System.Data.SqlDbType.DateTime, 8));
                command.Parameters.Add(new System.Data.SqlClient.SqlParameter("@tillDate", System.Data.SqlDbType.DateTime, 8));

                // Each nullable argument is assigned to its parameter exactly as given.
                command.Parameters["@featureCode"].Value = featureCode;
                command.Parameters["@department"].Value = department;
                command.Parameters["@subDomainID"].Value = subDomainID;
                command.Parameters["@fromDate"].Value = fromDate;
                command.Parameters["@tillDate"].Value = tillDate;

                DataTable dt = new DataTable();
                CommandUtils.ExecuteQuery(command, dt);

                // The rows are filled into an array of the same length and then copied into the
                // returned list, so the list keeps the row order of the query result.
                var list = new FeatureUsageItem[dt.Rows.Count];
                for (var i = 0; i < dt.Rows.Count; i++)
                {
                    list[i] = new FeatureUsageItem();
                    string subDomain = "";
                    // Any value that is not a string, including DBNull, becomes an empty string.
                    // The same rule applies to every text column below.
                    if (dt.Rows[i]["SubDomains"] is string) subDomain = (string)dt.Rows[i]["SubDomains"];
                    list[i].SubDomains = subDomain;

                    string department1 = "";
                    if (dt.Rows[i]["Department"] is string) department1 = (string)dt.Rows[i]["Department"];
                    list[i].Department = department1;
                    
                    string featureCodeDesc = "";
                    if (dt.Rows[i]["FeatureCodeDesc"] is string) featureCodeDesc = (string)dt.Rows[i]["FeatureCodeDesc"];
                    list[i].FeatureCodeDesc = featureCodeDesc;
                    
                    string principalName = "";
                    if (dt.Rows[i]["PrincipalName"] is string) principalName = (string)dt.Rows[i]["PrincipalName"];
                    list[i].PrincipalName = principalName;

                    string cv = "";
                    if (dt.Rows[i]["ClientVersion"] is string) cv = (string)dt.Rows[i]["ClientVersion"];
                    list[i].ClientVersion = cv;
                    
                    string sv = "";
                    if (dt.Rows[i]["ServerVersion"] is string) sv = (string)dt.Rows[i]["ServerVersion"];
                    list[i].ServerVersion = sv;
                    
                    // When UsageDate is not a DateTime, it keeps whatever default FeatureUsageItem
                    // gives it.
                    if (dt.Rows[i]["UsageDate"] is DateTime) list[i].UsageDate = (DateTime)dt.Rows[i]["UsageDate"];

                    string details = "";
                    if (dt.Rows[i]["Details"] is string) details = (string)dt.Rows[i]["Details"];
                    list[i].Details = details;

                    string data = "";
                    if (dt.Rows[i]["Data"] is string) data = (string)dt.Rows[i]["Data"];
                    list[i].Data = data;
                }
                return new List<FeatureUsageItem>(list);
            }
        }

        private static CommandPool poolGetFeatureUsageTotal;
        /// <summary>
        /// Returns the totals table from GetFeatureUsageTotal. The pool is built from that
        /// procedure's metadata on the first call.
        /// </summary>
        public static DataTable GetFeatureUsageTotal()
        {
            if (poolGetFeatureUsageTotal == null)
            {
                SqlCommand command = CommandHelper.GetCommand("GetFeatureUsageTotal");
                poolGetFeatureUsageTotal = new CommandPool("GetFeatureUsageTotal", command);
            }
            DataTable dataTable = new DataTable();
            using (PooledCommand command = poolGetFeatureUsageTotal.GetCommand())
            {
                CommandUtils.ExecuteQuery(command, dataTable);
            }
            return dataTable;
        }
    }
}
