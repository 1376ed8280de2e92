/*
 * Runs the two usage-statistics procedures for a date range and department and returns each result
 * as a DataSet. Neither method uses a pool. Each one gets a fresh clone from CommandHelper's cache
 * through the enum overload and sets its parameters by name.
 */
using System;
using System.Data.SqlClient;
using System.Data;

namespace SelraNia.Server.Data
{
    class StatisticsCommands
    {
        public static DataSet UsageSystemOverall(DateTime fromDate, DateTime tillDate, string department)
        {
            // Both dates go through DataUtil.VerifyDate before any command is built.
            DataUtil.VerifyDate(fromDate);
            DataUtil.VerifyDate(tillDate);

            DataSet dataTable = new DataSet();

            // The enum overload returns a clone, so setting values here does not change the cached
            // command.
            SqlCommand command = CommandHelper.GetCommand(StoredProcedure.UsageSystemOverall);
            command.Parameters["@fromdate"].Value = fromDate;
            command.Parameters["@tilldate"].Value = tillDate;
            command.Parameters["@department"].Value = department;
            CommandUtils.ExecuteQuery(command, dataTable);
            return dataTable;
        }

        public static DataSet UsageSystemPerUser(DateTime fromDate, DateTime tillDate, string department)
        {
            DataUtil.VerifyDate(fromDate);
            DataUtil.VerifyDate(tillDate);

            DataSet dataTable = new DataSet();

            SqlCommand command = CommandHelper.GetCommand(StoredProcedure.UsageSystemPerUser);
            command.Parameters["@fromdate"].Value = fromDate;
            command.Parameters["@tilldate"].Value = tillDate;
            command.Parameters["@department"].Value = department;
            CommandUtils.ExecuteQuery(command, dataTable);
            return dataTable;
        }
    }
}
