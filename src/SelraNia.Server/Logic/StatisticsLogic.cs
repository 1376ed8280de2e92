/*
 * Entry points for overall and per-user usage statistics. Each one validates the dates, fetches a
 * DataSet from StatisticsCommands and records the request together with its full result as a
 * feature-usage entry. The shorter overloads default the end date to today and the department to
 * null.
 */
using System;
using System.Data;
using System.Web.Caching;
using SelraNia.Server.Data;
using SelraNia.Shared.Web.Common.Helpers;

namespace SelraNia.Server.Logic
{
    public class StatisticsLogic
    {
        public static DataSet UsageSystemOverall(DateTime fromDate)
        {
            return UsageSystemOverall(fromDate, DateTime.Today);
        }       

        public static DataSet UsageSystemOverall(DateTime fromDate, DateTime tillDate)
        {
            return UsageSystemOverall(fromDate, tillDate, null);                      
        }

        /// <summary>
        /// Only DateTime.MinValue is rejected for either date; the order of the two dates is not
        /// compared here.
        /// </summary>
        public static DataSet UsageSystemOverall(DateTime fromDate, DateTime tillDate, string department)
        {
            if (fromDate == DateTime.MinValue)
            {
                throw new ArgumentException("Wrong value.", "fromDate");
            }

            if (tillDate == DateTime.MinValue)
            {
                throw new ArgumentException("Wrong value.", "tillDate");
            }
            var dataSet = StatisticsCommands.UsageSystemOverall(fromDate, tillDate, department);
            // The log entry embeds the entire result serialized as JSON next to the parameters, so
            // its size grows with the returned data.
            FeatureLogic.Instance.LogFeatureUsage(SelraNia.Common.Logging.FeatureCode.Statistics_UsageSystemOverall, 0,
                string.Format("From date: {0}, To date: {1}, Department: {2}, Result: {3}", fromDate, tillDate, department, JSONHelper.ToJSON(dataSet)));
            return dataSet;
        }

        public static DataSet UsageSystemPerUser(DateTime fromDate)
        {
            return UsageSystemPerUser(fromDate, DateTime.Today);
        }

        public static DataSet UsageSystemPerUser(DateTime fromDate, DateTime tillDate)
        {
            return UsageSystemPerUser(fromDate, tillDate, null);            
        }

        /// <summary>
        /// Same validation and logging as the overall query, but the data comes from the per-user
        /// command and is logged under the per-user feature code.
        /// </summary>
        public static DataSet UsageSystemPerUser(DateTime fromDate, DateTime tillDate, string department)
        {
            if (fromDate == DateTime.MinValue)
            {
                throw new ArgumentException("Wrong value.", "fromDate");
            }

            if (tillDate == DateTime.MinValue)
            {
                throw new ArgumentException("Wrong value.", "tillDate");
            }

            var dataSet = StatisticsCommands.UsageSystemPerUser(fromDate, tillDate, department);
            FeatureLogic.Instance.LogFeatureUsage(SelraNia.Common.Logging.FeatureCode.Statistics_UsageSystemPerUser, 0,
                string.Format("From date: {0}, To date: {1}, Department: {2}, Result: {3}", fromDate, tillDate, department, JSONHelper.ToJSON(dataSet)));
            return dataSet;
        }      
    }
}
