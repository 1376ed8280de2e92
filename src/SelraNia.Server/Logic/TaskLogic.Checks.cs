/*
 * Checks whether an account may close, reopen, unreject, reject or forward a task, and adjusts
 * task due dates around recipients' work weeks and vacations. Each Can* method returns an empty
 * string on success, or the localized error message for the first rule that fails.
 * GeneralCheckForUpdate runs the update checks, reading each field from the incoming TaskDetails
 * when its DetailMask bit is set and from the stored task otherwise. FixTaskVacationsDueDate reads
 * server settings and picks the time-aware or date-only due-date calculation. When that yields a
 * later date, it writes the date through TaskCommands.UpdateTask and records a due-date-changed
 * activity. The time-aware path walks each recipient's working days and hours through
 * GetDueDateForPrincipal, isWorkingDay and isWorkingHour, or moves the date past vacations by
 * recursion.
 */
using System;
using System.Collections;
using SelraNia.Server.Calculations;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using SelraNia.Common.API;
using SelraNia.Common.Config;
using SelraNia.Common.Entities;
using SelraNia.Common.JobScheduler;
using SelraNia.Common.Logging;
using SelraNia.Common.Types;
using SelraNia.Common.Utilities;
using SelraNia.Common.Validation.Document;
using SelraNia.Server.Common;
using SelraNia.Server.Common.Resources;
using SelraNia.Server.Data;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Shared.JobScheduler;
using SelraNia.Shared.Resources;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Base;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Entities.Templates;
using SelraNia.Shared.Web.Common.Entities.Views;
using SelraNia.Shared.Web.Resources;
using Microsoft.JScript;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using Errors = SelraNia.Shared.Resources.Messages.Errors;

namespace SelraNia.Server.Logic
{
    public partial class TaskLogic : DocLogic, ITaskLogic
    {


        #region Helpers

        /// <summary>
        /// Returns "" when the account may apply CompleteAction to the task, otherwise a formatted
        /// error; checks run in a fixed order, so the first failing rule decides the message.
        /// hasPermissions lets a caller bypass the owner, admin and recipient tests but not the
        /// draft-on-Complete test or the template rules. The bool | operator here evaluates both
        /// sides.
        /// </summary>
        private string CanClose(Task task, long accountID, DateTime dateComplete,
			CompleteActionEnum CompleteAction, bool hasPermissions = false)
		{
			bool isPM = DashboardModal.Modal.IsProcessManager(accountID, task.CustomTemplateID);

            //check if is rejected
            if (!(task.IsOwner | hasPermissions) &&
                task.UserStatus(accountID) == StatusEnum.Rejected)
                return string.Format(Errors.ErrorTaskIsRejected, task.EntityID);

            //check sender or hasPermissions
            if (!(task.IsAdmin | hasPermissions) &&
                IsStatusDoneCancelledFrozen(task.UserStatus(accountID)) &&
                CompleteAction != CompleteActionEnum.Unfreeze)
                return string.Format(Errors.ErrorTaskIsFinalized, task.EntityID);

            //Check Complete        	
            if (CompleteAction == CompleteActionEnum.Complete)
            {
                // Completing needs ownership, the bypass flag, or the Recipient right on the task.
                if (!(task.IsOwner | hasPermissions) &&
                    !task.HasRight(accountID, DocRightsEnum.Recipient))
                    return string.Format(Errors.ErrorTaskNoPermissionComplete, task.EntityID);
            }

            // A draft task can never be completed, even by its owner; unfreezing a draft is
            // blocked only for callers who are neither owner nor bypassed.
            if ((CompleteAction == CompleteActionEnum.Complete && task.UserStatus(accountID) == StatusEnum.Draft) ||
                (CompleteAction == CompleteActionEnum.Unfreeze && task.UserStatus(accountID) == StatusEnum.Draft &&
                 !(task.IsOwner | hasPermissions)))
                return string.Format(Errors.ErrorTaskStatusDraft, task.EntityID);

            //Check Cancel
            if (CompleteAction == CompleteActionEnum.Cancel || CompleteAction == CompleteActionEnum.Freeze)
            {
                // Cancel and Freeze share one rule: only the owner or a bypassed caller may apply
                // them.
                if (!(task.IsOwner | hasPermissions))
                    return string.Format(Errors.ErrorTaskNoPermissionCancel, task.EntityID);
            }

            //check template rules
            if (task.CustomTemplateID > 0)
            {
                // The template is loaded under a principal built with ID 1 and the Administrator
                // role rather than the caller's account.
                PrincipalItem pi = new PrincipalItem
                {
                    PrincipalID = 1,
                    Role = UserRoleEnum.Administrator.ToString()
                };

                FullTemplate template =
                    SelraNia.Server.Data.Dashboard.TemplateModal.Modal.GetTemplate(pi, 1, task.CustomTemplateID,
                        false);
                // A template that cannot be found, or that has no rules, adds no restriction and
                // the method falls through to success.
                if (template != null)
                {
                    if (template.Rules != null && template.Rules.Count > 0)
                    {
                        // bResult holds the running result of the on-close rules and starts true,
                        // so a template whose rules contain no on-close rule passes.
                        var bResult = true;
                        List<ConditionBase> conditions = template.Rules;

                        List<Rule> onCloseRules = new List<Rule>();
                        foreach (ConditionBase cb in conditions)
                        {
                            // Every entry in template.Rules is cast to Rule; an entry of another
                            // ConditionBase type would throw InvalidCastException here.
                            Rule rule = (Rule) cb;
                            if (rule.RuleID == 4) //onClose
                                onCloseRules.Add(rule);
                        }

                        if (onCloseRules.Count > 0)
                        {
                            // The item is fetched once and shared by every on-close rule
                            // evaluation below.
                            Item item = WebModal.Modal.GetItem(accountID, task.EntityID, true, -1, false);
                            foreach (Rule onCloseRule in onCloseRules)
                            {
                                bool resultBase =
                                    SelraNia.Server.Data.Dashboard.BusinessLogic.RulesHelper.Instance.RuleApplies(
                                        onCloseRule, accountID,
                                        item, template);
                                // A rule marked "NOT" has its result inverted before it is
                                // combined.
                                if (onCloseRule.Not == "NOT") resultBase = !resultBase;
                                // An OR rule ends evaluation with success when everything before
                                // it was true; otherwise its own result replaces the running
                                // value. Trace: rules A(false) then B(OR, true) give bResult
                                // false, then true, so closing is allowed. Rules A(true) then
                                // B(OR) return "" at B without evaluating the rest. Any other
                                // AndOr value is combined with AND.
                                if (onCloseRule.AndOr == "OR")
                                {
                                    if (bResult)
                                        return "";
                                    else
                                        bResult = resultBase;
                                }
                                else
                                    bResult &= resultBase;
                            }
                        }

                        // Only a false combined result blocks closing, and the message joins the
                        // cannot-complete error with the template-rules reason.
                        if (!bResult)
                            return string.Format(
                                $"{Errors.ErrorTaskCannotComplete}: {Common.Resources.Strings.DueTheTemplateRules}",
                                task.EntityID);
                    }
                }
            }

            return "";
        }


        /// <summary>
        /// Returns "" when the account may reopen the task, otherwise an error message.
        /// </summary>
        private string CanReopen(Task task, long accountID, bool hasPermission = false)
        {
            // A routed task can be reopened only by its owner or a caller passing hasPermission;
            // this is checked before the process-manager test, so a process manager who is not the
            // owner is still refused.
            if (task.Routed && !(task.IsOwner | hasPermission))
                return Errors.ErrorTaskIsRouted;

            // The task's own CanReopen or CanUnreject flag is enough to allow reopening.
            if (task.CanReopen || task.CanUnreject)
                return String.Empty;

            // A process manager of the task's custom template may reopen even when the task flags
            // do not allow it.
            if (DashboardModal.Modal.IsProcessManager(accountID, task.CustomTemplateID))
                return String.Empty;

            return Errors.ErrorTaskNotComplete;
        }


        /// <summary>
        /// Only the task owner may unreject, and only while at least one recipient is in Rejected
        /// status; a task with no recipients returns the not-rejected error.
        /// </summary>
        private string CanUnreject(Task task, long accountID)
        {
            if (!task.IsOwner)
                return Errors.ErrorTaskOnlyCreatorCanReopen;

            foreach (long recipient in task.DocUsers(DocRightsEnum.Recipient))
                if (task.UserStatus(recipient) == StatusEnum.Rejected)
                    return "";

            return Errors.ErrorTaskNotRejected;
        }


        /// <summary>
        /// Returns "" when the account may reject the task; status checks come before the rights
        /// checks, so a draft or finalized task reports its status error even to callers who lack
        /// rights.
        /// </summary>
        private string CanReject(Task task, long accountID, bool hasPermissions = false)
        {
            if (task.UserStatus(accountID) == StatusEnum.Rejected)
                return Errors.ErrorTaskIsRejected;

            if (task.UserStatus(accountID) == StatusEnum.Draft)
                return Errors.ErrorTaskStatusDraft;

            if (IsStatusDoneCancelledFrozen(task.UserStatus(accountID)))
                return Errors.ErrorTaskIsFinalized;

            // The originator cannot reject unless hasPermissions is set, even when the originator
            // is also a recipient.
            if (task.IsOriginator && !hasPermissions)
                return Errors.ErrorTaskCreatorCannotReject;

            // Taken together the two branches mean only a recipient may reject, and only when the
            // task's flags include AllowReject; every other caller gets the no-permission error.
            if (task.HasRight(accountID, DocRightsEnum.Recipient) && !((task.Flags & OptionsFlags.AllowReject) > 0) || !task.HasRight(accountID, DocRightsEnum.Recipient)) return Errors.ErrorTaskNoPermissionReject;

            return String.Empty;
        }

        /// <summary>
        /// Returns "" when the account may forward the task to newRecipients, otherwise the first
        /// failing error; ignorePermission stands in for ownership in the rejected and
        /// non-recipient checks.
        /// </summary>
        public string CanForward(Task task, long accountID, long[] newRecipients, bool ignorePermission = false)
        {
            if (task.UserStatus(accountID) == StatusEnum.Rejected && !(task.IsOwner | ignorePermission))
                return Errors.ErrorTaskIsRejected + Errors.ErrorTaskNoPermissionForward;

            // A user who has already forwarded the task gets the routed error and cannot forward
            // again.
            if (task.UserStatus(accountID) == StatusEnum.Forwarded)
                return Errors.ErrorTaskIsRouted;

            // A non-recipient may forward only as owner or with ignorePermission; a recipient
            // needs the AllowForward flag whatever its ownership.
            if (!task.HasRight(accountID, DocRightsEnum.Recipient) && !(task.IsOwner | ignorePermission) ||
                task.HasRight(accountID, DocRightsEnum.Recipient) && !((task.Flags & OptionsFlags.AllowForward) > 0))
                return Errors.ErrorTaskNoPermissionForward;

            if (IsStatusDoneCancelledFrozen(task.UserStatus(accountID)))
                return Errors.ErrorTaskIsFinalized;

            // When the task sits in folder 101 for this account, the ErrorTaskInRecycle message is
            // returned.
            if (task.FolderID(accountID) == 101)
                return Errors.ErrorTaskInRecycle;

            // A null or empty list is refused before any lookup, so the loop below always has
            // targets.
            if (newRecipients == null || newRecipients.Length == 0)
                return Errors.ErrorTaskEmptyNewRecipient;

            // Listing yourself among the new recipients is refused.
            if (UtilitiesFormat.ArrayContains(newRecipients, accountID))
                return Errors.ErrorTaskCannotForwardYourself;

            // Forwarding to anyone who is already a recipient fails. Trace: current [5,6] and new
            // [7,6] collect "6," and return the other-recipients error; new [7,8] collect nothing
            // and pass.
            long[] currentRecipients = task.DocUsers(DocRightsEnum.Recipient);
            String found = "";

            foreach (long recipient in newRecipients)
                if (UtilitiesFormat.ArrayContains(currentRecipients, recipient))
                    found += recipient + ",";

            if (!found.Equals(""))
            {
                return Errors.ErrorTaskCannotForwardOtherRecipients;
            }

            return "";
        }

        /// <summary>
        /// Validates that start precedes planned via Validator.IsStartDateBeforeEndDate, logging
        /// both dates and the result at debug level.
        /// </summary>
        private bool CheckDates(DateTime start, DateTime planned)
        {
	        // The server setting UseDateTime decides whether times of day take part in the
	        // comparison.
	        var useTimeSetting = GlobalSettings.ServerSettings["SelraNia.Server"].AsBool("UseDateTime");

            if (!useTimeSetting)
            {
                //remove time from dates to make date comparison without time
                start = start.Date;
                // With times off, a start of 10:00 and a due of 08:00 on the same day compare as
                // equal calendar dates.
                planned = planned.Date;
            }
            else
            {
                // With times on, only the seconds of the start are dropped: 10:15:42 becomes
                // 10:15:00, and the planned time is left as is.
                start = start.AddSeconds(-start.Second);
            }

            bool valid = Validator.IsStartDateBeforeEndDate(start, planned);
            Log.ServerLog.Debug("StartDate=" + start.ToString());
            Log.ServerLog.Debug("EndDate=" + planned.ToString());
            Log.ServerLog.Debug("isDatesOk=" + valid.ToString());
            return valid;
        }


        /// <summary>
        /// Passes when the subject has any non-whitespace character or the description is non-null
        /// and non-empty; a description of " " alone counts as present, while a subject of " " does
        /// not.
        /// </summary>
        private bool CheckSubjectDescription(String subject, String description)
        {
            return ((!String.IsNullOrWhiteSpace(subject)) || (description != null && !description.Equals("")));
        }


        /// <summary>
        /// Applies the difference between two recipient lists for the Recipient or CC role. Trace:
        /// old [1,2,3] and new [2,4] add [4] and remove [1,3]. Any other role changes nothing, and
        /// both arrays must be non-null because both are enumerated.
        /// </summary>
        private void SetTaskRecipients(long taskID, long[] newRecip, long[] oldRecip, DocRightsEnum role)
        {
            ArrayList additions = new ArrayList();
            ArrayList deletions = new ArrayList();

            foreach (long recipient in newRecip)
                if (!UtilitiesFormat.ArrayContains(oldRecip, recipient))
                    additions.Add(recipient);

            foreach (long recipient in oldRecip)
                if (!UtilitiesFormat.ArrayContains(newRecip, recipient))
                    deletions.Add(recipient);

            // Additions are sent before deletions, each as a single batch call, and a side with no
            // changes makes no call.
            if (additions.Count > 0)
            {
                long[] result = new long[additions.Count];
                additions.CopyTo(result);

                switch (role)
                {
                    case DocRightsEnum.Recipient:
                        AddToRecipients(taskID, result);
                        break;
                    case DocRightsEnum.CC:
                        AddCCRecipients(taskID, result);
                        break;
                }
            }

            if (deletions.Count > 0)
            {
                long[] result = new long[deletions.Count];
                deletions.CopyTo(result);
                switch (role)
                {
                    case DocRightsEnum.Recipient:
                        RemoveToRecipients(taskID, result);
                        break;
                    case DocRightsEnum.CC:
                        RemoveCCRecipients(taskID, result);
                        break;
                }
            }
        }



        /// <summary>
        /// Runs the full update check with the status check enabled and no permission bypass.
        /// </summary>
        private string GeneralCheckForUpdate(Task task, TaskDetails taskDetails, long accountID)
        {
            return GeneralCheckForUpdate(task, taskDetails, accountID, true);
        }


        /// <summary>
        /// Returns "" when the update described by taskDetails is allowed, otherwise the first
        /// failing error in this order: subject and description, dates, attachments, finalized
        /// status, originator change.
        /// </summary>
        private string GeneralCheckForUpdate(Task task, TaskDetails taskDetails, long accountID, bool checkStatus,
			bool hasPermission = false)
        {
            if ((taskDetails.DetailMask & TaskDetails.DetailMaskEnum.Subject) == TaskDetails.DetailMaskEnum.Subject ||
                (taskDetails.DetailMask & TaskDetails.DetailMaskEnum.Description) == TaskDetails.DetailMaskEnum.Description)
            {
                // The check sees the merged result: a changed subject is tested with the stored
                // description, so clearing only the subject passes while the stored description is
                // non-empty.
                if (!CheckSubjectDescription((taskDetails.DetailMask & TaskDetails.DetailMaskEnum.Subject) != TaskDetails.DetailMaskEnum.Subject
                    ? task.Subject : taskDetails.Subject,
                    (taskDetails.DetailMask & TaskDetails.DetailMaskEnum.Description) != TaskDetails.DetailMaskEnum.Description
                    ? task.DescriptionText : taskDetails.DescriptionText))
                {
                    return Errors.ErrorTaskEmptySubjectDescription;
                }
            }

            // start and complete date check
            if ((taskDetails.DetailMask & TaskDetails.DetailMaskEnum.StartDate) == TaskDetails.DetailMaskEnum.StartDate ||
                (taskDetails.DetailMask & TaskDetails.DetailMaskEnum.DatePlannedComplete) == TaskDetails.DetailMaskEnum.DatePlannedComplete)
            {
                // Dates are merged the same way, so moving only the start past the stored due date
                // fails here.
                if (!CheckDates((taskDetails.DetailMask & TaskDetails.DetailMaskEnum.StartDate) != TaskDetails.DetailMaskEnum.StartDate
                        ? task.StartDate : taskDetails.DateStart,
                    (taskDetails.DetailMask & TaskDetails.DetailMaskEnum.DatePlannedComplete) !=
                    TaskDetails.DetailMaskEnum.DatePlannedComplete ? task.DueDate : taskDetails.DatePlannedComplete))
                {
                    return Errors.ErrorTaskCompleteDateBeforeStart;
                }
            }

            if ((taskDetails.DetailMask & TaskDetails.DetailMaskEnum.Atachments) ==
                TaskDetails.DetailMaskEnum.Atachments)
            {
                // Changing attachments needs the permission flag, ownership, or a Recipient or CC
                // right on a task flagged AllowAttach.
                if (!hasPermission)
                {
                    if (!task.IsOwner)
                    {
                        if (!(task.HasRight(accountID, DocRightsEnum.Recipient) ||
                              task.HasRight(accountID, DocRightsEnum.CC)) ||
                            !task.HasFlag(OptionsFlags.AllowAttach))
                            return Errors.ErrorDocNoPermissionUpdate;
                    }
                }
            }

            // status check
            if (checkStatus && IsStatusDoneCancelledFrozen(task.UserStatus(accountID)))
            {
                return Errors.ErrorTaskIsFinalized;
            }

            // The originator may be changed only while the caller's status is still Draft;
            // checkStatus does not affect this test.
            if ((taskDetails.DetailMask & TaskDetails.DetailMaskEnum.Originator) ==
                TaskDetails.DetailMaskEnum.Originator &&
                task.UserStatus(accountID) != StatusEnum.Draft)
                return Errors.ErrorTaskChangeCreatorDraftOnly;

            return "";
        }

        /// <summary>
        /// enforce vacations on due date settings
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="recipients"></param>
        public void FixTaskVacationsDueDate(Doc doc, long[] recipients)
        {
            // Tasks whose template runs a state machine are skipped as well as non-task documents,
            // so only plain tasks get their due date moved.
            Log.GetLog().Debug(string.Format("Entering FixTaskVacationsDueDate, docID: {0}, recipients count: {1}",
                doc.EntityID, recipients.Length));
            var useDateTime = DashboardModal.Modal.UseDateTime(doc.CustomTemplateID);
            Task task = null;

            // today we enforce vacations only on tasks (not decisions)
            if (doc.DocType != DocTypeEnum.Task)
            {
                Log.GetLog().Debug(
                    string.Format("doc {0} is not a task, Exiting FixTaskVacationsDueDate", doc.EntityID));
                return;
            }

            task = (Task) doc;

            // not supposed to happen
            if (doc.HasStateMachine)
            {
                Log.GetLog().Debug(string.Format("doc {0} is a decision, Exiting FixTaskVacationsDueDate", doc.EntityID));
                return;
            }

            // Both enforcement switches come from the SelraNia.Server settings and are passed
            // unchanged to whichever calculation runs.
            bool EnforceVacationDaysInDueDate =
                GlobalSettings.ServerSettings["SelraNia.Server"].AsBool("EnforceVacationDaysInDueDate");
            bool EnforceWorkDaysInDueDate =
                GlobalSettings.ServerSettings["SelraNia.Server"].AsBool("EnforceWorkDaysInDueDate");

            // The dispatcher setting is a comma-separated list of template IDs compared as exact
            // strings; "12,15" matches template 15, and an empty setting matches no template.
            var templates = GlobalSettings.ServerSettings["SelraNia.Dispatcher"].AsString("EnforceTaskDurationTemplates");
            var isValidTemplateID = !string.IsNullOrEmpty(templates) && templates.Split(',')
                                                             .Contains(doc
                                                                 .CustomTemplateID.ToString());

            bool isDueDateChanged = false;
            string msg = string.Empty; // used for switch statment activity name

            DateTime newDueDate;
            // The time-aware calculation runs only when the template uses date-time and is listed
            // in that setting; every other task takes the date-only calculation with the
            // useDateTime flag passed through.
            if (useDateTime && isValidTemplateID)
            {
                //with time
                newDueDate = GetNewDueDateTimeForTask(task.StartDate, task.DueDate, recipients, EnforceVacationDaysInDueDate,
                    EnforceWorkDaysInDueDate, ref isDueDateChanged, ref msg);
            }
            else
            {
                //without time
                newDueDate = GetNewDueDateForTask(task.DueDate, recipients, EnforceVacationDaysInDueDate,
                    EnforceWorkDaysInDueDate, useDateTime, ref isDueDateChanged, ref msg);
            }

            // The calculators set isDueDateChanged through ref, and only then is anything written
            // or recorded.
            if (!isDueDateChanged)
            {
                Log.GetLog().Debug("Due date doesnt need changing, Exiting FixTaskVacationsDueDate");
                return;
            }

            Log.GetLog().Debug(string.Format("Setting new DueDate to {0}", newDueDate.ToString()));

            // update DueDate in DB
            TaskDetails newTaskDetails = new TaskDetails();
            // Only DatePlannedComplete is set in the new details, so the update touches no other
            // field.
            newTaskDetails.Set(TaskDetailsValidFields.DatePlannedComplete, newDueDate);
            Log.GetLog().Debug("Updating task");
            long datechanges;
            TaskCommands.UpdateTask(task.EntityID, -1, newTaskDetails, task, -1, null, out datechanges, true);

            DateTime oldTaskDueDate = task.DueDate;

            // set activity
            Log.GetLog().Debug("Adding due date changed activity to task");
            StandAloneLogic logic = (StandAloneLogic) GlobalSettings.Logic.StandAloneLogic;
            // The activity records the old and new due dates with the inverse of useDateTime as
            // the formatting flag, and msg carries the reason code the calculator set.
            logic.AddDocActivity(task.EntityID, ActivityTypeEnum.dtDueDateChanged,
                string.Empty, string.Empty, Activity.DateToString(oldTaskDueDate, !useDateTime),
                Activity.DateToString(newDueDate, !useDateTime), msg);

            Log.GetLog().Debug("Exiting FixTaskVacationsDueDate");
        }

        /// <summary>
        /// returns a new duedate for a task based on recipients' working hours / vacation
        /// for SelraNia.PM task taskduration template ONLY
        /// </summary>
        /// <param name="startDate"></param>
        /// <param name="dueDate"></param>
        /// <param name="recipients"></param>
        /// <param name="enforceVacation"></param>
        /// <param name="enforceWorkDays"></param>
        /// <param name="isDueDateChanged"></param>
        /// <param name="msg"></param>
        /// <returns></returns>
        public DateTime GetNewDueDateTimeForTask(DateTime startDate, DateTime dueDate, long[] recipients,
            bool enforceVacation, bool enforceWorkDays, ref bool isDueDateChanged, ref string msg)
        {
            // originalDueDate holds the latest due date found so far and is the value returned.
            var originalDueDate = dueDate;
            Log.GetLog().DebugFormat(
                "Entering GetNewDueDateTimeForTask, startDate: {0} dueDate: {1}, recipients count: {2}, enforceVacation: {3}, enforceWorkDays: {4}, msg: {5}",
                startDate.ToString(), dueDate.ToString(), recipients.Length, enforceVacation.ToString(),
                enforceWorkDays.ToString(), msg);

            // DateTime.MinValue marks a task without a due date, and it is returned unchanged.
            if (dueDate == DateTime.MinValue)
            {
                Log.GetLog().DebugFormat("Exiting GetNewDueDateTimeForTask, Due date is null not changed");
                return dueDate;
            }

            // When work days are enforced, each found recipient's due date is computed separately
            // and the latest is kept. Trace: a due of Monday 12:00 with recipients giving Monday
            // 12:00 and Tuesday 10:00 returns Tuesday 10:00 with msg "NOT_WORK_WEEK". Recipients
            // whose principal cannot be loaded are skipped, and vacation enforcement then happens
            // inside GetDueDateForPrincipal.
            if (enforceWorkDays)
            {
                // iterate recipients
                // get recipient principalitem
                // start calculat
                foreach (long principalID in recipients)
                {
                    PrincipalItem principal = DashboardModal.Modal.GetPrincipal(principalID, false, false);

                    if (principal != null)
                    {
                        var newDueDate = GetDueDateForPrincipal(startDate, dueDate, principal, enforceVacation);
                        if (newDueDate > originalDueDate)
                        {
                            originalDueDate = newDueDate;
                            isDueDateChanged = true;
                            msg = "NOT_WORK_WEEK";
                        }
                    }
                }
            }
            else if (enforceVacation)
            {
                // Vacations are looked up for the due date itself and split into per-principal and
                // per-group dictionaries for the day-count helper.
                var vacations = WebModal.Modal.GetVacationsByDate(dueDate);
                Dictionary<long, ABVacation> principalsVacationsDic = new Dictionary<long, ABVacation>();
                Dictionary<string, ABVacation> groupsVacationsDic = new Dictionary<string, ABVacation>();
                FillVacationsDic(vacations, ref principalsVacationsDic, ref groupsVacationsDic);

                int daysAdd = GetDaysToAddToDueDateVacationCheck(dueDate, recipients, principalsVacationsDic,
                    groupsVacationsDic, ref msg);
                // After the date is pushed forward, the method calls itself with the new date so
                // the new day is checked for vacations too; isDueDateChanged is a ref, so it stays
                // true through the recursion.
                if (daysAdd > 0)
                {
                    Log.GetLog().Debug(
                        string.Format(
                            "Checking Vacations after adding {0} days to due date (due to vacation)", daysAdd.ToString()));
                    isDueDateChanged = true;
                    return GetNewDueDateTimeForTask(startDate, dueDate.AddDays(daysAdd), recipients, enforceVacation,
                        enforceWorkDays, ref isDueDateChanged, ref msg);
                }
            }

            Log.GetLog().DebugFormat("Exiting GetNewDueDateTimeForTask, originalDueDate: {0} newDueDate {1}",
                dueDate.ToString(), originalDueDate.ToString());
            return originalDueDate;
        }

        /// <summary>
        /// Computes one principal's due date by spreading the task's planned minutes over that
        /// principal's working windows, starting from startDate. A due date that already falls on a
        /// working day and hour is returned unchanged, as is the start date for a missing principal
        /// or one whose ID is not positive.
        /// </summary>
        private DateTime GetDueDateForPrincipal(DateTime startDate, DateTime dueDate, PrincipalItem principal,
            bool enforceVacation)
        {
            DateTime newDueDate = startDate;
            DateTime newToDate = DateTime.Now;
            if (principal != null && principal.PrincipalID > 0)
            {
                Log.GetLog().Debug("Entering GetDueDateForPrincipal");
                if (!(isWorkingDay(dueDate, principal) && isWorkingHour(dueDate, principal)))
                {
                    // calculate after now. if its totaly in the past, well... IDK
                    double tasksMinutes = (dueDate - startDate).TotalMinutes;
                    // If the due date precedes the start by a minute or more, the loop never runs
                    // and the result is counted from newToDate's initial value, DateTime.Now.
                    while (tasksMinutes > -1)
                    {
                        // check if it is a working day for the principal
                            // if no, promote day by 1 (datetime.date.addDays)
                        // get from and to hours for principal for that day
                            // if not exists (0-24), promote day by 1, then go above
                        // get the from hour to begin calculating at. 
                            // the tasks dispatching time may be before working hours,
                            // in which case use from hours
                        // get the to hour to end calculating at.
                            // if startCalculating time is after To time, promote next day 
                            // substract the ToTime - FromTime from minutes to decide to promote day or not
                            // set tasksMinutes
                            // promote day
                            // if no more tasksMinutes break
                            // otherwise start over

                        var fromMinutes = GetMinutesForPrincipal(newDueDate, principal, "From");
                        // A negative From value leaves the day without a window, so no minutes are
                        // consumed and the day is skipped.
                        if (fromMinutes > -1)
                        {
                            DateTime fromTime = newDueDate.Date.AddMinutes(fromMinutes);
                            // On the first day the window starts at the later of the working start
                            // time and the task's start.
                            if (startDate > fromTime)
                                fromTime = startDate;
                            var toMinutes = GetMinutesForPrincipal(newDueDate, principal, "To");
                            newToDate = newDueDate.Date.AddMinutes(toMinutes);
                            // A start after the day's end time consumes nothing and moves to the
                            // next midnight.
                            if (fromTime > newToDate)
                            {
                                // fromTime after toTime for the day, promote day and continue
                                newDueDate = newDueDate.Date.AddDays(1);
                                continue;
                            }

                            if (enforceVacation)
                            {
                                var vacations = WebModal.Modal.GetVacationsByDate(newDueDate);
                                Dictionary<long, ABVacation> principalsVacationsDic = new Dictionary<long, ABVacation>();
                                Dictionary<string, ABVacation> groupsVacationsDic = new Dictionary<string, ABVacation>();
                                FillVacationsDic(vacations, ref principalsVacationsDic, ref groupsVacationsDic);
                                string msg = string.Empty;
                                // The single-principal vacation lookup is passed the original
                                // dueDate together with the vacations of the day being examined;
                                // any days reported skip that whole day without consuming minutes.
                                int daysAdd = GetDaysToAddToDueDateVacationCheck(dueDate,
                                    new[] {principal.PrincipalID}, principalsVacationsDic,
                                    groupsVacationsDic, ref msg);
                                if (daysAdd > 0)
                                {
                                    Log.GetLog().DebugFormat(
                                        "Checking Vacations after adding {0} days to due date (due to vacation) msg: '{1}'",
                                        daysAdd.ToString(), msg);
                                    newDueDate = newDueDate.Date.AddDays(1);
                                    continue;
                                }
                            }

                            // calculate between from and newToDate
                            tasksMinutes -= (newToDate - fromTime).TotalMinutes;
                        }

                        newDueDate = newDueDate.Date.AddDays(1);
                    }

                    // tasksMinutes is zero or negative here, so adding it steps back from the last
                    // window's end to the moment the duration ran out.
                    newDueDate = newToDate.AddMinutes(tasksMinutes);
                    Log.GetLog().DebugFormat("Exiting GetDueDateForPrincipal new DueDate {0} for principal {1}",
                        newDueDate.ToString(), principal.PrincipalID);
                }
                else
                {
                    return dueDate;
                }
            }

            return newDueDate;
        }

        /// <summary>
        /// check if day is a work day for a given principal
        /// taking in account hours is not scope (yet)
        /// </summary>
        /// <param name="date"></param>
        /// <param name="principal"></param>
        /// <returns></returns>
        public bool isWorkingDay(DateTime date, PrincipalItem principal)
        {
            Log.GetLog().DebugFormat("Entering isWorkingDay principalID {0}", principal.PrincipalID);
            bool workingDay = true;
            if (date != DateTime.MinValue && principal != null && principal.PrincipalID > 0)
            {
                switch (date.DayOfWeek)
                {
                    case DayOfWeek.Sunday:
                        if (principal.WorkWeek.WorkDays == "Mon-Fri")
                        {
                            workingDay = false;
                        }

                        break;
                    case DayOfWeek.Friday:
                        if (principal.WorkWeek.WorkDays == "Sun-Thu")
                        {
                            workingDay = false;
                        }

                        break;
                    case DayOfWeek.Saturday:
                        workingDay = false;
                        break;
                    default:
                        break;
                }
            }

            Log.GetLog().DebugFormat("isWorkingDay returned {0}", workingDay);
            return workingDay;
        }

        /// <summary>
        /// check if hour is during working hours or not
        /// takin in account only the principal's workWeek
        /// </summary>
        /// <param name="date"></param>
        /// <param name="principal"></param>
        /// <returns></returns>
        public bool isWorkingHour(DateTime date, PrincipalItem principal)
        {
            Log.GetLog().DebugFormat("Entering isWorkingHour principalID {0}", principal.PrincipalID);
            bool isWorkHour = true;
            if (date != DateTime.MinValue && principal != null && principal.PrincipalID > 0)
            {
                try
                {
                    int hours, mins;
                    TimeSpan fromHour = TimeSpan.Zero;
                    TimeSpan toHour = TimeSpan.Zero;
                    // A value that does not split into two parseable numbers is logged, and its
                    // bound stays TimeSpan.Zero.
                    string[] fromParts = principal.WorkWeek.WorkHours[(int) date.DayOfWeek].FromHour.Split(':');
                    if (fromParts.Length > 1 && Int32.TryParse(fromParts[0], out hours) &&
                        Int32.TryParse(fromParts[1], out mins))
                    {
                        fromHour = new TimeSpan(hours, mins, 0);
                    }
                    else
                    {
                        Log.GetLog().DebugFormat("isWorkingHour failed parsing from hour " +
                            principal.WorkWeek.WorkHours[(int) date.DayOfWeek].FromHour);
                    }

                    string[] toParts = principal.WorkWeek.WorkHours[(int) date.DayOfWeek].ToHour.Split(':');
                    if (toParts.Length > 1 && Int32.TryParse(toParts[0], out hours) &&
                        Int32.TryParse(toParts[1], out mins))
                    {
                        toHour = new TimeSpan(hours, mins, 0);
                    }
                    else
                    {
                        Log.GetLog().DebugFormat("isWorkingHour failed parsing to hour " +
                            principal.WorkWeek.WorkHours[(int) date.DayOfWeek].ToHour);
                    }

                    // A zero bound is never enforced, so a From of "00:00" or one that failed to
                    // parse lets every earlier time pass; with From "08:30", 08:00 returns false.
                    if (fromHour != TimeSpan.Zero && date.TimeOfDay < fromHour)
                    {
                        isWorkHour = false;
                    }
                    else if (toHour != TimeSpan.Zero && date.TimeOfDay > toHour)
                    {
                        isWorkHour = false;
                    }
                }
                catch (Exception e)
                {
                    // Any exception, such as a missing WorkWeek or a short WorkHours array, is
                    // logged and the result stays true, so the hour counts as working.
                    Log.GetLog().Error("isWorkingHour failed!", e);
                }
            }

            Log.GetLog().Debug("isWorkingDay returned " + isWorkHour);
            return isWorkHour;
        }
        #endregion
    }
}
