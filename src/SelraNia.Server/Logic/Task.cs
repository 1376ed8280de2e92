/*
 * Implements part of the server logic for tasks: creating a task after a chain of checks,
 * duplicating one by rebuilding its details and passing them back through CreateTask, changing the
 * creator of a task whose parent is a draft, building a properties XML for a new task, and
 * completing tasks through a shared helper. CreateTask, DuplicateTask and ChangeTaskCreator each
 * read the thread's session, wrap the log with the session text and let an optional before-event
 * cancel the call. They then raise an after-event and an inserted or updated notification. A
 * LogicException passes through unchanged, while any other exception is logged and rethrown. In
 * CreateTask, a failure can also roll back the created item when the UseTransaction setting is
 * off.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using SelraNia.Common.API;
using SelraNia.Common.AccessControl;
using SelraNia.Common.Config;
using SelraNia.Common.Entities;
using SelraNia.Common.Logging;
using SelraNia.Common.Types;
using SelraNia.Server.Calculations;
using SelraNia.Server.Data;
using SelraNia.Server.Utilities;
using SelraNia.Shared.Resources.Messages;
using SelraNia.Common.StateMachines;

namespace SelraNia.Server.Logic
{
	/// <summary>
	/// Server logic for managing tasks.
	/// </summary>
	public partial class TaskLogic : DocLogic, ITaskLogic
	{
		/// <summary>
		/// Creates a new task assigned by the current user.
		/// </summary>
		/// <param name="details">task details.</param>
		/// <param name="docParentIDs">Task parent IDs - Does not persist.</param>
		/// <param name="customFields">task custom fields</param>
		/// <param name="skipOriginatorChangeCheck">block check for a different sender - Used in internal process.</param>
        /// <param name="createRetroactiveRecurrentItem">Complete immidiatly saved recurrent tasks/documents and create the next as expired for future use, according to recurrence setting.</param>
		/// <param name="customFieldsToCheckAffectedCalcField">Affected Calc fields.</param>
		/// <param name="handleCalculatedFields">If true calculate calculated fields else custom fields will be saved as they come.</param>
		/// <returns>created task.</returns>
		public Doc CreateTask(TaskDetails details, CustomFieldStruct[] customFields, bool skipOriginatorChangeCheck, out HashSet<long> customFieldsToCheckAffectedCalcField,
			bool createRetroactiveRecurrentItem = false, long[] docParentIDs = null, bool handleCalculatedFields = true, bool ignoreDelegationPermisstion = false)
        {
			// The out parameter must be assigned on every path; it stays null unless a template
			// and custom fields are present and SetCustomFieldValues fills it.
			customFieldsToCheckAffectedCalcField = null;

			// docParentIDs is separate from details.DocParentIDs: only this array reaches
			// SetCustomFieldValues, while details.DocParentIDs drives AddToParent. Using an empty
			// array lets the originator rule below read its Length without a null test.
			if (docParentIDs == null)
			    docParentIDs = new long[] { };

			CommonSessionInfo sessionInfo = CommonSessionInfo.GetThreadSession();
			// The same flag that skips this access check later makes SetCustomFieldValues receive
			// the session account ID instead of 0.
			if(!ignoreDelegationPermisstion)
				StandAloneLogic.CheckAccess(sessionInfo.AccountID, OperationCode.CreateTasks);
			using (Log.GetLog().AddWrapperText(sessionInfo.ToString()))
            {
                // Starts at -1, so the rollback in the catch block receives -1 when a failure
                // happens before TaskCommands.CreateTask returns an ID.
                long docID = -1;
                try
                {
					// A subscriber can veto creation by setting Cancel; its message is embedded in
					// the thrown error.
					if (OnBeforeCreateTask != null)
					{
						BeforeCreateTaskEventArgs args = new BeforeCreateTaskEventArgs(details);
						OnBeforeCreateTask(this, args);
						if (args.Cancel)
							throw new LogicException(string.Format(Errors.ErrorCancelByLogic, args.Message), ServerErrorCodes.CancelByEvent);
					}
				
					// The checks run in a fixed order and the first failure is the one reported,
					// before anything is written.
					details.Validate();

                    if (!CheckSubjectDescription(details.Subject, details.DescriptionText))
                    {
                        throw new LogicException(Errors.ErrorTaskEmptySubjectDescription,
                            ServerErrorCodes.TaskEmptySubjectDescription);
                    }

                    if (!CheckDates(details.DateStart, details.DatePlannedComplete))
                    {
                        throw new LogicException(Errors.ErrorTaskCompleteDateBeforeStart,
                            ServerErrorCodes.TaskCompleteDateBeforeStart);
                    }

					// At least one To recipient is required; Cc recipients are optional.
					if (details.ToRecipients == null || details.ToRecipients.Length == 0)
					{
						throw new LogicException(Errors.ErrorTaskNoRecipients, ServerErrorCodes.TaskEmptySubjectDescription);
					}
					
					CheckSubDomain(sessionInfo.AccountID, details.ToRecipients);
					CheckSubDomain(sessionInfo.AccountID, details.CcRecipients);

					// Example: 3 To and null Cc gives 3; 3 To and 2 Cc gives 5. The total is
					// checked against the server's user limit for the task type.
					int recipientCount = details.ToRecipients.Length + ((details.CcRecipients != null && details.CcRecipients.Length > 0) ? details.CcRecipients.Length : 0);
					if (!CheckValidUserNumber(recipientCount, DocTypeEnum.Task))
						throw new LogicException($"{string.Format(Errors.ErrorDocExceedMaxUsers, GetMaxUsersFromServer(DocTypeEnum.Task))}", ServerErrorCodes.TaskExceedMaxUsers);

					// Sending as another account is rejected here only when no parent IDs come
					// from either source and the caller has not asked to skip this check.
					if (!skipOriginatorChangeCheck && details.From != 0 && details.From != sessionInfo.AccountID &&
					    details.DocParentIDs.Length == 0 && docParentIDs.Length==0)
					    throw new LogicException(Errors.ErrorTaskChangeCreatorDraftOnly,
					        ServerErrorCodes.TaskChangeCreatorDraftOnly);

					// Even when the rule above is skipped or passes, a different sender must
					// resolve to a User of type DelegationOnly. A non-user principal or any other
					// user type is rejected.
					if (details.From != 0 && details.From != sessionInfo.AccountID)
                    {
                        User fromUser = PrincipalCache.GetPrincipal(details.From) as User;
                        if (fromUser == null || fromUser.UserType != UserTypesEnum.DelegationOnly)
                        {
                            throw new LogicException(Errors.ErrorTaskChangeCreatorAnother,
                                ServerErrorCodes.TaskChangeCreatorAnother);
                        }
                    }

					string message;
					// The checks short-circuit, so message holds the text from the first group
					// found disabled. The groups are checked in order: To, Cc, the session
					// account, then the session user, and the last two only when their ID is
					// positive.
					if (AreUsersDisabled(details.ToRecipients, out message) || AreUsersDisabled(details.CcRecipients, out message) ||
						(sessionInfo.AccountID > 0 && AreUsersDisabled(new long [] { sessionInfo.AccountID }, out message)) || 
						 (sessionInfo.UserID > 0 && AreUsersDisabled(new long[] { sessionInfo.UserID }, out message)))
					{
							throw new LogicException(string.Format(Errors.UsersAreDisabled, message), ServerErrorCodes.UsersAreDisabled);
					}

					// The initial status comes from the template's state machine for a Publish
					// action by the owner. If the machine yields None, the task is created as
					// Publish.
					EntityState state = StateMachineHelper.GetNextState(details.TemplateID, StatusEnum.None, StatusEnum.None, ActionName.Publish, DocRightsEnum.Owner);

                    docID = TaskCommands.CreateTask(sessionInfo.AccountID, sessionInfo.UserID, details, (state.ItemStatus == StatusEnum.None ? StatusEnum.Publish : state.ItemStatus));

                    // A self reminder for the recipients is set only when a planned completion
                    // date exists.
                    if (!Entity.IsNullDate(details.DatePlannedComplete))
                        SetSelfRecipientReminder(docID, details.ToRecipients);

					// A reminder without a date is stored with NULL_DATE; each one keeps its own
					// custom field ID and active flag.
					if (details.RemindersExtra != null && details.RemindersExtra.Count > 0)
					{
						foreach (var reminder in details.RemindersExtra)
						{
							SetReminderForMeUtc(docID, 0, 0,
								reminder.ReminderDate.HasValue ? reminder.ReminderDate.Value : Entity.NULL_DATE,
								reminder.CustomFieldId,
								reminder.Active);
						}
					}

					// Example: a task created from a non-draft parent and not saved as a draft
					// gets an automatic reference to it. If either one is a draft, the link is
					// made without that reference.
					for (int i = 0; i < details.DocParentIDs.Length; i++)
					{
						Doc parentDoc = DocCache.GetDoc(details.DocParentIDs[i]);
						bool addAutoReference = parentDoc.DocType != DocTypeEnum.Draft && !details.SaveAsDraft;

						AddToParent(details.DocParentIDs[i], docID, false, false, true, true, addAutoReference);
					}

					// All template steps run after the task row exists, because they write against
					// docID.
					if (details.TemplateID != 0)
					{
						Template template = TemplateCache.GetTemplate(details.TemplateID);
						AddCreatorCustomFields(template, docID, sessionInfo.AccountID);

						if (customFields != null)
						{
							// customFields is passed by ref, so the read-only system field values
							// set here are part of the array saved on the next line.
							GetUpdateReadOnlySystemCustomFields(docID, ref customFields, details.TemplateID, details.From, details.ToRecipients, details.CcRecipients, null); 
							SetCustomFieldValues(docID, customFields, docParentIDs, true, out customFieldsToCheckAffectedCalcField, true, true, true, ignoreDelegationPermisstion ? sessionInfo.AccountID : 0, handleCalculatedFields: handleCalculatedFields);
						}

						if (details.ToRecipients != null)
							AddRecipientsCustomFields(template, docID, details.ToRecipients);
					}

					if (details.PerformDuplicationCheck)
					{
						// details is passed by ref, so the later steps in this method see any
						// change this check makes to it.
						PerformDuplicationCheck(docID, ref details);
					}

					// Drafts are never published; for other tasks the retroactive recurrence flag
					// is forwarded to PublishDoc.
					if (!details.SaveAsDraft)
					{
						PublishDoc(docID, false, createRetroactiveRecurrentItem);
					}

                    // The task is read through DocCache after all writes, so the custom field scan
                    // below works on the stored values.
                    Task task = (Task)DocCache.GetDoc(docID, true);				

					//Fix numerator from script with empty value at parent doc id.
					if ((details.ParentReferences != null) && (details.ParentReferences.Length == 0))
					{
						// This runs only when ParentReferences is an empty array, not when it is
						// null. The numerator's parent value is reset to 0 only if some custom
						// field string contains the [PARENT_NUMERATOR] placeholder.
						bool isUsedNumerator = false;
						foreach (DocCustomField doccf in (task as Doc).DocCustomFields)
						{
							if (!string.IsNullOrEmpty(doccf.StringValue) && doccf.StringValue.Contains("[PARENT_NUMERATOR]"))
							{
								isUsedNumerator = true;
								break;
							}
						}

						if (isUsedNumerator)
						{
							try
							{
								// A failure here is logged and swallowed, so task creation still
								// completes. The debug line below is written in both cases.
								DocCommands.UpdateNumeratorParentDocIDValue(docID, 0);
							}
							catch (Exception ex)
							{
								Log.GetLog().Error("Error updating numerator parentDocID value for DocID: " + docID + ", that there is not parent doc");
							}
							Log.GetLog().Debug("FixNumeratorParentDocIDValue for DocID: " + docID + ", that there is not parent doc");
						}
					}

					//fix the bug of ParentReferences are not updated properly. 
					task = (Task)DocCache.GetDoc(docID, true);
					// Queues a Created distribution event carrying the parent references, or an
					// empty list when they are null.
					ConnectionContext.GetDistributionCollection().Add(docID, DistributionEventTypeEnum.Created, StatusEnum.None, false, new List<long>(), (details.ParentReferences != null) ? details.ParentReferences.ToList() : new List<string>());
					
					if (OnAfterCreateTask != null)
					{
						OnAfterCreateTask(this, new AfterCreateTaskEventArgs(task));
					}
					RaiseEntityInserted(task);
					
					// A task whose sender differs from its creator, meaning it was created on
					// another's behalf, is recorded as NewFrom feature usage.
					if (task.From != task.CreatedBy)
					{
						FeatureLogic.Instance.LogFeatureUsage(FeatureCode.NewFrom, task.EntityID, "New from user: " + task.From);
					}				

                    return task;
                }
                catch (LogicException)
                {
                    // Rethrown untouched, whichever step raised it, so it bypasses the error log
                    // and the rollback below.
                    throw;
                }
                catch (Exception exc)
                {
                    Log.GetLog().Error("CreateTask failed\n\tdetails: " + details, exc);

					// When the UseTransaction setting is false, the partly created item is removed
					// explicitly before rethrowing; otherwise nothing is undone here.
					bool useTransaction = GlobalSettings.ServerSettings["SelraNia.Server"].AsBool("UseTransaction");
					if (useTransaction == false)
					{
						DocCommands.RollbackCreateItem(docID);
					}
					throw;
                }
            }
        }


        /// <summary>
        /// Creates a copy of an existing task.
        /// </summary>
        /// <param name="taskID">The id of the task.</param>
        /// <param name="copyAttachment">Whether to copy attachments.</param>
        /// <param name="saveAsDraft">Whether to create a regular task or a draft.</param>
        /// <returns>Created task.</returns>
        public Doc DuplicateTask(long taskID, bool copyAttachment, bool saveAsDraft)
        {
            CommonSessionInfo sessionInfo = CommonSessionInfo.GetThreadSession();

			using (Log.GetLog().AddWrapperText(sessionInfo.ToString()))
			{
				try
				{
					if (OnBeforeDuplicateTask != null)
					{
						BeforeDuplicateTaskEventArgs args = new BeforeDuplicateTaskEventArgs(taskID, copyAttachment, saveAsDraft);
						OnBeforeDuplicateTask(this, args);
						if (args.Cancel)
							throw new LogicException(string.Format(Errors.ErrorCancelByLogic, args.Message), ServerErrorCodes.CancelByEvent);
					}
					
					// GetValidEntity supplies the source task, cast to Task.
					Task oldTask = (Task)GetValidEntity(taskID);

					// Only the owner or a To or Cc recipient of the source task may duplicate it.
					if (!oldTask.IsOwner && !oldTask.HasRight(sessionInfo.AccountID, DocRightsEnum.UserCc)
						&& !oldTask.HasRight(sessionInfo.AccountID, DocRightsEnum.UserTo))
					{
						throw new LogicException(Errors.ErrorTaskNoPermissionDuplicate,
							ServerErrorCodes.TaskNoPermissionDuplicate);
					}

					TaskDetails details = new TaskDetails();
					details.ToRecipients = oldTask.DocUsers(DocRightsEnum.UserTo);
					details.CcRecipients = oldTask.DocUsers(DocRightsEnum.UserCc);
					// The start is kept if it lies in the future, otherwise it moves to now, and
					// the due date keeps the original span. Example: start two days ago and due
					// three days after it gives a start of now and a due date three days from now.
					details.DateStart = oldTask.StartDate > DateTime.Now ? oldTask.StartDate : DateTime.Now;
					details.DatePlannedComplete = details.DateStart + (oldTask.DueDate - oldTask.StartDate);
					details.DescriptionText = oldTask.DescriptionText;
					details.DescriptionHtml = oldTask.DescriptionHtml;
					details.Subject = oldTask.Subject;
					details.FolderID = oldTask.FolderID(sessionInfo.AccountID);
					details.TemplateID = oldTask.CustomTemplateID;
					details.DelegatePrivacy = oldTask.DelegatePrivacy;
					details.MailOptionsKeys = oldTask.MailOptionKey;
					details.Flags = oldTask.Flags;
					details.Priority = oldTask.Priority;
					details.Reference = oldTask.Reference;
					details.SaveAsDraft = saveAsDraft;
					details.Routed = oldTask.Routed;
					// Notification options are taken from the current account's settings on the
					// source task, not from its other users.
					details.NotifyClosed = oldTask.HasNotifyOption(PrincipalCache.GetPrincipal(sessionInfo.AccountID), NotificationOptionsEnum.NotifyClosed);
					details.NotifyClosedByOtherRecipient = oldTask.HasNotifyOption(PrincipalCache.GetPrincipal(sessionInfo.AccountID), NotificationOptionsEnum.NotifyClosedByOtherRecipient);
					details.Properties = oldTask.Properties.ToXml();
					// Only the current account's user properties on the source task are copied.
					SettingsCollection userProperties = GetUserProperties(taskID, sessionInfo.AccountID);
					details.UserProperties = userProperties.ToXml();

					// Custom field values are copied only when the source task has a template.
					CustomFieldStruct[] customFields = (oldTask.CustomTemplateID != 0) ? GetCustomFieldValues(oldTask) : null;
					// Passing through CreateTask applies all its checks and events. Subscribers
					// therefore see the create events from there as well as the duplicate events
					// raised below.
					Task newTask = (Task)CreateTask(details, customFields, false, out _, false);

					//Invoke event if not null
					if (OnAfterDuplicateTask != null)
					{
						OnAfterDuplicateTask(this, new AfterDuplicateTaskEventArgs(newTask));
					}
					RaiseEntityInserted(newTask);

					return newTask;
				}
				catch (LogicException)
				{
					throw;
				}
				catch (Exception exc)
				{
					Log.GetLog().Error("DuplicateTask failed\n\ttaskID: " + taskID, exc);
					throw;
				}
			}
		}

		/// <summary>
		/// Sets task properties for a new created task.
		/// </summary>
		/// <param name="sectionName">Section name.</param>
		/// <param name="propertyKey">Property key.</param>
		/// <param name="propertyValue">Property value.</param>
		/// <returns>Settings collection.</returns>
        public string SetPropertiesForNewTask(string sectionName, string propertyKey, object propertyValue)
        {
            SettingsCollection properties = new SettingsCollection();

            // If either argument is an empty string, the XML of an empty collection is returned;
            // otherwise it holds one section with one key.
            if (!(sectionName.Equals("") || propertyKey.Equals("")))
            {
                Section section = properties[sectionName];
                section.Set(propertyKey, propertyValue);
            }

            return properties.ToXml();
        }

		/// <summary>
		/// Changes the task creator.
		/// </summary>
		/// <param name="taskID">Task ID.</param>
		/// <param name="from">The user/CItizen ID to set as the task creator.</param>
		/// <param name="parentID">The parent ID for which the task is linked.</param>
		/// <returns>The updated task.</returns>
		public Doc ChangeTaskCreator(long taskID, long from, long parentID)
		{
			CommonSessionInfo sessionInfo = CommonSessionInfo.GetThreadSession();
			using (Log.GetLog().AddWrapperText(sessionInfo.ToString()))
			{
				try
				{
					if(OnBeforeChangeTaskCreator != null)
					{
						BeforeChangeTaskCreatorEventArgs args = new BeforeChangeTaskCreatorEventArgs(taskID, from);
						OnBeforeChangeTaskCreator(this, args);
						if (args.Cancel)
							throw new LogicException(string.Format(Errors.ErrorCancelByLogic, args.Message), ServerErrorCodes.CancelByEvent);
					}

					Task task = (Task)DocLogic.GetValidEntity(taskID);

					// The parent must be a draft, and the current account's status on it must be
					// SavedForChange; otherwise the change is refused.
					Doc parentDoc = DocLogic.GetValidEntity(parentID);
					if (parentDoc.DocType != DocTypeEnum.Draft || parentDoc.UserStatus(sessionInfo.AccountID) != StatusEnum.SavedForChange)
					{
						throw new LogicException(Errors.ErrorTaskParentStatusNotDraft,
							ServerErrorCodes.TaskParentStatusNotDraft);
					}

					// CheckForChange returns an empty string when the change is allowed; any other
					// text becomes part of the error message.
					string chageTaskCreatorError = CheckForChange(task, sessionInfo.AccountID);
					if (!chageTaskCreatorError.Equals(""))
					{
						throw new LogicException(
							string.Format(Errors.ErrorTaskCannotUpdate, task.Subject, chageTaskCreatorError),
							ServerErrorCodes.TaskCannotUpdate);
					}

					// Activity log.
					string changeTaskCreatorActivityLogTemplate = Activity.CreateParamsXML(sessionInfo.AccountID, ActivityTypeEnum.TaskChangeCreator, "", "FROM", task.From, from);

					// Update.
					long logActivityID;  // not in use.
					// The command receives the activity XML built above, which records the FROM
					// value moving from the task's current creator to the new one.
					TaskCommands.ChangeTaskCreator(taskID, sessionInfo.AccountID, from, sessionInfo.UserID, changeTaskCreatorActivityLogTemplate, out logActivityID);
					// The task is read back after the update so the after-event and the update
					// notification carry the new creator.
					Task docTask = (Task)DocCache.GetDoc(taskID, true);
					
					if (OnAfterChangeTaskCreator != null)
					{
						OnAfterChangeTaskCreator(this, new AfterChangeTaskCreatorEventArgs(docTask));
					}
					RaiseEntityUpdated(docTask);

					return docTask;
				}
				catch (LogicException)
				{
					throw;
				}
				catch (Exception exc)
				{
					Log.GetLog().Error("ChangeTaskCreator failed\n\ttaskID: " + taskID, exc);
					throw;
				}
			}
		}

		/// <summary>
		/// Complete the task.
		/// </summary>
		/// <param name="taskIDs">IDs of the tasks to complet.</param>
		/// <param name="taskCompleteParam">array of task complete params</param>
		/// <param name="isWorkWithLowerPermissions">Work With Lower Permissions Flag</param>
		/// <returns>True on success.</returns>
		public List<Doc> CompleteTask(long[] taskIDs, TaskComplete[] taskCompleteParam, bool isWorkWithLowerPermissions = false)
		{		
			// Forwards to the shared completeTask helper, passing null as its third argument and
			// the lower-permissions flag by name.
			return completeTask(taskIDs, taskCompleteParam, null, isWorkWithLowerPermissions: isWorkWithLowerPermissions);
		}
	}
}
