/*
 * Sends a saved report when the scheduler fires it. Recipients, format, target type and path are
 * kept in the job dictionary: GetData writes lists and the unique id as JSON and other values as
 * text, and LoadData reads each key back with a default. Execute checks the creator's reporting
 * license. It may drop recipient users who are on holiday, looks up a stored signature for subject
 * and message, then calls ReportsModal.SendReport. Every run's text goes to AddLog, and most
 * unexpected errors also trigger an alert email.
 */
using System;
using System.Text;
using System.Runtime.Serialization;
using System.Data;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using SelraNia.Server.Common.Resources;

using SelraNia.Shared.Web.Common.Helpers;
using SelraNia.Shared.JobScheduler;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Entities.Reports;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using SelraNia.Server.HttpHandlers.Dashboard;
using SelraNia.Common.Logging;
using SelraNia.Common.Config;
using SelraNia.Server.Data.Dashboard;

namespace SelraNia.Server.Jobs
{
    [DataContract]
    public class ScheduledReportJob : ServerJob
    {
        /// <summary>
        /// Dictionary keys shared by GetData and LoadData. Renaming one stops existing stored jobs
        /// from loading that value and makes them fall back to its default.
        /// </summary>
        protected const string FORMAT_KEY_NAME = "Format";
        protected const string USER_IDS_TO_SEND_KEY_NAME = "UserIdsToSend";
        protected const string EMAILS_TO_SEND = "EmailsToSend";
        protected const string REPORT_DELEGATES_IDS = "ReportDelegatesIDs";
        protected const string SEND_REPORT_TO_TASK_RECIPIENTS = "SendReportToTaskRecipients";

        protected const string USER_NAMES_TO_SEND = "UserNamesToSend";

        protected const string REPORT_DELEGATES_NAMES = "ReportDelegatesNames";
        
        protected const string REPORT_IDENTIFY_UNIQUE = "ReportIdentifyUnique";

        protected const string SEND_REPORT_TO_TASK_RECIPIENTS_TYPE = "SendReportToTaskRecipientsType";

        protected const string PATH = "Path";


        #region Public Properties

        [DataMember]
        public ExportFormat Format { get; set; }
        
        [DataMember]
        public List<long> UserIdsToSend { get; set; }

        [DataMember]
        public List<string> UserNamesToSend { get; set; }

        [DataMember]
        public List<string> EmailsToSend { get; set; }

        [DataMember]
        public List<long> ReportDelegatesIDs { get; set; }

        [DataMember]
        public List<string> ReportDelegatesNames { get; set; }

        [DataMember]
        public bool SendReportToTaskRecipients { get; set; }

        [DataMember]
        public string PrecedentText { get; set; }

        [DataMember]
        public long ReportIdentifyUnique { get; set; }

        [DataMember]
        public string SendReportToTaskRecipientsType { get; set; }

        /// <summary>
        /// Defaults to an empty string so GetData can store it even when it was never set.
        /// </summary>
        [DataMember]
        public string Path { get; set; } = "";
        #endregion

        public ScheduledReportJob() : base(JobNameEnum.ScheduledReport)
        {
            EntityName = "ScheduledReport";
        }

        public ScheduledReportJob(long userId, long delegateId, long entityId)
            : base(userId, delegateId, entityId, JobNameEnum.ScheduledReport)
        {
            EntityName = "ScheduledReport";
        }

        protected override SelraNia.Shared.JobScheduler.CJob CreateBlankCJob()
        {
            // This job type provides no blank counterpart and returns null.
            return null;
        }

        public override IDictionary GetData()
        {
            IDictionary dictionary = base.GetData();

            // Stored as the enum's name. LoadData maps only the text "PDF" to PDF, so any other
            // stored name reads back as EXCEL.
            dictionary.Add(FORMAT_KEY_NAME, Format.ToString());
            dictionary.Add(USER_IDS_TO_SEND_KEY_NAME, JSONHelper.ToJSONReadOnly(UserIdsToSend));
            dictionary.Add(EMAILS_TO_SEND, JSONHelper.ToJSONReadOnly(EmailsToSend));
            dictionary.Add(REPORT_DELEGATES_IDS, JSONHelper.ToJSONReadOnly(ReportDelegatesIDs));
            // Written with bool.ToString, which gives "True" or "False", and read back with
            // bool.Parse.
            dictionary.Add(SEND_REPORT_TO_TASK_RECIPIENTS, SendReportToTaskRecipients.ToString());
            dictionary.Add(USER_NAMES_TO_SEND, JSONHelper.ToJSONReadOnly(UserNamesToSend));
            dictionary.Add(REPORT_DELEGATES_NAMES, JSONHelper.ToJSONReadOnly(ReportDelegatesNames));
            // The id is stored as JSON and read back with long.Parse, which accepts a plain number
            // such as 5.
            dictionary.Add(REPORT_IDENTIFY_UNIQUE, JSONHelper.ToJSONReadOnly(ReportIdentifyUnique));
            dictionary.Add(SEND_REPORT_TO_TASK_RECIPIENTS_TYPE, SendReportToTaskRecipientsType.ToString());
            dictionary.Add(PATH, Path);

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

            // A missing key gives "Excel", which is not "PDF", so the result is EXCEL.
            Format = ReadValueFromDictionary(data, FORMAT_KEY_NAME, "Excel") == "PDF" ? ExportFormat.PDF : ExportFormat.EXCEL;
            // Missing list keys default to "[]", so the lists load as empty rather than null. That
            // lets Execute call Count on them.
            UserIdsToSend = JSONHelper.ToObject<List<long>>(ReadValueFromDictionary(data, USER_IDS_TO_SEND_KEY_NAME, "[]"));
            EmailsToSend = JSONHelper.ToObject<List<string>>(ReadValueFromDictionary(data, EMAILS_TO_SEND, "[]"));
            ReportDelegatesIDs = JSONHelper.ToObject<List<long>>(ReadValueFromDictionary(data, REPORT_DELEGATES_IDS, "[]"));
            SendReportToTaskRecipients = bool.Parse(ReadValueFromDictionary(data, SEND_REPORT_TO_TASK_RECIPIENTS, Boolean.FalseString));
            UserNamesToSend = JSONHelper.ToObject<List<string>>(ReadValueFromDictionary(data, USER_NAMES_TO_SEND, "[]"));
            ReportDelegatesNames = JSONHelper.ToObject<List<string>>(ReadValueFromDictionary(data, REPORT_DELEGATES_NAMES, "[]"));

            // A missing key gives 1. long.Parse throws on text that is not a number.
            ReportIdentifyUnique = long.Parse(ReadValueFromDictionary(data, REPORT_IDENTIFY_UNIQUE, "1"));
            // A missing key gives "TO" as the target type.
            SendReportToTaskRecipientsType = ReadValueFromDictionary(data, SEND_REPORT_TO_TASK_RECIPIENTS_TYPE, "TO");
            Path = ReadValueFromDictionary(data, PATH, "");
        }

        public override bool Execute(string JobName, IDictionary data, DateTime? NextFierTimeUTC)
        {
            StringBuilder sb = new StringBuilder();
            bool success = false;
            
            try
            {
                Log.GetLog().Debug("Create Scheduled Report started.");
                
                InitServer();

                // The flag is raised before the _initError check, so it is already set when an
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
                    // The license is checked for CreatorId, not UserId. The LicenseException
                    // thrown here is caught below, logged and reported by alert email.
                    if (!DashboardModal.Modal.IsLicenseReporting(CreatorId))
                    {
                        sb.AppendFormat("No reporting license for user: {0}", CreatorId);
                        
                        Log.ServerLog.Error("No reporting license for user " + CreatorId);
                        throw new System.ComponentModel.LicenseException(GetType(), this, Strings.NoReportingLicense);
                    }
                    // The holiday filter applies only to UserIdsToSend. Emails, delegates and task
                    // recipients are not checked.
                    bool sendOnHolidays = Server.Data.Dashboard.SettingsModal.Modal.GetServerSettings("SendRecurrenceOnHoliday", true);
                    if (!sendOnHolidays)
                    {
                        SelraNia.Server.Logic.TaskLogic _taskLogic = (SelraNia.Server.Logic.TaskLogic)GlobalSettings.Logic.TaskLogic;
                        bool itemOnHoliday = false;
                        // The loop runs over an array copy because UserIdsToSend is changed inside
                        // it, and changing a List during foreach over it would throw.
                        long[] userIDs = UserIdsToSend.ToArray();
                        bool useTime = DashboardModal.Modal.UseDateTime();
                        string strOut= string.Empty;
                        // One timestamp is used for every user, so all of them are checked against
                        // the same moment.
                        DateTime dt = System.DateTime.Now;

                        foreach (var uId in userIDs)
                        {
                            long[] uIds = new long[] { uId };

                            // Each user is checked alone. itemOnHoliday, passed by ref, is what
                            // decides the removal below.
                            var tmpD = _taskLogic.GetNewDueDateForTask(dt, uIds, true, true, useTime, ref itemOnHoliday, ref strOut);

                            if (itemOnHoliday)
                            {
                                sb.AppendLine(string.Format("Action item of type {0} will not send on a holiday, user id {1}", EntityId, CreatorId));
                                
                                SelraNia.Common.Logging.Log.ServerLog.Debug("Action item of type " + EntityId + " will not send on a holiday, user id" + uId);
                                
                                // The flag is reset so the next user starts unflagged.
                                itemOnHoliday = false;
                                UserIdsToSend.Remove(uId);
                            }
                        }

                        // When the filter leaves no target of any kind, the run counts as a
                        // success without sending. For example, one user id on holiday with no
                        // emails, no delegates and task recipients off returns true.
                        if (UserIdsToSend.Count == 0 && EmailsToSend.Count == 0 && ReportDelegatesIDs.Count == 0 && !SendReportToTaskRecipients)
                        {
                            sb.AppendLine("No users to send");
                            
                            success = true;
                            return true;
                        }
                    }

                    string subject = null;
                    string message = null;

                    var connection = Data.Dashboard.WebModal.Modal.GetDB(false);

                    // Looks up the stored signature by owner, report id and ReportIdentifyUnique.
                    // The first match supplies message and subject; with no match both stay null.
                    var reps = connection.FetchWhere<ABReportSignature>(rs => rs.PrincipalID == UserId && rs.reportID == EntityId && rs.ReportIdentifyUnique == ReportIdentifyUnique);

                    if (reps.LongCount() > 0)
                    {
                        message = reps[0].PrecedentText;
                        subject = reps[0].Subject;
                    }
                    
                    // Sends to the possibly filtered UserIdsToSend, along with the other targets
                    // loaded by LoadData.
                    SelraNia.Server.Data.Dashboard.WebModal.ReportsModal.SendReport(UserId, CreatorId, EntityId, UserIdsToSend, EmailsToSend, ReportDelegatesIDs,
                        SendReportToTaskRecipients, Format, 
                        SendReportToTaskRecipientsType, 
                        false, subject,message,Path);
                    
                    sb.AppendLine(string.Format("Report sent successfully for user {0} and entity id {1}", UserId, EntityId));
                    success = true;
                    
                    return true;
                }
                catch (Exception ex)
                {
                    sb.AppendFormat("Error while trying to create a Scheduled Report: {0}", ex);
                    
                    SelraNia.Common.Logging.Log.ServerLog.Error("Error while trying to create a Scheduled Report (" + JobName + ")", ex);

                    if (ex is LogicException)
                    {
                        SelraNia.Common.Logging.Log.ServerLog.Error(ex.Message);
                        // An empty-report LogicException returns false without an alert email.
                        // Other errors fall through to the email.
                        if (ex.Message == Strings.TheReportIsEmpty)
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
                    SelraNia.Common.Logging.Log.ServerLog.Debug("Create Scheduled Report ended.");
                }
            }
            catch (Exception loopEx)
            {
                // Catches failures outside the inner try, such as from InitServer. These are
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
