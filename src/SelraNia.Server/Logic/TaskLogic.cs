/*
 * Manages the recipient lists of a task document and exposes paired before/after events for task
 * operations. The To and CC add/remove methods differ only in the right they pass on: Recipient
 * for To, Viewer for CC. UpdateUsers runs one pipeline: it raises the cancellable before event,
 * loads the task, and expands groups into members outside draft-like statuses. It then checks
 * permissions, user existence and the user-count limit, writes the To list and then the CC list,
 * and queues Receive distributions for newly added users. Finally it stores tracked field changes,
 * reloads the task and raises the after and entity-updated notifications. The SetTaskDetails
 * overloads only fill in default arguments for a fuller overload.
 */
using System;
using System.Collections.Generic;
using SelraNia.Common.Logging;
using SelraNia.Common.Types;
using SelraNia.Common.Entities;
using SelraNia.Common;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using SelraNia.Common.API;
using SelraNia.Server.Data;
using SelraNia.Server.Calculations;
using static SelraNia.Server.AdminConsole.AdminModal;
using SelraNia.Shared.Resources;
using Messages = SelraNia.Shared.Resources.Messages;

namespace SelraNia.Server.Logic
{
    /// <summary>
    /// Tasks Logic
    /// </summary>
    public partial class TaskLogic : DocLogic, ITaskLogic
    {
        #region Events

        /// <summary>
        /// Of these events, UpdateUsers raises only the UpdateTaskUsers pair; its before handler
        /// can set Cancel on the event args to stop the update.
        /// </summary>
        public event BeforeCompleteTaskEventHandler OnBeforeCompleteTask;
        public event AfterCompleteTaskEventHandler OnAfterCompleteTask;

        public event BeforeCreateTaskEventHandler OnBeforeCreateTask;
        public event AfterCreateTaskEventHandler OnAfterCreateTask;

        public event BeforeUpdateTaskEventHandler OnBeforeUpdateTask;
        public event AfterUpdateTaskEventHandler OnAfterUpdateTask;

        public event BeforeForwardTaskEventHandler OnBeforeForwardTask;
        public event AfterForwardTaskEventHandler OnAfterForwardTask;

        public event BeforeRejectTaskEventHandler OnBeforeRejectTask;
        public event AfterRejectTaskEventHandler OnAfterRejectTask;

        public event BeforeReopenTaskEventHandler OnBeforeReopenTask;
        public event AfterReopenTaskEventHandler OnAfterReopenTask;

        public event BeforeChangeTaskCreatorEventHandler OnBeforeChangeTaskCreator;
        public event AfterChangeTaskCreatorEventHandler OnAfterChangeTaskCreator;

        public event BeforeSetReminderForMeEventHandler OnBeforeSetReminderForMe;
        public event AfterSetReminderForMeEventHandler OnAfterSetReminderForMe;

        public event BeforeSetReminderForRecipientsEventHandler OnBeforeSetReminderForRecipients;
        public event AfterSetReminderForRecipientsEventHandler OnAfterSetReminderForRecipients;

        public event BeforeDuplicateTaskEventHandler OnBeforeDuplicateTask;
        public event AfterDuplicateTaskEventHandler OnAfterDuplicateTask;

        public event BeforeUpdateTaskUsersEventHandler OnBeforeUpdateTaskUsers;
        public event AfterUpdateTaskUsersEventHandler OnAfterUpdateTaskUsers;

        /// <summary>
        /// The new modifier hides the DocLogic events of the same name, so a handler attached
        /// through a DocLogic-typed reference goes to the base event, not this one.
        /// </summary>
        new public event NotificationEventHandler OnBeforeNotification;

        new public event NotificationEventHandler OnNotification;

        #endregion

        #region ITaskLogic Members

        /// <summary>
        /// Adding CC recipients to Task instance
        /// </summary>
        /// <param name="taskID">Task ID</param>
        /// <param name="ccRecipients">CC recipients (Principals' ID's)</param>
        /// <returns>Task</returns>
        public Doc AddCCRecipients(long taskID, long[] ccRecipients)
        {
            // CC recipients are stored as users holding the Viewer right, so adding CC recipients
            // is AddUsers with Viewer.
            return AddUsers(taskID, ccRecipients, DocRightsEnum.Viewer, true);
        }

        /// <summary>
        /// Removing CC recipients from Task instance.
        /// </summary>
        /// <param name="taskID">Task ID</param>
        /// <param name="ccRecipients">CC recipients (Principals' ID's)</param>
        /// <returns>Task</returns>
        public Doc RemoveCCRecipients(long taskID, long[] ccRecipients)
        {
            // Removal mirrors AddCCRecipients and uses the same Viewer right, so it affects only
            // the CC role.
            return RemoveUsers(taskID, ccRecipients,
            DocRightsEnum.Viewer, true);
        }

        /// <summary>
        /// Adding To recipients to Task instance
        /// </summary>
        /// <param name="taskID">Task ID</param>
        /// <param name="toRecipients">To recipients (Principals' ID's)</param>
        /// <returns>Task</returns>
        public Doc AddToRecipients(long taskID, long[] toRecipients)
        {
            // To recipients are users holding the Recipient right; the last argument is passed on
            // unchanged, as in the CC methods.
            return AddUsers(taskID, toRecipients, DocRightsEnum.Recipient, true);
        }

        /// <summary>
        /// Removing To recipients from Task instance.
        /// </summary>
        /// <param name="taskID">Task ID</param>
        /// <param name="toRecipients">To recipients (Principals' ID's)</param>
        /// <returns>Task</returns>
        public Doc RemoveToRecipients(long taskID, long[] toRecipients)
        {
            // Same call shape as AddToRecipients; only Recipient-right entries are targeted.
            return RemoveUsers(taskID, toRecipients, DocRightsEnum.Recipient, true);
        }

        /// <summary>
        /// Updates task CC and To users and notify
        /// </summary>
        /// <param name="docID">task ID</param>
        /// <param name="toRecipients">recipients to Add/Remove</param>
        /// <param name="ccRecipients">recipients to Add/Remove</param>
        /// <param name="addActivity">allow creation of activity, true by default</param>
        public Doc UpdateUsers(long docID, ref long[] toRecipients, ref long[] ccRecipients, bool addActivity = true)
        {
            // The session supplies two IDs used separately below: AccountID for rights and
            // settings lookups, and UserID recorded as the acting principal.
            CommonSessionInfo sessionInfo = CommonSessionInfo.GetThreadSession();
            // Every log entry written inside this block is prefixed with the session text.
            using (Log.GetLog().AddWrapperText(sessionInfo.ToString()))
            {
                try
                {
                    // The before event runs ahead of any load or write, so a cancel leaves the
                    // task untouched.
                    if (OnBeforeUpdateTaskUsers != null)
                    {
                        BeforeUpdateTaskUsersEventArgs eventArgs = new BeforeUpdateTaskUsersEventArgs(docID, toRecipients, ccRecipients);
                        OnBeforeUpdateTaskUsers(this, eventArgs);
                        if (eventArgs.Cancel)
                        {
                            // The handler's message is folded into the error text, and the cancel
                            // reaches the caller as a LogicException, passing through the catch
                            // below without being logged.
                            throw new SelraNia.Common.Logging.LogicException(String.Format(Messages.Errors.ErrorCancelByLogic, eventArgs.Message), ServerErrorCodes.ErrorCancelByLogic);
                        }
                    }

                    // This object is the pre-update snapshot; later code compares old and new
                    // users against it and checks its status against the reloaded copy.
                    Doc task = DocLogic.GetValidEntity(docID);
                    task.ParentDocs.TrimExcess();
                    // Only the entries "TO" and "CC" are consulted here, to decide whether each
                    // list change is recorded as a tracked change.
                    HashSet<string> trackedSystemFields = GetTrackedSystemFieldsSet(sessionInfo.AccountID, task.CustomTemplateID);
                    List<ABTrackChange> trackedChanges = new List<ABTrackChange>();

                    // Groups are expanded only in statuses other than Draft, EditDoc and
                    // SendForReview; in those three statuses the caller's IDs are used as given,
                    // groups included.
                    if (task.Status != StatusEnum.Draft && task.Status != StatusEnum.EditDoc && task.Status != StatusEnum.SendForReview)
                    {
                        List<long> toRecipientsNew = new List<long>();
                        List<long> ccRecipientsNew = new List<long>();

                        if (toRecipients != null)
                        {
                            foreach (long to in toRecipients)
                            {
                                Principal SelectedRecipient = PrincipalCache.GetPrincipal(to);
                                // Each group is replaced by its direct members and nothing else.
                                // Duplicates are kept: To = [group {5, 7}, user 5] becomes [5, 7,
                                // 5], and every entry counts toward the user limit later.
                                if (SelectedRecipient.PrincipalType == PrincipalTypeEnum.Group)
                                {
                                    List<Principal> members = (SelectedRecipient as Group).Members;
                                    foreach (Principal member in members)
                                    {
                                        toRecipientsNew.Add(member.EntityID);
                                    }
                                }
                                else
                                {
                                    toRecipientsNew.Add(to);
                                }
                            }

                            // A non-null To list that expands to nothing, such as an empty array
                            // or only empty groups, is rejected. A null list means To is left
                            // unchanged and skips this check.
                            if (toRecipientsNew.Count < 1)
                            {
                                throw new LogicException(Messages.Errors.ErrorTaskNoRecipients, ServerErrorCodes.TaskNoRecipients);
                            }
                        }

                        if (ccRecipients != null)
                        {
                            foreach (long cc in ccRecipients)
                            {
                                Principal SelectedRecipient = PrincipalCache.GetPrincipal(cc);
                                if (SelectedRecipient.PrincipalType == PrincipalTypeEnum.Group)
                                {
                                    List<Principal> members = (SelectedRecipient as Group).Members;
                                    foreach (Principal member in members)
                                    {
                                        ccRecipientsNew.Add(member.EntityID);
                                    }
                                }
                                else
                                {
                                    ccRecipientsNew.Add(cc);
                                }
                            }
                        }

                        // Because the parameters are ref, the caller gets the expanded arrays
                        // back. A null list stays null, so "not changing this list" is preserved.
                        toRecipients = toRecipients != null ? toRecipientsNew.ToArray() : toRecipients;
                        ccRecipients = ccRecipients != null ? ccRecipientsNew.ToArray() : ccRecipients;
                    }


                    // A task with CustomTemplateID 0 has no process manager, so the lookup is
                    // skipped.
                    bool isProcessManager = task.CustomTemplateID != 0 && SelraNia.Server.Data.Dashboard.DashboardModal.Modal.IsProcessManager(sessionInfo.AccountID, task.CustomTemplateID);
                    //Permission
                    if (toRecipients != null && (toRecipients.Length != 0))
                    {
                        // Replacing To needs one of: ownership, dispatcher rights, process-manager
                        // status, or an admin save right on the task. An empty To array skips this
                        // check.
                        if ((!task.IsOwner && !UsersLogic.IsUserDispatcherRights(sessionInfo.AccountID) && !isProcessManager && !SelraNia.Server.Data.Dashboard.WebModal.Modal.SaveItemWithAdminUserRight(task)))
                        {
                            throw new LogicException(Messages.Errors.ErrorTaskNoPermissionUpdateTo, ServerErrorCodes.NoPermission);
                        }
                    }
                    if (ccRecipients != null && (ccRecipients.Length != 0))
                    {
                        // The CC update is refused only when the caller is neither owner nor
                        // dispatcher, holds the Viewer right, and the task lacks the
                        // NoNotification flag; a caller without the Viewer right passes this
                        // check.
                        if ((!task.IsOwner && !UsersLogic.IsUserDispatcherRights(sessionInfo.AccountID) &&
                            task.HasRight(sessionInfo.AccountID, DocRightsEnum.Viewer) &&
                            !task.HasFlag(OptionsFlags.NoNotification)))
                        {
                            throw new LogicException(Messages.Errors.ErrorTaskNoPermissionUpdateCc, ServerErrorCodes.NoPermission);
                        }
                    }

                    //document Permission(only if we try to update users user should be owner or have permission to edit document permission)
                    if (!task.CanEdit)
                    {
                        // When the task cannot be edited, any non-null To list is refused, even an
                        // empty one. A CC list is refused if the caller is a Recipient on a task
                        // without NoNotification, or is neither recipient nor viewer.
                        if (toRecipients != null || (ccRecipients != null && ((task.HasRight(sessionInfo.AccountID, DocRightsEnum.Recipient) && !task.HasFlag(OptionsFlags.NoNotification)) || (!task.IsRecipientOrViewer))))
                        {
                            throw new LogicException(Messages.Errors.ErrorDocNoPermissionUpdate, ServerErrorCodes.NoPermission);
                        }
                    }

                    //Check if users exist
                    string Exist = CheckUserExist(toRecipients);
                    // The two existence results are joined with a comma; any non-empty combined
                    // text rejects the whole update before anything is written.
                    Exist += Exist.Equals("") ? CheckUserExist(ccRecipients) : "," + CheckUserExist(ccRecipients);
                    if (!Exist.Equals(""))
                    {
                        throw new LogicException(string.Format(Messages.Errors.ErrorUserNotExist, Exist), ServerErrorCodes.UserNotExist);
                    }

                    //checkUsersValid
                    if ((toRecipients != null && (toRecipients.Length != 0)) || (ccRecipients != null && (ccRecipients.Length != 0)))
                    {
                        // The limit applies to the combined size of the submitted lists. For
                        // example, 3 To plus 2 CC gives 5, which is checked against the limit for
                        // the task's DocType.
                        Int32 recipientsnumber = (toRecipients != null ? toRecipients.Length : 0) + (ccRecipients != null ? ccRecipients.Length : 0);
                        if (!CheckValidUserNumber(recipientsnumber, task.DocType))
                        {
                            throw new LogicException(string.Format(Messages.Errors.ErrorDocExceedMaxUsers, GetMaxUsersFromServer(task.DocType)), ServerErrorCodes.ExceedMaxUsers);
                        }
                    }

                    String users = "";
                    String item = "";
                    String value = "";
                    String paramsDesctiption = "";
                    Int64 attachementCount = 0;
                    Int64 attachementSizeSum = 0;
                    // Receive events for newly added users accumulate here; within this method the
                    // collection is handed on only to DistributeParents, when the status changes.
                    DistributionCollection distributeTo = ConnectionContext.GetDistributionCollection();

                    //recipient
                    if (toRecipients != null)
                    {
                        // The item key and the old and new name lists are packed into the activity
                        // parameters that describe the change.
                        item = "TO_RECIPIENTS";
                        users = GetUserNameList(task.DocUsers(DocRightsEnum.Recipient));
                        value = GetUserNameList(toRecipients);

                        paramsDesctiption = Activity.CreateParamsXML(sessionInfo.AccountID, ActivityTypeEnum.DocumentRecipientsUpdated, item, users, value);
                        // The full new list is written together with the users to drop, which are
                        // derived from the snapshot's current Recipient users, so the snapshot
                        // must not be refreshed before this call.
                        DocCommands.UpdateUsers(docID, sessionInfo.AccountID, toRecipients,
                            GetUsersToRemove(toRecipients, task.DocUsers(DocRightsEnum.Recipient)), DocRightsEnum.Recipient,
                            sessionInfo.UserID, paramsDesctiption, out attachementCount, addActivity);

                        // Only users new to the role get a Receive distribution; removed and
                        // retained users get none here.
                        foreach (Int64 user in GetUsersToAdd(toRecipients, task.DocUsers(DocRightsEnum.Recipient)))
                        {
                            distributeTo.Add(docID, user, DistributionEventTypeEnum.Receive, StatusEnum.Active);
                        }

                        // A tracked change is recorded only when "TO" is configured for this
                        // account and template; prevValue and Value hold the old and new name
                        // lists.
                        if (trackedSystemFields.Contains("TO"))
                        {
                            trackedChanges.Add(
                                new ABTrackChange() { Date = DateTime.Now,
                                                      DelegateID = sessionInfo.AccountID,
                                                      DocID = docID,
                                                      FieldID = -1,
                                                      FieldName = "TO",
                                                      prevValue = users,
                                                      PrincipalID = sessionInfo.UserID,
                                                      ReasonFieldID = "",
                                                      TransactionID = ConnectionContext.Current.TransactionID,
                                                      Value = value
                                                    });
                        }
                    }
                    //CC
                    if (ccRecipients != null)
                    {
                        // The CC branch mirrors the To branch with the Viewer right. It runs after
                        // To, but both read the old lists from the same snapshot.
                        item = "CC_RECIPIENTS";
                        users = GetUserNameList(task.DocUsers(DocRightsEnum.Viewer));
                        value = GetUserNameList(ccRecipients);


                        paramsDesctiption = Activity.CreateParamsXML(sessionInfo.AccountID, ActivityTypeEnum.DocumentRecipientsUpdated, item, users, value);
                        DocCommands.UpdateUsers(docID, sessionInfo.AccountID, ccRecipients,
                            GetUsersToRemove(ccRecipients, task.DocUsers(DocRightsEnum.Viewer)), DocRightsEnum.Viewer,
                            sessionInfo.UserID, paramsDesctiption, out attachementSizeSum, addActivity);

                        // As with To, only users newly given the Viewer role are queued for a
                        // Receive distribution.
                        foreach (Int64 user in GetUsersToAdd(ccRecipients, task.DocUsers(DocRightsEnum.Viewer)))
                        {
                            distributeTo.Add(docID, user, DistributionEventTypeEnum.Receive, StatusEnum.Active);
                        }

                        // Recorded only when "CC" is configured as a tracked system field.
                        if (trackedSystemFields.Contains("CC"))
                        {
                            trackedChanges.Add(
                                new ABTrackChange()
                                {
                                    Date = DateTime.Now,
                                    DelegateID = sessionInfo.AccountID,
                                    DocID = docID,
                                    FieldID = -1,
                                    FieldName = "CC",
                                    prevValue = users,
                                    PrincipalID = sessionInfo.UserID,
                                    ReasonFieldID = "",
                                    TransactionID = ConnectionContext.Current.TransactionID,
                                    Value = value
                                });
                        }
                    }

                    // All tracked changes for both lists are saved in one call, after both lists
                    // have been written.
                    if (trackedChanges != null && trackedChanges.Count > 0)
                    {
                        UpdateTrackedChanges(trackedChanges);
                    }

                    // The reload reflects the writes above and is the object returned to the
                    // caller and passed to the after event.
                    Doc updatedTask = DocCache.GetDoc(docID, true);

                    // If the user update changed the task's status, the parents get an activity
                    // and the queued distributions; both calls receive the pre-update snapshot.
                    if (updatedTask.Status != task.Status)
                    {
                        AddParentActivity(task);
                        DistributeParents(distributeTo, task);
                    }

                    if (OnAfterUpdateTaskUsers != null)
                    {
                        // Handlers see the reloaded task, not the snapshot.
                        OnAfterUpdateTaskUsers(this, new AfterUpdateTaskUsersEventArgs(updatedTask));
                    }

                    RaiseEntityUpdated(updatedTask);
                    return updatedTask;
                }
                catch (LogicException)
                {
                    // Business-rule errors such as permission, limit and cancel errors are
                    // rethrown without logging.
                    throw;
                }
                catch (Exception ex)
                {
                    // Any other failure is logged with the task ID and rethrown unchanged, so
                    // callers still see the original exception.
                    Log.GetLog().Error("Update Users failed\n\tdetails: taskID=" + docID, ex);
                    throw;
                }
            }
        }
        /// <summary>
        /// This method sets the task details.
        /// </summary>
        /// <param name="taskID">task id</param>
        /// <param name="taskDetails">task details</param>
        /// <returns>updated task</returns>
        public Doc SetTaskDetails(long taskID, TaskDetails taskDetails)
        {
            // Delegates with null custom fields, so only the task details are applied.
            return SetTaskDetails(taskID, taskDetails, null);
        }

        /// <summary>
        /// This method sets the task details.
        /// </summary>
        /// <param name="taskID">task id</param>
        /// <param name="taskDetails">task details</param>
        /// <param name="customFields">custom fields</param>
        /// <returns>updated task</returns>
        public Doc SetTaskDetails(long taskID, TaskDetails taskDetails, CustomFieldStruct[] customFields)
        {
            // Passes false and true as the remaining arguments of the fuller overload.
            return SetTaskDetails(taskID, taskDetails, customFields, false, true);
        }


        #endregion
    }
}
