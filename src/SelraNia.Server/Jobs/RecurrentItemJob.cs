/*
 * Creates a new document each time the job fires, built from a document snapshot stored as XML in
 * ItemData. WriteItemData fills ItemData from a CDocDataSet and ReadItemData parses it back.
 * GetData and LoadData carry ItemData through the scheduler's job dictionary. Execute initializes
 * the server, switches the thread session to the job's user and hands the parsed snapshot to
 * CreateItem. CreateItem moves the dates to now while keeping the original span, sets reminders,
 * may drop assignees who are on holiday, replaces numerator bookmarks and creates the document.
 * Each run's outcome text is passed to AddLog, including early returns.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.Serialization;
using System.Data;
using SelraNia.Server.Calculations;
using System.Collections;
using SelraNia.Shared.Web.Common.Entities.Enums;


using SelraNia.Shared.Web.Common.Entities.Views;
using SelraNia.Shared.Web.Common.Helpers;
using SelraNia.Common;
using SelraNia.Common.Logging;
using SelraNia.Common.Config;
using SelraNia.Common.Helpers;

using SelraNia.Server.Common.Helpers;
using SelraNia.Shared.Web.Common.Entities.Templates;
using SelraNia.Shared.Web.Common.Converters;
using SelraNia.Shared.JobScheduler;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Common.Types;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Common.ClientDataSets;

namespace SelraNia.Server.Jobs
{
    [DataContract]
    public class RecurrentItemJob : ServerJob
    {
        /// <summary>
        /// Dictionary key for ItemData. GetData writes under it and LoadData reads under it, so
        /// both must use the same name.
        /// </summary>
        protected const string ITEM_DATA_KEY_NAME = "ItemData";

        public string ItemData { get; set; }

        public RecurrentItemJob() : base(JobNameEnum.RecurrentItem)
        {
            EntityName = "RecurrentItem";
        }

        public RecurrentItemJob(long userId, long delegateId, long entityId)
            : base(userId, delegateId, entityId, JobNameEnum.RecurrentItem)
        {
            EntityName = "RecurrentItem";
        }

        protected override void LoadData(IDictionary data)
        {
            // The base fields are loaded first, then the job-specific value under the ItemData
            // key.
            base.LoadData(data);

            ItemData = ReadValueAsString(data, ITEM_DATA_KEY_NAME);
        }

        public override IDictionary GetData()
        {
            // The base entries come first and ItemData is added on top. Add is used rather than
            // the indexer, so a dictionary that already holds the key can reject it.
            IDictionary dictionary = base.GetData();

            dictionary.Add(ITEM_DATA_KEY_NAME, ItemData);
            return dictionary;
        }

        protected override SelraNia.Shared.JobScheduler.CJob CreateBlankCJob()
        {           
        	// Gives the scheduler a CRecurrentItemJob as the blank counterpart of this job type.
        	return new CRecurrentItemJob();
        }

        /// <summary>
        /// Returns true only when CreateItem yields a positive document id. An init error, any
        /// exception or an id of zero or less gives false. The outer finally passes sb and success
        /// to AddLog, so every return path, including the early init-error return, is logged.
        /// </summary>
        public override bool Execute(string JobName, IDictionary jobData, DateTime? NextFierTimeUTC)
        {
            StringBuilder sb = new StringBuilder();
            bool success = false;
            
            try
            {
            	Log.GetLog().Debug("Create recurrent item started.");
            
                // Init problems are read from _initError right after this call. A non-null value
                // ends the run with false before any document work.
                InitServer();

            	if (_initError != null)
            	{
            		sb.AppendFormat("Recurrent item init error: {0}", _initError);
            		
                    Log.GetLog().Error("Recurrent item init error", _initError);
            		return false;
            	}

                // Declared outside the inner try so the catch can build the alert subject from it.
                // It is still null if the failure happened before or inside ReadItemData.
                CDocDataSet data = null;

            	try
            	{
                    // The session is set to the job's user before the snapshot is read, so the
                    // document logic that follows runs in that user's session.
                    CommonSessionInfo.SetThreadSession(new CommonSessionInfo(UserId));

                    data = ReadItemData();
                    long docID = CreateItem(data);
                    
                    sb.AppendFormat("Recurrent item created. Item id {0}", docID);
                    // success feeds AddLog in the outer finally, and the return value mirrors it.
                    // An id of 0 counts as a failure even though no exception was thrown.
                    success = docID > 0;
                    
                    return docID > 0;
            	}
            	catch (Exception ex)
            	{
            		sb.AppendFormat("Error while trying to create a recurrent item {0}, error: {1}", JobName, ex.ToString());
            		
                    Log.GetLog().Error("Error while trying to create a recurrent item (" + JobName + ")", ex);

                    // A failure while sending the alert is only logged here, so it never reaches
                    // the outer catch or changes the result.
                    try
                    {
                        // The subject is "<DocID> - <Subject>" from the snapshot. It is the
                        // literal "NULL" when the snapshot was never read or has no primary
                        // document.
                        string subject = (data != null && data.PrimaryDoc != null) ? data.PrimaryDoc.DocID + " - " + data.PrimaryDoc.Subject : "NULL";
                        
                        SendErrorEmail(JobName, subject, ex);
                    }
                    catch (Exception ex2)
                    {
                        Log.GetLog().Error("Error while trying to send the error alert email.", ex2);
                    }
            	}
            	finally
            	{                    
                	Log.GetLog().Debug("Create recurrent item ended.");
            	}
            }
            catch(Exception ex)
            {
                // Catches failures outside the inner try. Those are only appended to the run log,
                // not emailed.
                sb.AppendFormat("Error while trying to create a recurrent item (2): {0}", ex);
            }
            finally
            {
                AddLog(JobName, success, sb.ToString());
            }

            // Reached after the inner catch or the outer catch; both paths report failure.
            return false;
        }
        
        /// <summary>
        /// Parses ItemData, including extended properties, into a fresh dataset. It is the inverse
        /// of WriteItemData.
        /// </summary>
        public CDocDataSet ReadItemData()
        {
            CDocDataSet ds = new CDocDataSet();
            
            DataSetHelper.ReadXmlWithExtendedProperties(ds, ItemData);

            return ds;
        }
        
        /// <summary>
        /// Serializes the dataset, with its extended properties, into ItemData so that GetData can
        /// store it.
        /// </summary>
        public void WriteItemData(CDocDataSet data)
        {
        	ItemData = DataSetHelper.GetXmlWithExtendedProperties(data);
        }
        
        /// <summary>
        /// Turns the snapshot into a new document and returns the id that DocLogic.CreateDoc
        /// produced. It rewrites the dates relative to the current time and sets the reminders from
        /// the new due date. When holiday sending is off, it removes assignees who are on holiday
        /// or cannot be resolved. The snapshot dataset is modified in place.
        /// </summary>
        private long CreateItem(CDocDataSet data)
        {
            SelraNia.Server.Logic.DocLogic logic = (SelraNia.Server.Logic.DocLogic)GlobalSettings.Logic.DocLogic;

            // Whether the template uses date-time values decides if the due-date span is kept in
            // hours or in whole days.
            bool useTime = SelraNia.Server.Data.Dashboard.DashboardModal.Modal.UseDateTime(data.PrimaryDoc.CustomTemplateID);

            // Each created copy gets a new 32-hex-digit reference, since the "N" format has no
            // hyphens.
            data.PrimaryDoc.Reference = Guid.NewGuid().ToString("N");

            // Time-aware branch: a start of 09:00 and a due of 15:30 on the same day give 6.5
            // hours, so the new due date is now plus 6.5 hours.
            if (useTime && data.PrimaryDoc.BindableDueDateValue != null)
            {
                TimeSpan dateDuration = data.PrimaryDoc.DueDate - data.PrimaryDoc.StartDate;
                // A due date before the start would give a negative span. It is clamped to zero,
                // so the due date becomes now.
                if (dateDuration < new TimeSpan(0))
                {
                    Log.GetLog().Info("duration is negative, setting DueDate to Now");
                    dateDuration = new TimeSpan(0);
                }
                data.PrimaryDoc.StartDate = DateTime.Now;
                data.PrimaryDoc.DueDate = System.DateTime.Now.AddHours(dateDuration.TotalHours);

                Log.GetLog().Info("Creating recurrent1 " + data.PrimaryDoc.DueDate);
            }
            else
            {
                if (data.PrimaryDoc.BindableDueDateValue != null)
                {
                    // Date-only branch: both ends are cut to midnight first. A start on day 1 at
                    // 17:00 and a due on day 4 at 09:00 give exactly 3 days, so the new due date
                    // is now plus 3 days.
                    TimeSpan dateDuration = data.PrimaryDoc.DueDate.Date - data.PrimaryDoc.StartDate.Date;
                    if (dateDuration < new TimeSpan(0))
                    {
                        Log.GetLog().Info("duration is negative, setting DueDate to Now");
                        dateDuration = new TimeSpan(0);
                    }
                    data.PrimaryDoc.StartDate = DateTime.Now;
                    // Days is a whole number here because both operands were midnight values.
                    data.PrimaryDoc.DueDate = System.DateTime.Now.AddDays(dateDuration.Days);

                    Log.GetLog().Info("Creating recurrent2 " + data.PrimaryDoc.DueDate);
                }
                else
                {
                    // Without a due value, only the start moves to now and the due date is set to
                    // NULL_DATE.
                    data.PrimaryDoc.StartDate = DateTime.Now;
                    data.PrimaryDoc.DueDate = SelraNia.Common.Entities.Entity.NULL_DATE;
                }
            }

            // A negative duration skips the reminder. Otherwise the reminder falls that many days
            // before the due date: a due on day 10 with a duration of 2 gives day 8. A duration of
            // 0 puts the reminder on the due date itself.
            if (data.RemindMeDuration >= 0)
            {
                if (data.PrimaryDoc.BindableDueDateValue != null)
                {
                    data.PrimaryDoc.InitiatorReminder = data.PrimaryDoc.DueDate.AddDays(data.RemindMeDuration * -1);
                }
            }

            // The recipients' reminder follows the same rule, using RemindRecipientsDuration.
            if (data.RemindRecipientsDuration >= 0)
            {
                if (data.PrimaryDoc.BindableDueDateValue != null)
                {
                    data.PrimaryDoc.UserReminder = data.PrimaryDoc.DueDate.AddDays(data.RemindRecipientsDuration * -1);
                }
            }

            data.PrimaryDoc.Status = 2;

            #region Remove holiday recipient

            try
            {
                // The server setting defaults to true. Only when it is false are the assignees
                // checked against holidays.
                bool sendOnHolidays = SettingsModal.Modal.GetServerSettings("SendRecurrenceOnHoliday", true);

                if (!sendOnHolidays)
                {
                    SelraNia.Server.Logic.TaskLogic _taskLogic = (SelraNia.Server.Logic.TaskLogic)GlobalSettings.Logic.TaskLogic;

                    bool itemOnHoliday = false;

                    // Only rows carrying the Assign right are checked. Other rights rows are never
                    // removed.
                    CDocDataSet.RightsRow[] tempRightsRow = data.Rights.GetRowsByRight(DocRightsEnum.Assign);

                    // Rows to drop are collected first and removed from data.Rights after every
                    // assignee has been checked.
                    List<CDocDataSet.RightsRow> remove = new List<CDocDataSet.RightsRow>();

                    foreach (var rightsRow in tempRightsRow)
                    {
                        long principalID = rightsRow.PrincipalID;

                        // A non-positive id is resolved by finding the user row in the dataset and
                        // looking the principal up by that user's email. If either lookup fails,
                        // the id stays non-positive.
                        if (principalID <= 0)
                        {
                            var u = data.Users.FindByPrincipalID(principalID);

                            if (u != null)
                            {
                                var p = DashboardModal.Modal.GetPrincipal(u.Email);

                                if (p != null)
                                {
                                    principalID = p.PrincipalID;
                                }
                            }
                        }

                        if (principalID > 0)
                        {
                            string strOut = string.Empty;
                            
                            // Checked against the current time for this one principal.
                            // itemOnHoliday, passed by ref, is what the code below reads.
                            var tmpD = _taskLogic.GetNewDueDateForTask(DateTime.Now, new long[] { principalID }, true, true, useTime, ref itemOnHoliday, ref strOut);
                        }
                        else
                        {
                            // A principal that cannot be resolved is treated like one on holiday,
                            // so its Assign row is removed as well.
                            itemOnHoliday = true;
                            Log.GetLog().Error("Action item of type " + data.PrimaryDoc.CustomTemplateID + " will not send on a holiday, user id" + principalID + " Can't find user!!!");
                        }

                        if (itemOnHoliday)
                        {
                            Log.GetLog().Debug("Action item of type " + data.PrimaryDoc.CustomTemplateID + " will not send on a holiday, user id" + principalID);
                            // The flag is reset so that the next row starts unflagged.
                            itemOnHoliday = false;
                            remove.Add(rightsRow);
                        }
                    }

                    foreach (CDocDataSet.RightsRow r in remove)
                    {
                        data.Rights.RemoveRightsRow(r);
                    }
                }
            }
            catch (Exception error)
            {
                Log.GetLog().Error("Error in SendRecurrenceOnHoliday  " + data.PrimaryDoc.Subject, error);
                // The error is logged and rethrown, so CreateItem stops and Execute's catch
                // reports the failure.
                throw error;
            }
            
            #endregion

            try
            {
                CTemplateDataset template = null;
                
                // A template is loaded only for a positive template id. Otherwise null is passed
                // to the bookmark replacement.
                if (data.PrimaryDoc.CustomTemplateID > 0)
                {
                    var fullTemplate = TemplateModal.Modal.GetTemplate(UserId, data.PrimaryDoc.CustomTemplateID, false);
                    template = fullTemplate.ToTemplateDataset(UserId);
                }

                // data is passed by ref, so the helper can change the dataset the caller holds.
                CNumeratorHelper.Instance.ReplaceDocNumeratorBookmarks(ref data, null, template);
            }
            catch (Exception ex)
            {
                // A bookmark failure is only logged, and the document is still created with the
                // data as it stands.
                Log.GetLog().Error("Error in Replacing Numerator bookmarks for Doc " + data.PrimaryDoc.Subject, ex);
            }

            long docID;
            // The administrator flag is raised only around CreateDoc. The finally lowers it again
            // even if CreateDoc throws.
            PrincipalInfo.IsApplicationAdministrator = true;
            try
            {
                logic.CreateDoc(UserId, data, out docID, false);
            }
            finally
            {
                PrincipalInfo.IsApplicationAdministrator = false;
            }

            // Execute treats a returned id greater than zero as success.
            Log.GetLog().Info("Created item # " + docID);

            return docID;
        }
        
    }
}
