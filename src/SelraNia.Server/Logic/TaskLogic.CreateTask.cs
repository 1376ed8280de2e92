/*
 * Applies a partial update to an existing task and provides a short entry point for creating one.
 * SetTaskDetails loads the task and runs permission and DetailMask checks, each of which throws
 * LogicException on failure. It then compares every flagged field with the stored value, building
 * an activity change record and a list of tracked changes. It writes the task through
 * TaskCommands, updates recipients, custom fields, reminders and timestamps, reloads the task from
 * the cache, and queues distribution events and notification rules before raising the after-update
 * events. CreateTask forwards to a longer overload.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using SelraNia.Common.Config;
using SelraNia.Common.Logging;
using SelraNia.Common.Types;
using SelraNia.Common.Entities;
using SelraNia.Common.Helpers;
using SelraNia.Common.StateMachines;
using SelraNia.Common.Utilities;
using SelraNia.Common.API;
using SelraNia.Common.ClientDataSets;

using SelraNia.Server.Data;
using static SelraNia.Server.AdminConsole.AdminModal;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Server.Utilities;

using SelraNia.Shared.Web.Common.Entities.TopSql;
using SelraNia.Shared.Resources.Messages;
using SelraNia.Shared.Web.Common.Entities.Templates;

namespace SelraNia.Server.Logic
{
    /// <summary>
    /// Defines procedures to create, reschedule, prioritize tasks, all meant to be called from the Web and Outlook clients.
    /// </summary>
    public partial class TaskLogic : DocLogic, ITaskLogic
    {

        /// <summary>
        /// Updates Task details.  Throws an exception when task is not Status.PendingAccept (only status that can be updated)
        /// </summary>
        /// <param name="TaskID">The task id</param>
        /// <param name="taskDetails">Task details. Make sure when serializing struct properties to not return null values</param>
        ///<param name="customFields">String of custom fields separated by Tokens.FIELD_SEPARATOR_NEW</param>
        ///<param name="allowChangeFromUser">allow change of the From field.</param>
        /// <returns></returns>
        public Doc SetTaskDetails(long taskID, TaskDetails taskDetails, CustomFieldStruct[] customFields, bool allowChangeFromUser, bool addActivity = true)
        {
            //Need accounts to enforce permissions
            CommonSessionInfo sessionInfo = CommonSessionInfo.GetThreadSession();
            // The flag comes from the template ID in the incoming details, not the stored task. It
            // decides whether time of day counts when comparing dates and is passed, negated, to
            // DateToString for the activity text.
            bool allowShowDateTime = DashboardModal.Modal.UseDateTime(taskDetails.TemplateID);
            // Every log entry written inside this scope is wrapped with the session description,
            // including the error logged by the general catch at the end.
            using (Log.GetLog().AddWrapperText(sessionInfo.ToString()))
            {
                try
                {
                    // Subscribers can veto the update before the task is even loaded. Setting
                    // Cancel turns into a LogicException carrying the handler's message and the
                    // TaskUpdateCancelled code.
                    if (this.OnBeforeUpdateTask != null)
                    {
                        BeforeUpdateTaskEventArgs beforeUpdateArgs = new BeforeUpdateTaskEventArgs(taskID, taskDetails);
                        this.OnBeforeUpdateTask(this, beforeUpdateArgs);
                        if (beforeUpdateArgs.Cancel)
                            throw new LogicException(string.Format(Errors.ErrorCancelByLogic, beforeUpdateArgs.Message), ServerErrorCodes.TaskUpdateCancelled);
                    }

                    // flag marks that something was written, so the details timestamp is bumped at
                    // the end. updateCustomFields triggers the docs timestamp update.
                    // calculateReferences is set only by a due-date change and makes parent
                    // projects receive an update event.
                    bool flag = false;
                    bool updateCustomFields = false;
                    bool calculateReferences = false;
                    // This object keeps the pre-update values for the whole method. Recipients,
                    // From, Status and ParentDocs are read from it after the write and compared
                    // with the reloaded copy.
                    Task task = (Task)DocLogic.GetValidEntity(taskID);
                    task.ParentDocs.TrimExcess();

                    // Only field names found in this set ("Subject", "DueDate", "StartDate",
                    // "Description", "Priority" are the ones checked below) produce ABTrackChange
                    // rows. Other changes still reach the activity XML.
                    HashSet<string> trackedSystemFields = GetTrackedSystemFieldsSet(sessionInfo.AccountID, task.CustomTemplateID);
                    List<ABTrackChange> trackedItems = new List<ABTrackChange>();
                    // Account ID 1 always counts as manager. Any other account needs the task to
                    // have a template and to be that template's process manager. The result feeds
                    // GeneralCheckForUpdate and decides which account ID is passed when custom
                    // fields are written.
                    bool hasManagerPermission = sessionInfo.AccountID == 1 || (task.CustomTemplateID != 0 && DashboardModal.Modal.IsProcessManager(sessionInfo.AccountID, task.CustomTemplateID));
                    // An empty string means the update is allowed; any other text is the refusal
                    // reason and is inserted into the error message.
                    string generalPerm = GeneralCheckForUpdate(task, taskDetails, sessionInfo.AccountID, false, hasManagerPermission);
                    //the task can be updated by the creator if it's pendingAccept
                    if (!generalPerm.Equals(""))
                        throw new LogicException(string.Format(Errors.ErrorTaskCannotUpdate, task.Subject, generalPerm), ServerErrorCodes.TaskCannotBeUpdated);


                    // A parent change is never accepted here. Any request carrying the TaskParent
                    // bit is rejected, whatever its value.
                    if ((taskDetails.DetailMask & DetailMask.TaskParent) != DetailMask.None)
                        throw new LogicException(string.Format(Errors.ErrorTaskNotChangeParent, generalPerm), ServerErrorCodes.UserNoRowsAffected);

                    // Changing the creator needs both the From bit and the caller's explicit
                    // allowChangeFromUser permission.
                    if ((taskDetails.DetailMask & DetailMask.From) != DetailMask.None && !allowChangeFromUser)
                        throw new LogicException(string.Format(Errors.TaskChangeCreator, generalPerm), ServerErrorCodes.UserNoRowsAffected);

                    //only user type "Process" can change the 'from' to a user type 'Process'
                    if (taskDetails.From != 0 && taskDetails.From != sessionInfo.AccountID)
                    {
                        // This check runs whenever From is non-zero and differs from the caller,
                        // even without the From mask bit. A principal that is not a User makes the
                        // `as` cast yield null and is rejected just like a non-Process user.
                        User checkUser = PrincipalCache.GetPrincipal(taskDetails.From) as User;
                        if (checkUser == null || checkUser.UserType != UserTypesEnum.Process)
                            throw new LogicException(Errors.ErrorTaskChangeCreatorAnother, ServerErrorCodes.TaskChangeCreatorAnother);
                    }

                    //Validate folder
                    if ((taskDetails.DetailMask & DetailMask.FolderID) != DetailMask.None)
                        Log.ServerLog.Warn(Errors.ErrorTaskNotChangeFolder + ", principalID: " + sessionInfo.AccountID + ", delegateID: " + sessionInfo.UserID + ", TaskID: " + taskID + ", folderID: " + taskDetails.FolderID);


                    // Moving a task to another template is refused outright, unlike a folder
                    // change, which above is only logged as a warning.
                    if ((taskDetails.DetailMask & DetailMask.CustomTemplateID) != DetailMask.None)
                        throw new LogicException(Errors.ErrorTaskNotChangeTemplate, ServerErrorCodes.TaskChangeTemplateNotAllow);

                    // Callers who are neither the task's From, its creator, nor process manager of
                    // its template may change due or start dates only when the template's
                    // AllowModifyDate rule passes. Other flagged fields are not restricted by this
                    // block.
                    if (taskID > 0 && task.From != sessionInfo.AccountID && task.CreatedBy != sessionInfo.AccountID && !DashboardModal.Modal.IsProcessManager(sessionInfo.AccountID, task.CustomTemplateID))
                    {
                        if (((taskDetails.DetailMask & DetailMask.DatePlannedComplete) != DetailMask.None) || ((taskDetails.DetailMask & DetailMask.DateStart) != DetailMask.None))
                        {
                            // Starts denied, so a task without a template, or a template without
                            // an AllowModifyDate rule, refuses the date change.
                            bool allowUpdateDates = false;
                            if (task.CustomTemplateID > 0)
                            {
                                FullTemplate template = TemplateModal.Modal.GetTemplate(sessionInfo.AccountID, task.CustomTemplateID, false);
                                if (template != null && template.AllowModifyDate != null)
                                {
                                    AllowModifyDate allowModifyDates = template.AllowModifyDate;
                                    // The template rule is copied into the AllowModifyDates shape
                                    // the helper accepts. The task is converted to a client
                                    // dataset so the rule's Field and Values can be evaluated
                                    // against the task's current data.
                                    AllowModifyDates allowModifyDatesValue = new AllowModifyDates()
                                    {
                                        Allow = allowModifyDates.Allow,
                                        Field = allowModifyDates.Field,
                                        Values = allowModifyDates.Values
                                    };
                                    SelraNia.Common.ClientDataSets.CDocDataSet docDataSet = SelraNia.Server.Data.DataUtil.ConvertToClientDocDataSet(task);
                                    if (AllowModifyDatesHelper.AllowModifyDatesCheck(allowModifyDatesValue, docDataSet))
                                        allowUpdateDates = true;
                                }
                            }

                            // Reaching this line without a passing rule rejects the whole update,
                            // not just the date fields.
                            if (!allowUpdateDates)
                                throw new LogicException(Errors.ErrorTaskNoPermissionUpdateDates, ServerErrorCodes.UserNoRowsAffected);
                        }
                    }
                    // validate that the things we are going to change are all ok
                    taskDetails.Validate();

                    // Check to if new recipient are disables users
                    if ((((taskDetails.DetailMask & DetailMask.ToRecipients) != DetailMask.None) && AreUsersDisabled(taskDetails.ToRecipients, out string externalUsersInactive)) ||
                        (((taskDetails.DetailMask & DetailMask.CcRecipients) != DetailMask.None) && AreUsersDisabled(taskDetails.CcRecipients, out externalUsersInactive)))
                    {
                        // Both checks share one out variable, and || short-circuits. If the To
                        // list contains disabled users, the Cc list is never checked, and the
                        // message names only the To list's inactive users.
                        throw new LogicException(string.Format(Errors.UsersAreDisabled, externalUsersInactive), ServerErrorCodes.UsersAreDisabled);
                    }

                    // Each field gets a name, old value and new value. The name stays empty when
                    // the field is not changing, and all trios are passed positionally to
                    // CreateParamsXML, so their order there must match.
                    String fieldName = "";
                    String fldSubjectOldValue = "";
                    String fldSubjectNewValue = "";

                    String fieldDatePlannedComplete = "";
                    String fldDateDueOldValue = "";
                    String fldDateDueNewValue = "";

                    String fieldDateStart = "";
                    String fldDateStartOldValue = "";
                    String fldDateStartNewValue = "";

                    String fieldDescription = "";
                    String fldDescriptionOldValue = "";
                    String fldDescriptionNewValue = "";

                    String fieldPriority = "";
                    PriorityEnum fldPriorityOldValue = PriorityEnum.Normal;
                    PriorityEnum fldPriorityNewValue = PriorityEnum.Normal;

                    string fieldCustomTemplateID = "";
                    string fldCustomTemplateIDOldValue = "";
                    string fldCustomTemplateIDNewValue = "";

                    string fieldAddRecipient = "";

                    string fieldReminderRecipient = "";
                    string fldRecipientReminderOldValue = "";
                    string fldRecipientReminderNewValue = "";

                    // A subject counts as changed only when the mask bit is set and
                    // Validation.IsEqual reports a difference. Resending the same subject records
                    // nothing.
                    if (((taskDetails.DetailMask & DetailMask.Subject) != DetailMask.None) && !Validation.IsEqual(task.Subject, taskDetails.Subject))
                    {
                        fieldName = "SUBJECT";
                        fldSubjectOldValue = task.Subject;
                        fldSubjectNewValue = taskDetails.Subject;
                        flag = true;
                        if (trackedSystemFields.Contains("Subject"))
                        {
                            // System fields are tracked by name with FieldID -1, and each row
                            // carries the connection's current transaction ID so it can be related
                            // to this update.
                            trackedItems.Add(new ABTrackChange()
                            {
                                Date = DateTime.Now,
                                DelegateID = sessionInfo.AccountID,
                                DocID = taskID,
                                FieldID = -1,
                                FieldName = "Subject",
                                prevValue = fldSubjectOldValue,
                                PrincipalID = sessionInfo.UserID,
                                ReasonFieldID = "",
                                TransactionID = ConnectionContext.Current.TransactionID,
                                Value = fldSubjectNewValue
                            });
                        }
                    }

                    if ((taskDetails.DetailMask & DetailMask.DatePlannedComplete) != DetailMask.None)
                    {
                        // Without time display only the calendar date matters. With it, the "g"
                        // format (short date and short time) is compared too. For example,
                        // 10:00:00 versus 10:00:30 on the same day produce the same "g" string and
                        // are not a change, while 10:00 versus 11:00 are.
                        if (task.DueDate.Date != taskDetails.DatePlannedComplete.Date ||
                            (allowShowDateTime && task.DueDate.ToString("g") != taskDetails.DatePlannedComplete.ToString("g")))
                        {
                            fieldDatePlannedComplete = "DATE_PLANNED_COMPLETE";
                            // The DateToString flag is the negation of allowShowDateTime, matching
                            // how the date was compared above.
                            fldDateDueOldValue = Activity.DateToString(task.DueDate, !allowShowDateTime);
                            fldDateDueNewValue = Activity.DateToString(taskDetails.DatePlannedComplete, !allowShowDateTime);

                            // Any "D#" text in the formatted dates is removed only from the
                            // tracked-change values; the activity XML keeps the strings exactly as
                            // DateToString returned them.
                            var trackOld = fldDateDueOldValue;
                            if (!string.IsNullOrEmpty(trackOld))
                            {
                                trackOld = trackOld.Replace("D#", "");
                            }
                            var trackNew = fldDateDueNewValue;
                            if (!string.IsNullOrEmpty(trackNew))
                            {
                                trackNew = trackNew.Replace("D#", "");
                            }

                            flag = true;
                            // Only a due-date change sets calculateReferences, which later sends
                            // update events to parent projects when the status did not change.
                            calculateReferences = true;

                            if (trackedSystemFields.Contains("DueDate"))
                            {
                                trackedItems.Add(new ABTrackChange()
                                {
                                    Date = DateTime.Now,
                                    DelegateID = sessionInfo.AccountID,
                                    DocID = taskID,
                                    FieldID = -1,
                                    FieldName = "DueDate",
                                    prevValue = trackOld,
                                    PrincipalID = sessionInfo.UserID,
                                    ReasonFieldID = "",
                                    TransactionID = ConnectionContext.Current.TransactionID,
                                    Value = trackNew
                                });
                            }
                        }
                    }
                    if ((taskDetails.DetailMask & DetailMask.DateStart) != DetailMask.None)
                    {
                        // Uses the same date-or-short-time rule as the due date; a start-date
                        // change does not set calculateReferences.
                        if (task.StartDate.Date != taskDetails.DateStart.Date ||
                            (allowShowDateTime && task.StartDate.ToString("g") != taskDetails.DateStart.ToString("g")))
                        {
                            fieldDateStart = "DATE_START";
                            fldDateStartOldValue = Activity.DateToString(task.StartDate, !allowShowDateTime);
                            fldDateStartNewValue = Activity.DateToString(taskDetails.DateStart, !allowShowDateTime);

                            // Mirrors the due-date tracking: "D#" is removed only from the
                            // tracked-change copies.
                            var trackOld = fldDateStartOldValue;
                            if (!string.IsNullOrEmpty(fldDateStartOldValue))
                            {
                                trackOld = fldDateStartOldValue.Replace("D#", "");
                            }
                            var trackNew = fldDateStartNewValue;
                            if (!string.IsNullOrEmpty(fldDateStartNewValue))
                            {
                                trackNew = fldDateStartNewValue.Replace("D#", "");
                            }

                            flag = true;
                            if (trackedSystemFields.Contains("StartDate"))
                            {
                                trackedItems.Add(new ABTrackChange()
                                {
                                    Date = DateTime.Now,
                                    DelegateID = sessionInfo.AccountID,
                                    DocID = taskID,
                                    FieldID = -1,
                                    FieldName = "StartDate",
                                    prevValue = trackOld,
                                    PrincipalID = sessionInfo.UserID,
                                    ReasonFieldID = "",
                                    TransactionID = ConnectionContext.Current.TransactionID,
                                    Value = trackNew
                                });
                            }
                        }
                    }

                    if (((taskDetails.DetailMask & DetailMask.DescriptionText) != DetailMask.None) && !Validation.IsEqual(task.DescriptionText, taskDetails.DescriptionText))
                    {
                        // ignore spaces and <br>, as in BrowserWrapper: CKEditor might add this content without user knowledge.
                        if (!IsItemMigrated(task) || CompareDescription(task.DescriptionText, taskDetails.DescriptionText) != 0)
                        {
                            fieldDescription = "DESCRIPTION_TEXT";
                            fldDescriptionOldValue = task.DescriptionText;
                            fldDescriptionNewValue = taskDetails.DescriptionText;
                            flag = true;
                            if (trackedSystemFields.Contains("Description"))
                            {
                                trackedItems.Add(new ABTrackChange()
                                {
                                    Date = DateTime.Now,
                                    DelegateID = sessionInfo.AccountID,
                                    DocID = taskID,
                                    FieldID = -1,
                                    FieldName = "Description",
                                    prevValue = fldDescriptionOldValue,
                                    PrincipalID = sessionInfo.UserID,
                                    ReasonFieldID = "",
                                    TransactionID = ConnectionContext.Current.TransactionID,
                                    Value = fldDescriptionNewValue
                                });
                            }
                        }
                    }
                    // Priority is compared with Validation.IsEqual. Tracked values are the enum
                    // names produced by ToString.
                    if ((taskDetails.DetailMask & DetailMask.Priority) != DetailMask.None && !Validation.IsEqual(task.Priority, taskDetails.Priority))
                    {
                        fieldPriority = "PRIORITY";
                        fldPriorityOldValue = task.Priority;
                        fldPriorityNewValue = taskDetails.Priority;
                        flag = true;
                        if (trackedSystemFields.Contains("Priority"))
                        {
                            trackedItems.Add(new ABTrackChange()
                            {
                                Date = DateTime.Now,
                                DelegateID = sessionInfo.AccountID,
                                DocID = taskID,
                                FieldID = -1,
                                FieldName = "Priority",
                                prevValue = fldPriorityOldValue.ToString(),
                                PrincipalID = sessionInfo.UserID,
                                ReasonFieldID = "",
                                TransactionID = ConnectionContext.Current.TransactionID,
                                Value = fldPriorityNewValue.ToString()
                            });
                        }
                    }

                    if ((taskDetails.DetailMask & DetailMask.UpdateReminderForRecipients) != DetailMask.None)
                    {
                        // Only the task owner or a user with dispatcher rights gets the
                        // recipient-reminder change recorded. Other callers' requests are ignored
                        // silently, both here and in the reminder write below.
                        if (task.IsOwner || UsersLogic.IsUserDispatcherRights(sessionInfo.AccountID))
                        {
                            try
                            {
                                Log.GetLog().Debug("Changing reminder recipients");
                                DateTime reminderForRecipientsOriginalVal = task.RecipientReminderUtc;
                                Log.GetLog().Debug($"Old reminder: {reminderForRecipientsOriginalVal.ToString()}, new reminder: {taskDetails.ReminderForRecipients.ToString()}");
                                if (!Validation.IsEqual(reminderForRecipientsOriginalVal, taskDetails.ReminderForRecipients))
                                {
                                    // Both values are shifted by the user's UTC offset minus
                                    // Entity.CurrentUtcOffset. For example, 08:00 with a user
                                    // offset of +3h and a current offset of +1h is shown as 10:00.
                                    // Null dates are kept as NULL_DATE rather than shifted.
                                    TimeSpan userUtcOffset = PrincipalLogic.ReadUtcOffset(sessionInfo.UserID);
                                    Log.GetLog().Debug("userUtcOffset: " + userUtcOffset.ToString());
                                    Log.GetLog().Debug("Entity Current UtcOffset:" + Entity.CurrentUtcOffset.ToString());

                                    fieldReminderRecipient = "REMINDER_RECIPIENT";
                                    fldRecipientReminderOldValue = Activity.DateToString(Entity.IsNullDate(reminderForRecipientsOriginalVal) ? Entity.NULL_DATE : reminderForRecipientsOriginalVal.Add(userUtcOffset).Add(-Entity.CurrentUtcOffset), false);
                                    Log.GetLog().Debug("fldRecipientReminderOldValue: " + fldRecipientReminderOldValue);
                                    fldRecipientReminderNewValue = Activity.DateToString(Entity.IsNullDate(taskDetails.ReminderForRecipients) ? Entity.NULL_DATE : taskDetails.ReminderForRecipients.Add(userUtcOffset).Add(-Entity.CurrentUtcOffset), false);
                                    Log.GetLog().Debug("fldRecipientReminderNewValue: " + fldRecipientReminderNewValue);
                                }
                            }
                            catch (Exception ex)
                            {
                                // A failure while reading offsets or formatting is logged, not
                                // rethrown. The old value falls back to NULL_DATE and the new one
                                // to the unshifted reminder, and the update continues.
                                Log.GetLog().Error("SetTaskDetails - failed setting reminders!", ex);
                                fldRecipientReminderOldValue = Activity.DateToString(Entity.NULL_DATE, false);
                                fldRecipientReminderNewValue = Activity.DateToString(Entity.IsNullDate(taskDetails.ReminderForRecipients) ? Entity.NULL_DATE : taskDetails.ReminderForRecipients, false);
                            }
                        }
                    }

                    // changes stays empty when no field changed, and UpdateTask is still called
                    // with it.
                    String changes = "";
                    if (!fieldName.Equals("") ||
                        !fieldDatePlannedComplete.Equals("") ||
                        !fieldDateStart.Equals("") ||
                        !fieldDescription.Equals("") ||
                        !fieldPriority.Equals("") ||
                        !fieldCustomTemplateID.Equals("") ||
                        !fieldAddRecipient.Equals("") ||
                        !fieldReminderRecipient.Equals(""))
                    {
                        changes = Activity.CreateParamsXML(sessionInfo.AccountID, ActivityTypeEnum.TaskUpdate,
                            fieldName, fldSubjectOldValue, fldSubjectNewValue,
                            fieldDatePlannedComplete, fldDateDueOldValue, fldDateDueNewValue,
                            fieldDateStart, fldDateStartOldValue, fldDateStartNewValue,
                            fieldDescription, fldDescriptionOldValue, fldDescriptionNewValue,
                            fieldPriority, fldPriorityOldValue, fldPriorityNewValue,
                            fieldCustomTemplateID, fldCustomTemplateIDOldValue, fldCustomTemplateIDNewValue,
                            fieldReminderRecipient, fldRecipientReminderOldValue, fldRecipientReminderNewValue);
                    }
                    long docOutVersionID = 0;
                    // UpdateTask receives both the requested details and the loaded task, along
                    // with the change XML and the addActivity choice.
                    TaskCommands.UpdateTask(taskID, sessionInfo.AccountID, taskDetails, task, sessionInfo.UserID, changes, out docOutVersionID, addActivity);

                    // Tracked rows are written only after the task update and carry the
                    // transaction ID captured earlier.
                    if (trackedItems != null && trackedItems.Count > 0)
                        UpdateTrackedChanges(trackedItems);

                    // The mask bit alone triggers this, even when the due date matched and nothing
                    // was recorded. It covers every recipient of the pre-update task.
                    if ((taskDetails.DetailMask & DetailMask.DatePlannedComplete) != DetailMask.None)
                        SetSelfRecipientReminder(taskID, task.Recipients);

                    if ((taskDetails.DetailMask & DetailMask.ToRecipients) != DetailMask.None ||
                        (taskDetails.DetailMask & DetailMask.CcRecipients) != DetailMask.None)
                    {
                        // Both lists pass through CheckSubDomain before UpdateUsers. UpdateUsers
                        // takes the arrays by ref, so the added-recipient scan and the
                        // custom-field steps below see the arrays as UpdateUsers leaves them.
                        CheckSubDomain(sessionInfo.AccountID, taskDetails.ToRecipients);
                        CheckSubDomain(sessionInfo.AccountID, taskDetails.CcRecipients);
                        UpdateUsers(taskID, ref taskDetails.ToRecipients, ref taskDetails.CcRecipients, addActivity);
                        flag = true;
                    }

                    if ((taskDetails.DetailMask & DetailMask.ToRecipients) != DetailMask.None)
                    {
                        // New recipients are found against the pre-update list. For example, old
                        // [5, 7] with new To [7, 9] gives added [9], so only recipient 9 gets the
                        // self reminder set here.
                        long[] recipients = task.Recipients;
                        List<long> addedRecipientIds = new List<long>();
                        foreach (long newRecipit in taskDetails.ToRecipients)
                        {
                            if (Array.IndexOf(recipients, newRecipit) == -1)
                                addedRecipientIds.Add(newRecipit);
                        }
                        if (addedRecipientIds.Count > 0)
                            SetSelfRecipientReminder(taskID, addedRecipientIds.ToArray());
                    }

                    if (task.CustomTemplateID != 0 && customFields != null)
                    {
                        // The custom field array is passed by ref and may be rewritten before it
                        // is stored. The returned flag decides whether the docs timestamp is
                        // updated at the end.
                        updateCustomFields = GetUpdateReadOnlySystemCustomFields(taskID, ref customFields, task.CustomTemplateID, taskDetails.From, taskDetails.ToRecipients, taskDetails.CcRecipients, task);
                    }

                    if (task.CustomTemplateID != 0 && customFields != null)
                    {
                        // A manager's account ID is passed along with the values; everyone else
                        // passes 0.
                        this.SetCustomFieldValues(taskID, customFields, false, addActivity, true, hasManagerPermission ? sessionInfo.AccountID : 0);

                        if ((taskDetails.DetailMask & DetailMask.ToRecipients) != DetailMask.None) //recipients that were added/removed
                        {
                            // When the To list was flagged, the template's recipient-related
                            // custom fields are refreshed with the new To recipients.
                            AddRecipientsCustomFields(TemplateCache.GetTemplate(task.CustomTemplateID), task.EntityID, taskDetails.ToRecipients);
                            flag = true;
                        }
                    }


                    if ((taskDetails.DetailMask & DetailMask.ReminderForMe) != DetailMask.None)
                    {
                        // The caller's own reminder and scheduling reference are set with both
                        // account and user IDs. Whenever the mask has the ReminderForMe bit, the
                        // scheduled-to and calendar reference values are written together with it.
                        SetReminderForMeUtc(taskID, sessionInfo.AccountID, sessionInfo.UserID, taskDetails.ReminderForMe);
                        SetScheduledToAndCalendarReference(taskID, sessionInfo.AccountID, sessionInfo.UserID, taskDetails.ScheduledTo, taskDetails.CalendarReference);
                        flag = true;
                    }

                    if ((taskDetails.DetailMask & DetailMask.UpdateReminderForRecipients) != DetailMask.None &&
                        (task.IsOwner || UsersLogic.IsUserDispatcherRights(sessionInfo.AccountID)))
                    {
                        // A non-empty extra list replaces the recipient reminders: old
                        // custom-field reminders are deleted first, then each entry is written
                        // with account and user 0, using NULL_DATE for a missing date. Otherwise a
                        // single reminder is written from ReminderForRecipients.
                        if (taskDetails.RemindersExtra != null && taskDetails.RemindersExtra.Count > 0)
                        {
                            TaskCommands.DeleteOldCustomFieldReminders(taskID);
                            foreach (SelraNia.Common.Types.Reminder r in taskDetails.RemindersExtra)
                            {
                                SetReminderForMeUtc(taskID, 0, 0, r.ReminderDate.HasValue ? r.ReminderDate.Value : Entity.NULL_DATE, r.CustomFieldId, r.Active);
                            }
                            flag = true;
                        }
                        else
                        {
                            SetReminderForMeUtc(taskID, 0, 0, taskDetails.ReminderForRecipients);
                            flag = true;
                        }
                    }
                    // Bumped once at the end, whichever steps set the flag.
                    if (flag)
                        DocCommands.UpdateDetailsTimestamp(taskID);

                    if (updateCustomFields)
                        DocCommands.UpdateDocsTStamp(taskID.ToString());


                    // Reloads the task after all writes; the comparisons below use this copy
                    // against the pre-update task.
                    Task updatedTask = (Task)DocCache.GetDoc(taskID, true);
                    // With no recipients the loop does not run and allDone stays true, so
                    // calculated custom fields are recomputed in that case too.
                    bool allDone = true;
                    foreach (long rcp in updatedTask.Recipients)
                    {
                        if (updatedTask.UserStatus(rcp) != SelraNia.Common.Types.StatusEnum.Closed)
                        {
                            allDone = false;
                            break;
                        }
                    }
                    if (allDone)
                    {
                        ((DocLogic)GlobalSettings.Logic.DocLogic).SetCalculatedCustomFields(updatedTask.EntityID);
                    }
                    if (addActivity)
                    {
                        DistributionCollection distribution = ConnectionContext.GetDistributionCollection();
                        // This is an equality test. Only a mask that is exactly ReminderForMe
                        // skips the update event; ReminderForMe combined with any other bit still
                        // distributes it.
                        if (taskDetails.DetailMask != DetailMask.ReminderForMe)
                        {
                            distribution.Add(taskID, DistributionEventTypeEnum.Task_Update, task.Status);
                        }
                        // A status change notifies parents through StandAloneLogic. Only when
                        // status is unchanged does a due-date change send update events to parent
                        // projects.
                        if (updatedTask.Status != task.Status)
                        {
                            StandAloneLogic.AddParentActivity(task);
                            StandAloneLogic.DistributeParents(distribution, task);
                        }
                        else if (calculateReferences)
                        {
                            // Parents come from the pre-update task's list, and only Project
                            // documents are notified.
                            List<Doc> parents = task.ParentDocs.FindAll(x => x.DocType == DocTypeEnum.Project);
                            foreach (Doc parent in parents)
                            {
                                distribution.Add(parent.EntityID, DistributionEventTypeEnum.Task_Update, parent.Status, true);
                            }
                        }
                        // The previous From is told about the owner change only if they keep no
                        // other role on the task as recipient or viewer.
                        if (updatedTask.From != task.From && !updatedTask.Recipients.Contains(task.From) && !updatedTask.Viewers.Contains(task.From))
                        {
                            distribution.Add(taskID, task.From, DistributionEventTypeEnum.Task_UpdateOwner, task.Status);
                        }

                        // Email notification rules run only for templated tasks and receive both
                        // the new and the old state.
                        if (updatedTask.CustomTemplateID > 0)
                        {
                            SendEmailNotificationRules(updatedTask, task, sessionInfo.AccountID);
                        }
                    }
                    // The after-update event and RaiseEntityUpdated both receive the reloaded
                    // task, and only run once every step above has succeeded.
                    if (this.OnAfterUpdateTask != null)
                        this.OnAfterUpdateTask(this, new AfterUpdateTaskEventArgs(updatedTask));
                    RaiseEntityUpdated(updatedTask);

                    // Usage of a creator change is recorded under the ImportTask feature code with
                    // the new From value.
                    if ((taskDetails.DetailMask & DetailMask.From) != DetailMask.None)
                        FeatureLogic.Instance.LogFeatureUsage(FeatureCode.ImportTask, taskID, "New from user: " + updatedTask.From);
                    return updatedTask;
                }
                catch (LogicException)
                {
                    // Business-rule failures pass through unlogged; any other exception is logged
                    // with the details and rethrown unchanged.
                    throw;
                }
                catch (Exception ex)
                {
                    Log.GetLog().Error("UpdateTask failed\n\tdetails: " + taskDetails, ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Creates a new Task.
        /// </summary>
        /// <param name="details"></param>
        /// <returns></returns>
        public Doc CreateTask(TaskDetails details)
        {
            HashSet<long> hash;
            // Forwards to the longer overload with null and false, discarding the HashSet it
            // fills.
            return CreateTask(details, null, false, out hash);
        }
    }
}
