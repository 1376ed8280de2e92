/*
 * Runs a cross-view report when the scheduler fires it. GetData stores Report as JSON and
 * ConditionsString as given. LoadData parses both keys back, into Report and Conditions, and uses
 * "{}" when a key is absent. Execute initializes the server, raises the application-administrator
 * flag and asks ReportsModal to execute the report with the loaded Report and Conditions. Whatever
 * the outcome inside the inner try, the scheduled entry is then removed for this user and job
 * name. The run text always goes to AddLog.
 */
using System;
using System.Text;
using System.Runtime.Serialization;
using System.Collections;
using System.Collections.Generic;

using SelraNia.Shared.Web.Common.Helpers;
using SelraNia.Shared.JobScheduler;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Entities.Reports;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using SelraNia.Server.HttpHandlers.Dashboard;
using SelraNia.Common.Logging;
using SelraNia.Shared.Web.Common.Entities.Views;

namespace SelraNia.Server.Jobs
{
    [DataContract]
    public class ScheduledCrossViewReportJob : ServerJob
    {
        /// <summary>
        /// Dictionary keys shared by GetData and LoadData. The Conditions key is written from
        /// ConditionsString but read back into Conditions.
        /// </summary>
        protected const string REPORT = "Report";
        protected const string CONDITIONS = "Conditions";

        #region Public Properties

        [DataMember]
        public CrossViewReport Report { get; set; }
        
        [DataMember]
        public Dictionary<string, List<ConditionBase>> Conditions { get; set; }

        [DataMember]
        public string ConditionsString { get; set; }

        #endregion

        public ScheduledCrossViewReportJob() : base(JobNameEnum.ScheduledReport)
        {
            EntityName = "ScheduledCrossViewReport";
        }
        
        public ScheduledCrossViewReportJob(long userId, long delegateId, long entityId)
            : base(userId, delegateId, entityId, JobNameEnum.ScheduledReport)
        {
            EntityName = "ScheduledCrossViewReport";
        }

        protected override SelraNia.Shared.JobScheduler.CJob CreateBlankCJob()
        {
            // This job type provides no blank counterpart and returns null.
            return null;
        }

        public override IDictionary GetData()
        {
            IDictionary dictionary = base.GetData();

            dictionary.Add(REPORT, JSONHelper.ToJSONReadOnly(Report));
            dictionary.Add(CONDITIONS, ConditionsString);
            return dictionary;
        }

        /// <summary>
        /// Returns defaultValue when the key is absent. A non-string value becomes null through the
        /// as cast before GetValue is given the same default.
        /// </summary>
        private string ReadValueFromDictionary(IDictionary data, string key, string defaultValue)
        {
            string str = defaultValue;

            if (data.Contains(key))
            {
                str = (data[key] as string).GetValue(defaultValue);
            }

            return str;
        }

        protected override void LoadData(IDictionary data)
        {
            base.LoadData(data);

            // "{}" is used when the stored entry is missing, so a missing entry is parsed as an
            // empty JSON object.
            Report = JSONHelper.ToObject<CrossViewReport>(ReadValueFromDictionary(data, REPORT, "{}"));
            Conditions = JSONHelper.ToObject<Dictionary<string, List<ConditionBase>>>(ReadValueFromDictionary(data, CONDITIONS, "{}"));
        }

        public override bool Execute(string JobName, IDictionary data, DateTime? NextFierTimeUTC)
        {
            StringBuilder sb = new StringBuilder();
            bool success = false;

            try
            {
                Log.GetLog().Debug("Create Scheduled Cross view report started.");

                InitServer();

                // The flag is set before the _initError check, so it is already raised when an
                // init failure returns false.
                SelraNia.Server.Data.Dashboard.BusinessLogic.PrincipalInfo.IsApplicationAdministrator = true;
                
                if (_initError != null)
                {
                    sb.AppendFormat("Scheduled Report init error: {0}", _initError);
                    
                    Log.GetLog().Error("Scheduled Report init error", _initError);
                    return false;
                }

                try
                {
                    // Uses the Report and Conditions filled by LoadData. A successful call sets
                    // success and returns true.
                    SelraNia.Server.Data.Dashboard.WebModal.ReportsModal.ExecuteCrossViewReport(UserId, CreatorId, EntityId, Report, Conditions);                    
                    
                    sb.AppendFormat("Scheduled Report sent for user id {0} and entity id {1}", UserId, EntityId);
                    success = true;
                    
                    return true;
                }
                catch (Exception ex)
                {
                    sb.AppendFormat("Error while trying to create a Scheduled Report {0}, error:  {1}", JobName, ex.ToString());
                    
                    Log.ServerLog.Error("Error while trying to create a Scheduled Report (" + JobName + ")", ex);

                    // A LogicException whose message equals the empty-report resource string
                    // returns false without an alert email. Other errors, including other
                    // LogicExceptions, fall through to the email.
                    if (ex is SelraNia.Common.Logging.LogicException)
                    {
                        SelraNia.Common.Logging.Log.ServerLog.Error(ex.Message);
                        if (ex.Message == SelraNia.Server.Common.Resources.Strings.TheReportIsEmpty)
                        {
                            return false;
                        }
                    }

                    // A failure to send the email is only logged, so it cannot reach the outer
                    // catch.
                    try
                    {
                        SendErrorEmail(JobName, string.Empty, ex);
                    }
                    catch (Exception ex2)
                    {
                        SelraNia.Common.Logging.Log.ServerLog.Error("Error while trying to send the error alert email.", ex2);
                    }
                }
                finally
                {
                    // This finally runs after success, after failure and after the empty-report
                    // return, so the scheduled entry is removed every time the inner try is
                    // entered.
                    SelraNia.Server.Data.Dashboard.WebModal.ReportsModal.RemoveScheduledCrossViewReport(UserId, JobName);
                    SelraNia.Common.Logging.Log.ServerLog.Debug("Create Scheduled Report ended.");
                }
            }
            catch (Exception loopEx)
            {
                // Catches failures from InitServer or logging outside the inner try. These are
                // recorded only in the run text.
                sb.AppendFormat("Error while trying to create a Scheduled Report (2): {0}", loopEx);
            }
            finally
            {
                AddLog(JobName, success, sb.ToString());
            }

            // Reached only after a handled failure in either catch.
            return false;
        }
    }
}
