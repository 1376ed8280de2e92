/*
 * Implements the task actions of the server's task logic: forwarding, rejecting, reopening,
 * setting a reminder, setting task options, and two checks that list required custom fields whose
 * values fail validation. Forward, reject and reopen share one path: read the thread's session,
 * let a before-event subscriber cancel with a message, load the task and ask a Can* check, run the
 * TaskCommands call, read the task again from the doc cache, queue distribution messages, then
 * raise the after-event and the entity-updated notification. The reminder actions follow the same
 * path without distribution. Refusals surface as LogicException and pass through unlogged, while
 * other exceptions are logged with the task ID and rethrown. Only RejectTask opens an explicit
 * transaction and commits it at the end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using SelraNia.Common.API;
using SelraNia.Common.Entities;
using SelraNia.Common.Logging;
using SelraNia.Common.StateMachines;
using SelraNia.Common.Types;
using SelraNia.Server.Data;
using SelraNia.Server.Data.Dashboard;
using static SelraNia.Server.Data.Dashboard.WebModal;
using SelraNia.Server.Logic;
using SelraNia.Shared.Resources.Messages;
using SelraNia.Server.Archive;

namespace SelraNia.Server.Logic
{
    public partial class TaskLogic : DocLogic, ITaskLogic
    {
        /// <summary>
        /// Forward task
        /// Stand Alone only
        /// </summary>
        /// <param name="taskID"></param>
        /// <param name="comment"></param>
        /// <param name="richComment"></param>
        /// <param name="newRecipients"></param>
        /// <param name="mailOptionsKeys"></param>
        /// <param name="addCurrentOwnerToCC"></param>
        /// <returns></returns>
        public Doc ForwardTask(long taskID, string comment, string richComment, long[] newRecipients, SendMailEnum mailOptionsKeys, 
            bool addCurrentOwnerToCC)
        {
            // The session supplies the acting account and user IDs used by every check and command
            // below, and its text wraps each log line written inside the using block.
            CommonSessionInfo accInfo = CommonSessionInfo.GetThreadSession();

            using (Log.GetLog().AddWrapperText(accInfo.ToString()))
            {
                try
                {
                    // A subscriber can veto the forward by setting Cancel, and its Message is
                    // placed into the error text; at this point nothing has been read or written
                    // yet.
                    if (OnBeforeForwardTask != null)
                    {
                        //Raise OnBeforeForwardTask
                        BeforeForwardTaskEventArgs args = new BeforeForwardTaskEventArgs(taskID, comment, newRecipients, addCurrentOwnerToCC);
                        OnBeforeForwardTask(this, args); //call subscriber.

                        if (args.Cancel)
                        {
                            throw new LogicException(string.Format(Errors.ErrorCancelByLogic,
                                args.Message), ServerErrorCodes.ErorrCanceled);
                        }
                    }

                    #region Resolving the new recipients list, by transforming any group to the list of its members.

                    // Groups are expanded one level: each member's EntityID is added as it stands,
                    // even when that member is itself a group. A user named both directly and
                    // through a group appears twice, because List.Add keeps duplicates.
                    List<long> principalIDs = new List<long>();

                    if (newRecipients != null)
                    {
                        foreach (long principalID in newRecipients)
                        {
                            Principal newRecipient = PrincipalCache.GetPrincipal(principalID);
                            if (newRecipient.PrincipalType == PrincipalTypeEnum.Group)
                            {
                                foreach (Principal member in (newRecipient as Group).Members)
                                {
                                    principalIDs.Add(member.EntityID);
                                }
                            }
                            else
                            {
                                principalIDs.Add(principalID);
                            }
                        }
                    }

                    // This test reads the array as the caller passed it, before expansion. Only
                    // afterwards is newRecipients replaced with the expanded IDs, so every later
                    // step works on the expanded list.
                    if (newRecipients == null || newRecipients.Length < 1)
                    {
                        throw new LogicException(Errors.ErrorTaskNoRecipients, ServerErrorCodes.ErrorNoReceip);
                    }

                    newRecipients = principalIDs.ToArray();
                    #endregion
                    
                    //post processing stuff
                    //vital for WebTaskForm to refrsh its draft copy
                    var oldTask = (Task)GetValidEntity(taskID);
                    oldTask.ParentDocs.TrimExcess();
                    // CanForward returns an empty string when the forward is allowed and otherwise
                    // a reason, which goes into the error message. Whether the caller is process
                    // manager for the task's custom template is worked out here and passed in.
                    string result = CanForward(oldTask, accInfo.AccountID, newRecipients, DashboardModal.Modal.IsProcessManager(accInfo.AccountID, oldTask.CustomTemplateID));
                    if (!result.Equals(""))
                        throw new LogicException(string.Format(Errors.ErrorTaskCannotForward,result), ServerErrorCodes.ForbidTaskFwd);

                    // Builds the activity parameters as pairs of recipient ID and job title, two
                    // slots per recipient. For recipients [7, 9] the array becomes [7, title of 7,
                    // 9, title of 9]. Each ID is cast to User to read its job title.
                    object[] reccipientObjects = new object[newRecipients.Length * 2];

                    int j = 0;
                    for (int i = 0; i < newRecipients.Length; i++)
                    {
                        reccipientObjects[j] = newRecipients[i];
                        j++;
                        reccipientObjects[j] = ((User)PrincipalCache.GetPrincipal(newRecipients[i])).JobTitle;
                        j++;
                    }

                    // The XML built from the pairs is passed to the command as the forward
                    // activity's reason, together with the timestamp of the task as loaded above
                    // and both the plain and rich comment.
                    var reason = Activity.CreateParamsXML(accInfo.AccountID, ActivityTypeEnum.TaskForwarded, reccipientObjects);
                    long recComment = 0;
                    TaskCommands.ForwardTask(taskID, accInfo.AccountID, newRecipients, addCurrentOwnerToCC,
                    oldTask.Timestamp, accInfo.UserID, comment, richComment, reason, out recComment);

                    Task currentTask;
                    

                    //get task after add forward activity
                    currentTask = (Task)DocCache.GetDoc(taskID, true);
                    //for each recipient add the custom fields if needed
                    if (currentTask.CustomTemplateID != 0)
                    {
                        // Only tasks built from a custom template get that template's
                        // per-recipient custom fields added for the new recipients. A template ID
                        // of 0 skips this step.
                        Template template = TemplateCache.GetTemplate(currentTask.CustomTemplateID);

                        AddRecipientsCustomFields(template, taskID, newRecipients);
                    }

                    // Messages are queued on the connection's distribution collection. First comes
                    // one forward message carrying the new recipient list and the task's status
                    // before the forward. Then comes one initiated message per new recipient, with
                    // status Ongoing.
                    DistributionCollection distrCollection =
                        ConnectionContext.GetDistributionCollection();

                    //send forward message of task
                    distrCollection.Add(taskID,
                        DistributionEventTypeEnum.TaskForwarded,
                        oldTask.Status,
                        false,
                        new List<long>(newRecipients));

                    //send initiated message to new users
                    foreach (long accountID in newRecipients)
                    {
                        //send initiated message
                        distrCollection.Add(taskID,
                            accountID,
                            DistributionEventTypeEnum.TaskInitiated,
                            StatusEnum.Ongoing,
                            null);
                    }

                    // These flags are read from the copy loaded after the forward. When that copy
                    // marks the task as neither admin nor recipient-or-viewer, a completed message
                    // is queued for the caller with the status before the forward.
                    if (!currentTask.IsAdmin && !currentTask.IsRecipientOrViewer)
                    {
                        //send completed message
                        distrCollection.Add(taskID,
                            accInfo.AccountID,
                            DistributionEventTypeEnum.TaskCompleted,
                            oldTask.Status,
                            null);
                    }

                    // The parent docs get an activity and distribution only when the forward
                    // changed the task's overall status. This is detected by comparing the
                    // reloaded status with the one read before the command.
                    if (currentTask.Status != oldTask.Status)
                    {
                        StandAloneLogic.AddParentActivity(oldTask);
                        StandAloneLogic.DistributeParents(distrCollection, oldTask);
                    }

                    // The after-event receives the reloaded task and the mail options. It runs
                    // before RaiseEntityUpdated, which is the last step before the reloaded task
                    // is returned.
                    if (OnAfterForwardTask != null)
                    {
                        //Raise OnAfterForwardTask
                        OnAfterForwardTask(this, new AfterForwardTaskEventArgs(currentTask, mailOptionsKeys));
                    }

                    RaiseEntityUpdated(currentTask);
                    return currentTask;
                }
                catch (LogicException)
                {
                    // Refusals raised above, including a subscriber's cancel, are rethrown
                    // untouched and not logged as errors.
                    throw;
                }
                catch (Exception ex)
                {
                    // Any other exception is logged with the task ID, then rethrown with a bare
                    // throw so its stack trace is kept.
                    Log.GetLog().Error("ForwardTask failed\n\tdetails: " + taskID, ex);
                    throw;
                }
            }

        }

        /// <summary>
        /// Reject task
        /// Stand Alone only
        /// </summary>
        /// <param name="taskID"></param>
        /// <param name="comment"></param>
        /// <param name="richComment"></param>
        /// <param name="mailOptionsKeys"></param>
        /// <returns></returns>
        public Doc RejectTask(long taskID, string comment, string richComment, SendMailEnum mailOptionsKeys)
        {
            // Unlike ForwardTask, this opens the current connection context and a transaction
            // around the whole reject. Commit is reached only after the command, the distribution
            // entry, both events and the update notification have all run without an exception.
            CommonSessionInfo accInfo = CommonSessionInfo.GetThreadSession();

            using (ConnectionContext context = ConnectionContext.Current)
            {
                context.Open();
                context.BeginTransaction();

                using (Log.GetLog().AddWrapperText(accInfo.ToString()))
                {
                    try
                    {
                        // A subscriber can cancel with a message before anything is read or
                        // written; the message goes into the error text.
                        if (OnBeforeRejectTask != null)
                        {
                            //Raise OnBeforeRejectTask
                            BeforeRejectTaskEventArgs args = new BeforeRejectTaskEventArgs(taskID, comment);
                            OnBeforeRejectTask(this, args); //call subscriber.

                            if (args.Cancel)
                            {
                                throw new LogicException(string.Format(Errors.ErrorCancelByLogic, args.Message), ServerErrorCodes.ErorrCanceled);
                            }
                        }

                        //post processing stuff
                        var oldTask = (Task)GetValidEntity(taskID);

                        
                        // CanReject returns an empty string when the reject is allowed and
                        // otherwise a reason used in the error message. The process-manager flag
                        // for the task's template is passed in as in the other actions.
                        string result =CanReject(oldTask, accInfo.AccountID, DashboardModal.Modal.IsProcessManager(accInfo.AccountID, oldTask.CustomTemplateID));
                        oldTask.ParentDocs.TrimExcess();
                        if (!result.Equals(""))
                            throw new LogicException(string.Format(Errors.ErrorTaskCannotReject, result), ServerErrorCodes.ErorrForbidden);

                        long recComment = 0;
                        // The command receives the timestamp of the task as read above, the
                        // caller's account and user IDs, and both comment forms.
                        TaskCommands.RejectTask(taskID, accInfo.AccountID,
                        oldTask.Timestamp, accInfo.UserID, comment, richComment, out recComment);

                        // The task is read again after the command so the status comparison and
                        // the events see the state the reject produced.
                        Task currentTask = (Task)DocCache.GetDoc(taskID, true);

                        // One rejected message is queued for the task with its status before the
                        // reject; no recipient list is passed.
                        DistributionCollection distrCollection =
                            ConnectionContext.GetDistributionCollection();

                        //send reject message of task
                        distrCollection.Add(taskID,
                            DistributionEventTypeEnum.TaskRejected,
                            oldTask.Status);

                        // The parents are updated and distributed only when the reject changed the
                        // task's overall status.
                        if (currentTask.Status != oldTask.Status)
                        {
                            StandAloneLogic.AddParentActivity(oldTask);
                            StandAloneLogic.DistributeParents(distrCollection, oldTask);
                        }

                        if (OnAfterRejectTask != null)
                        {
                            //Raise OnAfterRejectTask
                            OnAfterRejectTask(this, new AfterRejectTaskEventArgs(currentTask, mailOptionsKeys));
                        }
                        
                        RaiseEntityUpdated(currentTask);

                        // Commit is the final step. An exception anywhere above leaves this call
                        // unreached, so the work done inside the transaction is never committed
                        // here.
                        context.Commit();
                        return currentTask;
                    }
                    catch (LogicException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // Non-business failures are logged with the task ID and rethrown, again
                        // without reaching Commit.
                        Log.GetLog().Error("RejectTask failed\n\tdetails: " + taskID, ex);
                        throw;
                    }
                }
            }
        }


        /// <summary>
        /// Reopen task
        /// </summary>
        /// <param name="taskID"></param>
        /// <param name="comment"></param>
        /// <param name="richComment"></param>
        /// <param name="mailOptionsKeys"></param>
        /// <returns></returns>
        public Doc ReopenTask(long taskID, string comment, string richComment, SendMailEnum mailOptionsKeys, long[] reopenForUsers, bool SkipEvent = false)
        {
            Log.GetLog().Debug("Entering ReopenTask, taskID: " + taskID);

            CommonSessionInfo accInfo = CommonSessionInfo.GetThreadSession();

            // MoveToMainDB is called on the task before the context, the before-event and the
            // CanReopen check. It therefore runs even when the reopen is later cancelled or
            // refused.
            ArchiveLogic.Modal.MoveToMainDB(taskID);

            // The current connection context is disposed when the block ends; no Open or
            // BeginTransaction is called here.
            using (ConnectionContext.Current)
            {

                using (Log.GetLog().AddWrapperText(accInfo.ToString()))
                {
                    try
                    {

                        Log.GetLog().Debug("ReopenTask - OnBeforeReopenTask Event Start");
                        if (OnBeforeReopenTask != null)
                        {
                            //Raise OnBeforeReopenTask
                            BeforeReopenTaskEventArgs args = new BeforeReopenTaskEventArgs(taskID, comment,reopenForUsers);
                            // The subscriber also receives the users the reopen is for, and may
                            // cancel with a message that goes into the error text.
                            OnBeforeReopenTask(this, args); //call subscriber.

                            if (args.Cancel)
                            {
                                throw new LogicException(string.Format(Errors.ErrorCancelByLogic, args.Message), ServerErrorCodes.ErorrCanceled);
                            }
                        }

                        Log.GetLog().Debug("ReopenTask - OnBeforeReopenTask Event Ends");
                        //post processing stuff
                        Log.GetLog().Debug("ReopenTask - Getting valid entity "+ taskID);

                        var oldTask = (Task)GetValidEntity(taskID);
                        Log.GetLog().Debug("ReopenTask - Finished getting valid entity " + taskID);

                        oldTask.ParentDocs.TrimExcess();
                        Log.GetLog().Debug("ReopenTask - Checking CanReopen");

                        // CanReopen returns an empty string when the reopen is allowed and
                        // otherwise a reason placed into the error message.
                        string result = CanReopen(oldTask, accInfo.AccountID, DashboardModal.Modal.IsProcessManager(accInfo.AccountID, oldTask.CustomTemplateID));
                        if (!result.Equals(""))
                            throw new LogicException(string.Format(Errors.ErrorTaskCannotReopen, result), ServerErrorCodes.ErorrForbidden);

                        Log.GetLog().Debug("ReopenTask - Getting next state");
                        // The task's state machine supplies the item status and user status for
                        // the Reopen action, and both branches below write these two values.
                        EntityState reopenState = oldTask.GetNextState(ActionName.Reopen);


                        // A frozen task is unfrozen with the target statuses instead of going
                        // through the reopen command. In that branch, reopenForUsers, the caller's
                        // IDs and the timestamp are not passed on.
                        if (oldTask.Status == StatusEnum.Frozen)
                        {
                            Log.GetLog().Debug("ReopenTask - Unfreezing task");

                            TaskCommands.UnfreezeTask(oldTask, comment, richComment, reopenState.ItemStatus, reopenState.UserStatus);
                            Log.GetLog().Debug("ReopenTask - finisehd unfreezing task");

                        }
                        else
                        {
                            Log.GetLog().Debug("ReopenTask - before Reopen task sql");

                            TaskCommands.ReopenTask(taskID, accInfo.AccountID, reopenForUsers,
                                (long)oldTask.Timestamp, accInfo.UserID, comment, richComment, reopenState.ItemStatus, reopenState.UserStatus);
                            Log.GetLog().Debug("ReopenTask - after Reopen task sql");

                        }
                        Log.GetLog().Debug("ReopenTask - before UpdateDetailsTimestamp");

                        // The details timestamp is updated after either branch and before the task
                        // is read again from the cache.
                        DocCommands.UpdateDetailsTimestamp(taskID);
                        Log.GetLog().Debug("ReopenTask - after UpdateDetailsTimestamp");

                        Log.GetLog().Debug("ReopenTask - before GetDoc");

                        var currentTask = (Task)DocCache.GetDoc(taskID,true);
                        Log.GetLog().Debug("ReopenTask - after GetDoc");

                        Log.GetLog().Debug("ReopenTask - before adding to distribution");

                        DistributionCollection distrCollection =
                            ConnectionContext.GetDistributionCollection();

                        //send distribution message of task
                        distrCollection.Add(taskID,
                            DistributionEventTypeEnum.TaskForwarded,
                            oldTask.Status);

                        // The parents get an activity and distribution only when the reopen
                        // changed the task's overall status.
                        if (currentTask.Status != oldTask.Status)
                        {
                            StandAloneLogic.AddParentActivity(oldTask);
                            StandAloneLogic.DistributeParents(distrCollection, oldTask);
                        }
                        Log.GetLog().Debug("ReopenTask - after adding to distribution");

                        Log.GetLog().Debug("ReopenTask - OnAfterReopenTask Event Start");
                        // SkipEvent suppresses only the after-event. The before-event above and
                        // the update notification below still run.
                        if (OnAfterReopenTask != null && !SkipEvent)
                        {
                            OnAfterReopenTask(this, new AfterReopenTaskEventArgs(currentTask, mailOptionsKeys));
                        }
                        Log.GetLog().Debug("ReopenTask - OnAfterReopenTask Event End");

                        Log.GetLog().Debug("ReopenTask - Before RaiseEntityUpdated");
                        RaiseEntityUpdated(currentTask);
                        Log.GetLog().Debug("ReopenTask - After RaiseEntityUpdated");

                        Log.GetLog().Debug("ReopenTask - Before EnableScheduledItemIfneeded");
                        // This runs after the update notification and hands the reloaded task to
                        // the scheduled items logic.
                        WebModal.ScheduledItemsModal.EnableScheduledItemIfneeded(currentTask);
                        Log.GetLog().Debug("ReopenTask - After EnableScheduledItemIfneeded");

                        Log.GetLog().Debug("ReopenTask - before Add new instance of parent docs to cache");
                        //we can't know if any if this parents were forwarded in some branch. just remove them all and later it will be added
                        if (currentTask.ParentDocIDs != null && currentTask.ParentDocIDs.Length > 0)
                        {
                            // Each parent ID is removed from the doc cache, so a later read loads
                            // the parent again instead of using the cached copy.
                            foreach (var parentID in currentTask.ParentDocIDs)
                            {
                                DocCache.RemoveDoc(parentID); 
                            }
                        }
                        Log.GetLog().Debug("ReopenTask - after Add new instance of parent docs to cache");

                        return currentTask;
                    }
                    catch (LogicException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // As in the other actions, LogicException passes through untouched, and
                        // any other exception is logged with the task ID and rethrown.
                        Log.GetLog().Error("ReopenTask failed\n\tdetails: " + taskID, ex);
                        throw;
                    }
                }
            }
        }


        /// <summary>
        /// SetReminderForMe
        /// </summary>
        /// <param name="taskID"></param>
        /// <param name="date"></param>
        /// <returns></returns>
        public Doc SetReminderForMe(long taskID, DateTime date)
        {
            CommonSessionInfo accInfo = CommonSessionInfo.GetThreadSession();

            using (Log.GetLog().AddWrapperText(accInfo.ToString()))
            {
                try
                {
                    if (OnBeforeSetReminderForMe != null)
                    {
                        //Raise OnBeforeSetReminderForMe
                        BeforeSetReminderForMeEventArgs args = new BeforeSetReminderForMeEventArgs(taskID, date);
                        OnBeforeSetReminderForMe(this, args); //call subscriber.

                        if (args.Cancel)
                        {
                            throw new LogicException(string.Format(Errors.ErrorCancelByLogic,
                                args.Message), ServerErrorCodes.ErorrCanceled);
                        }
                    }


                    //post processing stuff
                    var oldTask = (Task)GetValidEntity(taskID);

                    if (date.ToString().Equals(""))
                    {
                        throw new LogicException(Errors.ErrorTaskNoDate, ServerErrorCodes.ErrorNoDate);
                    }
                    // Entity.NULL_DATE skips the past-date test. Any other date earlier than the
                    // server's local DateTime.Now is refused: at 10:00, a date of 09:59 the same
                    // day fails.
                    if ((date != Entity.NULL_DATE) && (DateTime.Compare(DateTime.Now, date) > 0))
                    {
                        throw new LogicException(Errors.ErrorTaskReminderDateBeforeNow, ServerErrorCodes.ErrorInvalidDate);
                    }
                    // The caller passes if any one of three holds: the Update right, ownership of
                    // the task, or the ReminderUpdate right. The call is refused only when all
                    // three are missing.
                    if (!oldTask.HasRight(accInfo.AccountID, DocRightsEnum.Update) && (!oldTask.IsOwner && !oldTask.HasRight(accInfo.AccountID, DocRightsEnum.ReminderUpdate)))
                    {
                        throw new LogicException(Errors.ErrorDocNoPermissionUpdate, ServerErrorCodes.NoDocPermission);
                    }
                    // The caller's own user status is checked, not the task's overall status.
                    // Done, cancelled and frozen statuses are refused first, then rejected.
                    if (IsStatusDoneCancelledFrozen((oldTask.UserStatus(accInfo.AccountID))))
                    {
                        throw new LogicException(Errors.ErrorTaskIsFinalized, ServerErrorCodes.ErorrForbidden);
                    }
                    if (oldTask.UserStatus(accInfo.AccountID) == StatusEnum.Rejected)
                    {
                        throw new LogicException(Errors.ErrorTaskIsRejected, ServerErrorCodes.ErorrForbidden);
                    }
                    // Draft status is refused only for a caller who holds the Update right. A
                    // caller allowed only through ownership or ReminderUpdate is not stopped by
                    // draft status here.
                    if (oldTask.HasRight(accInfo.AccountID, DocRightsEnum.Update) && oldTask.UserStatus(accInfo.AccountID) == StatusEnum.Draft)
                    {
                        throw new LogicException(Errors.ErrorTaskStatusDraft, ServerErrorCodes.ErorrForbidden);
                    }

                    // The reminder is written for the caller's account through
                    // SetReminderForMeUtc, with the date as given.
                    SetReminderForMeUtc(taskID, accInfo.AccountID, accInfo.UserID, date, 0, true);
                    // The task is read again so the after-event and the update notification
                    // receive it with the new reminder.
                    Task currentTask = (Task)DocCache.GetDoc(taskID, true);
                    if (OnAfterSetReminderForMe != null)
                    {
                        //Raise OnAfterSetReminderForMe
                        OnAfterSetReminderForMe(this, new AfterSetReminderForMeEventArgs(currentTask));
                    }
                    RaiseEntityUpdated(currentTask);
                    return currentTask;
                }
                catch (LogicException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    Log.GetLog().Error("SetReminderForMe failed\n\ttaskID: " + taskID, ex);
                    throw;
                }
            }
        }


        /// <summary>
        /// SetReminderForRecipients
        /// To all recipients in the task
        /// </summary>
        /// <param name="taskID"></param>
        /// <param name="date"></param>
        /// <returns></returns>
        [Obsolete("Use SetReminderForMe instead.", true)]
        public Doc SetReminderForRecipients(long taskID, DateTime date)
        {
            // The Obsolete attribute with its error flag set to true makes any call to this method
            // from C# source a compile error.
            CommonSessionInfo accInfo = CommonSessionInfo.GetThreadSession();

            using (Log.GetLog().AddWrapperText(accInfo.ToString()))
            {
                try
                {
                    if (OnBeforeSetReminderForRecipients != null)
                    {
                        //Raise OnBeforeSetReminderForRecipients
                        BeforeSetReminderForRecipientsEventArgs args = new BeforeSetReminderForRecipientsEventArgs(taskID, date);
                        OnBeforeSetReminderForRecipients(this, args); //call subscriber.

                        if (args.Cancel)
                        {
                            throw new LogicException(string.Format(Errors.ErrorCancelByLogic,
                                args.Message), ServerErrorCodes.ErorrCanceled);
                        }
                    }


                    //post processing stuff
                    var oldTask = (Task)GetValidEntity(taskID);

                    if (date.ToString().Equals(""))
                    {
                        throw new LogicException(Errors.ErrorTaskNoDate, ServerErrorCodes.ErrorNoDate);
                    }
                    // Here the null date is recognised through Entity.IsNullDate rather than by
                    // comparing to NULL_DATE; such a date skips the past-date test.
                    if (!Entity.IsNullDate(date) && (DateTime.Compare(DateTime.Now, date) > 0))
                    {
                        throw new LogicException(Errors.ErrorTaskReminderDateBeforeNow, ServerErrorCodes.ErrorInvalidDate);
                    }
                    // Only the owner may set this reminder. Unlike SetReminderForMe, no right can
                    // stand in for ownership.
                    if (!oldTask.IsOwner)
                    {
                        throw new LogicException(Errors.ErrorDocNoPermissionUpdate, ServerErrorCodes.NoDocPermission);
                    }
                    if (IsStatusDoneCancelledFrozen(oldTask.UserStatus(accInfo.AccountID)))
                    {
                        throw new LogicException(Errors.ErrorTaskIsFinalized, ServerErrorCodes.ErorrForbidden);

                    }
                    if (oldTask.UserStatus(accInfo.AccountID) == StatusEnum.Rejected)
                    {
                        throw new LogicException(Errors.ErrorTaskIsRejected, ServerErrorCodes.ErorrForbidden);

                    }
                    // Draft status is refused for every caller here, not only for those holding
                    // the Update right.
                    if (oldTask.UserStatus(accInfo.AccountID) == StatusEnum.Draft)
                    {
                        throw new LogicException(Errors.ErrorTaskStatusDraft, ServerErrorCodes.ErorrForbidden);
                    }

                    // The date is written by a single command that takes only the task ID and the
                    // date, with no account.
                    TaskCommands.SetReminderForRecipients(taskID, date);
                    Task currentTask = (Task)DocCache.GetDoc(taskID, true);
                    if (OnAfterSetReminderForRecipients != null)
                    {
                        //Raise OnAfterSetReminderForRecipients
                        OnAfterSetReminderForRecipients(this, new AfterSetReminderForRecipientsEventArgs(currentTask));
                    }
                    RaiseEntityUpdated(currentTask);
                    return currentTask;
                }
                catch (LogicException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    Log.GetLog().Error("SetReminderForRecipients failed\n\ttaskID: " + taskID, ex);
                    throw;
                }
            }
        }


        /// <summary>
        /// Applies the options with no events and no checks of its own, then reads the task again
        /// and raises the update notification.
        /// </summary>
        public Doc SetTaskOptions(long taskID, TaskOptionsData options)
        {
            CommonSessionInfo accInfo = CommonSessionInfo.GetThreadSession();

            using (Log.GetLog().AddWrapperText(accInfo.ToString()))
            {
                try
                {
                    TaskCommands.SetTaskOptions(
                        taskID,
                        CommonSessionInfo.GetThreadSession().AccountID,
                        CommonSessionInfo.GetThreadSession().UserID,
                        options);
                    Doc task = DocCache.GetDoc(taskID, true);
                    RaiseEntityUpdated(task);
                    return task;
                }
                catch (Exception ex)
                {
                    // Every exception, LogicException included, is logged here with the task ID
                    // and the caller's account ID before being rethrown.
                    Log.GetLog().Error("SetTaskOptions failed\n\ttaskID: " + taskID + "\n\tuserID: " + CommonSessionInfo.GetThreadSession().AccountID, ex);
                    throw;
                }
            }
        }
        /// <summary>
        /// get response custom fields that are get are mandatory and no filled, for modified send
        /// </summary>
        /// <param name="oldTask"></param>
        /// <param name="accountID"></param>
        /// <returns></returns>
        private string CheckResponseFields(Task oldTask, long accountID)
        {
            // Returns an empty string when the task has no custom template or the account lacks
            // DetailsVisible. Otherwise it returns the comma-joined names of required, enabled
            // response or recipient fields whose value for this account fails validation.
            string rc = "";
            if (oldTask.CustomTemplateID != 0 && oldTask.HasRight(accountID, DocRightsEnum.DetailsVisible))
            {
                ArrayList fieldsIDList = new ArrayList();
                Template template = TemplateCache.GetTemplate(oldTask.CustomTemplateID);
                foreach (TemplateField tField in template.Fields)
                {
                    // Only fields that are used for task responses or recipients, enabled and
                    // required are checked; any other field is skipped by the nested tests.
                    if ((tField.Usage == FieldUsageEnum.TaskResponse) || (tField.Usage == FieldUsageEnum.Recipient))
                    {
                        if (tField.Enabled)
                        {
                            if (tField.Required)
                            {
                                // The account's value row for the field is looked up once for the
                                // null test and again for validation.
                                if (oldTask.DocCustomFieldForUserAndField(accountID, tField.FieldID) != null)
                                {
                            
                                    Field field = FieldCache.GetField(tField.FieldID);
                                    if (!StandAloneLogic.ValidateCustomFieldValue(field.DataType, oldTask.DocCustomFieldForUserAndField(accountID, tField.FieldID)))
                                    {
                                        fieldsIDList.Add(tField.FieldID);
                                    }
                                }
                                else
                                {
                                    // When the account has no row for the field, a row is created
                                    // from the template and the task is read again. The new row is
                                    // then validated, and oldTask is replaced so later fields in
                                    // the loop see the reloaded copy. If the row is still missing
                                    // after the reload, the field is not reported; if creating or
                                    // reading throws, the field is reported.
                                    try
                                    {
                                        Log.ServerLog.Error("Cant find custom Field: " + tField.FieldID + " for user: "
                                     + accountID + " and doc: " + oldTask.EntityID);
                                        Field field = FieldCache.GetField(tField.FieldID);
                                        DocCommands.AddCustomField(accountID, field, oldTask.EntityID, template);
                                        Log.ServerLog.Error("finished adding custom Field: " + tField.FieldID + " for user: "
                                     + accountID + " and doc: " + oldTask.EntityID);

                                        oldTask = (Task)DocCache.GetDoc(oldTask.EntityID, true);

                                        if (oldTask.DocCustomFieldForUserAndField(accountID, tField.FieldID) != null)
                                        {
                                            Log.ServerLog.Error("found custom Field: " + tField.FieldID + " for user: "
                                         + accountID + " and doc: " + oldTask.EntityID);
                                            field = FieldCache.GetField(tField.FieldID);
                                            if (!StandAloneLogic.ValidateCustomFieldValue(field.DataType, oldTask.DocCustomFieldForUserAndField(accountID, tField.FieldID)))
                                            {
                                                fieldsIDList.Add(tField.FieldID);
                                            }

                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        Log.ServerLog.Error("failed adding custom Field: " + tField.FieldID + " for user: "
                                        + accountID + " and doc: " + oldTask.EntityID,ex);
                                        fieldsIDList.Add(tField.FieldID);
                                    }
                                }

                            }
                        }
                    }
                }
                // Each name is appended with a comma, and Substring drops the last one. For
                // failing fields named A and B, rc becomes "A,B," and then "A,B".
                if (fieldsIDList.Count != 0)
                {
                    foreach (long fieldID in fieldsIDList)
                    {
                        rc = rc + FieldCache.GetField(fieldID).Name + ",";
                    }
                    rc = rc.Substring(0, rc.Length - 1);
                }
               
            }
            return rc;
        }
        /// <summary>
        /// get send custom fields that are get are mandatory and no filled, for modified send
        /// </summary>
        /// <param name="oldTask"></param>
        /// <param name="accountID"></param>
        /// <returns></returns>
        private string CheckCreatorFields(Task oldTask, long accountID, bool hasPermission = false)
        {

            // Checks the task-send fields stored under account ID 0 rather than under the caller's
            // account. hasPermission lets a caller without the Update right still be checked.
            string rc = "";
            // The single | evaluates HasRight even when hasPermission is true; the outcome is the
            // same as with ||.
            if (oldTask.CustomTemplateID != 0 && ((oldTask.HasRight(accountID, DocRightsEnum.Update)) | hasPermission))
            {
                ArrayList fieldsIDList = new ArrayList();
                Template template = TemplateCache.GetTemplate(oldTask.CustomTemplateID);
                foreach (TemplateField tField in template.Fields)
                {
                    if (tField.Usage == FieldUsageEnum.TaskSend)
                    {
                        if (tField.Enabled)
                        {
                            if (tField.Required)
                            {
                                // Unlike CheckResponseFields, a missing row is neither created nor
                                // reported. Only rows that exist and fail validation are named.
                                if (oldTask.DocCustomFieldForUserAndField(0, tField.FieldID) != null)
                                {
                                    Field field = FieldCache.GetField(tField.FieldID);
                                    if (!StandAloneLogic.ValidateCustomFieldValue(field.DataType, oldTask.DocCustomFieldForUserAndField(0, tField.FieldID)))
                                    {
                                        fieldsIDList.Add(tField.FieldID);
                                    }
                                }
                            }
                        }
                    }
                }
                // Names are joined the same way as in CheckResponseFields, and an empty string
                // means no required send field failed.
                if (fieldsIDList.Count != 0)
                {
                    foreach (long fieldID in fieldsIDList)
                    {
                        rc = rc + FieldCache.GetField(fieldID).Name + ",";
                    }
                    rc = rc.Substring(0, rc.Length - 1);
                }
               
            }
            return rc;
        }
    }
}
