/*
 * Completes, cancels, freezes or deletes a batch of tasks in one database transaction, and works
 * out the actual working hours that are recorded when a task is completed. Each call makes two
 * passes. The first pass checks every requested task and queues the ones that are accepted.
 * Problems that only affect one task are gathered into a message, while missing required fields
 * throw at once. The second pass runs the matching command for each queued task and records
 * distribution events. After that, parents are notified of status changes, update events are
 * raised, and any gathered errors are thrown. Qualifying sub-items are then completed by a
 * recursive call, or deleted if they are decisions. That call shares a dictionary of handled IDs,
 * so no task is processed twice.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Collections.Generic;
using SelraNia.Common.API;
using SelraNia.Common.Types;
using SelraNia.Common.Entities;
using Task = SelraNia.Common.Entities.Task;
using SelraNia.Common.Config;
using SelraNia.Common.StateMachines;
using SelraNia.Common.Logging;
using SelraNia.Shared.Resources.Messages;
using SelraNia.Server.Data;
using SelraNia.Server.Utilities;
using System.Linq;
using Syncfusion.XlsIO;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using Newtonsoft.Json;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using Nest;
using SelraNia.Shared.Web.Common.Entities.Templates;
using SelraNia.Shared.Web.Common.Entities;
using static SelraNia.Server.Data.Dashboard.WebModal;
using Aspose.Email.Exchange;
using Template = SelraNia.Common.Entities.Template;
using Decision = SelraNia.Common.Entities.Decision;

namespace SelraNia.Server.Logic
{
	/// <summary>
	/// Task logic
	/// </summary>
	public partial class TaskLogic : DocLogic, ITaskLogic
	{
		/// <summary>
		/// The two arrays are parallel: entry i of taskCompleteParam applies to taskIDs[i]. The
		/// method returns the documents re-read after the update, plus whatever the recursive
		/// sub-task call and the decision deletion return. handledTasks may be passed in by a
		/// caller so that IDs it has already handled are skipped.
		/// </summary>
		private List<Doc> completeTask(long[] taskIDs, TaskComplete[] taskCompleteParam, HybridDictionary handledTasks, bool isWorkWithLowerPermissions = false, bool forceSkipPendingApproval = false)
		{
			// A null or empty ID array returns null before any session or connection is used.
			if (taskIDs == null || taskIDs.Length == 0)
				return null;

			CommonSessionInfo sess = CommonSessionInfo.GetThreadSession();

			using (ConnectionContext context = ConnectionContext.Current)
			{
				// The recursive sub-task call passes this same dictionary, so a task handled at
				// any depth is never acted on again.
				if (handledTasks == null)
					handledTasks = new HybridDictionary(taskIDs.Length);
				using (Log.GetLog().AddWrapperText(sess.ToString()))
				{

					try
					{
						context.Open();
						context.BeginTransaction();

						// Subscribers can veto the whole batch by setting Cancel. A LogicException
						// skips HandleExceptionWithinContext in the catch blocks below.
						if (OnBeforeCompleteTask != null)
						{
							BeforeCompleteTaskEventArgs e = new BeforeCompleteTaskEventArgs(taskIDs, taskCompleteParam);
							OnBeforeCompleteTask(this, e);

							if (e.Cancel)
								throw new LogicException("Request cancelled by business logic: " + e.Message, ServerErrorCodes.BusinessLogicCancelled);
						}

						Task task0 = null;
						// This snapshot is taken before any change and is compared later with a
						// fresh read to find tasks whose status changed. TrimExcess only shrinks
						// each parent list's capacity.
						List<Doc> beforeUpdateHistoryDocs = DocCache.GetDocs(taskIDs);
						beforeUpdateHistoryDocs.ForEach(x => x.ParentDocs.TrimExcess());

						ArrayList docList = new ArrayList();
						List<TaskComplete> docParams = new List<TaskComplete>();
						HybridDictionary subDocsToCompleteMap = new HybridDictionary();

						// Mismatched lengths are rejected here, after the snapshot has been taken.
						// For example, 3 IDs with 2 parameter entries throws InvalidParameter.
						if (taskIDs.Length == 0 || taskCompleteParam.Length == 0 || taskIDs.Length != taskCompleteParam.Length)
							throw new LogicException(Errors.ErrorTaskCompleteParameters, ServerErrorCodes.InvalidParameter);

						// Per-task problems are appended here instead of thrown, so the other
						// tasks still go through. The combined text is thrown only after all
						// commands and events have run.
						string errStr = "";
						for (int i = 0; i < taskIDs.Length; i++)
						{
							task0 = (Task)DocCache.GetDoc(taskIDs[i]);

							if (task0 == null)
							{
								errStr += string.Format(Errors.ErrorDocNotExist, taskIDs[i]);
								continue;
							}
							// If the completion date's string form is empty, Complete and Cancel
							// are refused for that task. Freeze and Delete continue without a
							// date.
							if (taskCompleteParam[i].DateComplete.ToString().Equals(""))
							{
								if (taskCompleteParam[i].CompleteAction == CompleteActionEnum.Complete
									|| taskCompleteParam[i].CompleteAction == CompleteActionEnum.Cancel)
								{
									errStr += Errors.ErrorTaskNoDate;
									continue;
								}
							}

							// A process manager of the task's template is treated like the owner,
							// both for the field checks below and in CanClose.
							bool isPM = DashboardModal.Modal.IsProcessManager(sess.AccountID, (task0.CustomTemplateID));

							// Non-owners must have filled the response fields, and owners or
							// process managers must have filled the creator fields. A gap in
							// either aborts the whole batch through an exception rather than
							// errStr.
							if (!(task0.IsOwner || isPM))
							{
								//if not owner require response validation
								string reqResponseStr = CheckResponseFields(task0, sess.AccountID);
								if (!reqResponseStr.Equals(""))
									throw new LogicException(string.Format(Errors.ErrorTaskMissingRequiredResponseField, reqResponseStr), ServerErrorCodes.MissingRequiredField);

							}
							else
							{
								string reqStr = CheckCreatorFields(task0, sess.AccountID, isPM);

								if (!reqStr.Equals(""))
									throw new LogicException(string.Format(Errors.ErrorTaskMissingRequiredField, reqStr), ServerErrorCodes.MissingRequiredField);
							}

							// CanClose accepts the task by returning an empty string. Any other
							// text is collected as this task's error.
							string canClose = CanClose(task0, sess.AccountID, taskCompleteParam[i].DateComplete, taskCompleteParam[i].CompleteAction, isPM);
							if (!canClose.Equals(""))
							{
								errStr += canClose;
							}
							else
							{
								// If a task is already queued, it keeps its first parameter entry
								// and any later entry for it is dropped. This keeps docList and
								// docParams aligned by index.
								if (!docList.Contains(task0))
								{
									docList.Add(task0);
									docParams.Add(taskCompleteParam[i]);
								}

								// Sub-items are cascaded only from a Task in Approved, Reopen or
								// Rejected status that is either split to multiple items or based
								// on a parent-item template.
								bool isSplitMulti = task0.GetSplitItem() == SplitItem.Multi;
								Template currTemplate = TemplateCache.GetTemplate(task0.CustomTemplateID);
								bool isParent = currTemplate != null && currTemplate.IsParentItem;

								//preperation for complete task status as well as its sub tasks
								if (task0.DocType == DocTypeEnum.Task
									&& (task0.Status == StatusEnum.Approved || task0.Status == StatusEnum.Reopen || task0.Status == StatusEnum.Rejected)
									&& (isSplitMulti || isParent)
									)
								{
									// Sub-items in Approved or Reopen status are selected, and
									// Rejected ones only where IsCreator is set. Each list is
									// keyed by itself and mapped to the parent's parameter, so
									// sub-items inherit the parent's action, comment and recycle
									// flag.
									List<Doc> subDocs = GetSubDocsList(task0.EntityID);
									List<Doc> subDocsToComplete = new List<Doc>();
									foreach (Doc d in subDocs)
									{
										if (d.Status == StatusEnum.Approved || d.Status == StatusEnum.Reopen
											|| (d.Status == StatusEnum.Rejected && d.IsCreator))
											subDocsToComplete.Add(d);
									}

									if (subDocsToComplete.Count > 0)
										subDocsToCompleteMap[subDocsToComplete] = taskCompleteParam[i];
								}
								else if (((int)taskCompleteParam[i].CompleteParam) != 0 && (taskCompleteParam[i].CompleteParam & TaskSubParamEnum.HaveMyCompleteSubTasks) != 0)
								{
									//preperation for complete all my sub tasks
									List<Doc> subDocs = GetSubDocCreatedByMe(sess.AccountID, task0.EntityID);
									// This path is taken when the task did not qualify for the
									// cascade above and HaveMyCompleteSubTasks is set. Only
									// sub-items created by the current account are queued.
									if (subDocs.Count > 0)
									{
										subDocsToCompleteMap[subDocs] = taskCompleteParam[i];
									}
								}

								// CancelFromParent detaches the task from every parent here in the
								// first pass, before any command runs for it.
								if (((int)taskCompleteParam[i].CompleteParam) != 0 && (taskCompleteParam[i].CompleteParam & TaskSubParamEnum.CancelFromParent) != 0)
								{
									foreach (Doc parent in task0.ParentDocs)
									{
										RemoveFromParent(parent.EntityID, task0.EntityID);
									}
								}
							}
						}

						DistributionCollection distCol = ConnectionContext.GetDistributionCollection();
						// The array is replaced by the accepted parameters, so index i below
						// matches docList[i] and not the caller's original index.
						taskCompleteParam = docParams.ToArray();
						for (int i = 0; i < docList.Count; i++)
						{

							Task task = (Task)docList[i];
							task0 = task;
							long taskID = task.EntityID;
							if (!handledTasks.Contains(taskID))
							{
								handledTasks[taskID] = true;

								bool allowSkipPendingApproval = ((int)task.Flags & (int)DocFlags.AllowSkipPendingApproval) != 0;
								string xmlParams;
								long timestamp = 0;
								EntityState nextState;
								// If the task has a RequireResponse activity in the current
								// transaction, the comment and rich comment are passed to every
								// command below as null.
								bool isResponseRequired = task0.Activities.Exists(x => x.ActivityType == ActivityTypeEnum.RequireResponse && x.TransactionID == context.TransactionID);
								bool isPMDiffSess = DashboardModal.Modal.IsProcessManager(sess.AccountID, task0.CustomTemplateID);

								switch (taskCompleteParam[i].CompleteAction)
								{
									case CompleteActionEnum.Complete:
										// A process manager may complete a task even when
										// CanComplete is false. The message includes the errors
										// collected so far.
										if (!(task0.CanComplete || isPMDiffSess))
											throw new LogicException(string.Format(Errors.ErrorTaskCannotComplete, errStr), ServerErrorCodes.DocStatusChanged);
										if ((task0.Flags & DocFlags.RequireComplete) != 0 && taskCompleteParam[i].IsCommentEmpty())
										{
											// Clients older than versionSupportsRequireResponse
											// get the generic MissingRequiredField code. Newer
											// clients get the specific one. The Cancel and Freeze
											// branches repeat this rule.
											ServerErrorCodes codes = sess.ClientVersion < DocLogic.versionSupportsRequireResponse
												? ServerErrorCodes.MissingRequiredField
												: ServerErrorCodes.MissingCompleteRequiredResponse;
											throw new LogicException(Errors.ErrorResponseRequired, codes);
										}

										xmlParams = Activity.CreateParamsXML(sess.AccountID, ActivityTypeEnum.CompleteTask,
											Activity.DateToString(taskCompleteParam[i].DateComplete, false)
										);

										// Picks the hours calculation. One sums the principal's
										// daily working windows. The other takes the elapsed time
										// and subtracts whole non-working days.
										bool useDateTimeCT = DashboardModal.Modal.UseDateTime(task.CustomTemplateID, null);

										float actualInHours = 0;
										if (useDateTimeCT)
										{
											actualInHours = CalculateActualWorkingDateTime(sess.AccountID, task.PublishedDate);
										}
										else
										{
											actualInHours = CalculateActualWorkingTime(sess.AccountID, task.PublishedDate);
										}
										// forceSkipPendingApproval is true when this runs from the
										// recursive sub-task call.
										TaskCommands.CompleteTask(taskID, task.Timestamp,
											sess.AccountID, sess.UserID,
											isResponseRequired ? null : taskCompleteParam[i].Comment,
											isResponseRequired ? null : taskCompleteParam[i].RichComment,
											taskCompleteParam[i].DateComplete, taskCompleteParam[i].MoveToRecycle,
											allowSkipPendingApproval,
											(taskCompleteParam[i].CompleteParam & TaskSubParamEnum.CancelFromParent) != 0,
											xmlParams, out timestamp,
											isWorkWithLowerPermissions,
											actualInHours, forceSkipPendingApproval);


										// The status is re-read from the cache. Calculated custom
										// fields for the task, its parents and its children are
										// refreshed only when it really became Completed.
										if (DocCache.GetDoc(taskID).Status == StatusEnum.Completed)
										{
											DocLogic docLogic = (DocLogic)SelraNia.Common.Config.GlobalSettings.Logic.DocLogic;
											docLogic.SetCalculatedCustomFields(taskID);
											if (task.ParentDocIDs != null)
											{
												docLogic.SetParentCalculatedCustomFields(task.ParentDocIDs.ToList());
											}
											if (task.ChildDocIDs != null && task.ChildDocIDs.Length > 0)
											{
												docLogic.SetChildCalculatedCustomFields(task.ChildDocIDs.ToList());
											}
										}
										else
										{
											// Any other resulting status clears the whole map.
											// That drops sub-items queued by every task in this
											// batch, not just this one.
											subDocsToCompleteMap = new HybridDictionary(); //if for some reason the completion wasn't done reset map entirely
										}

										break;
									case CompleteActionEnum.Cancel:
										if (!(task0.CanCancel || isPMDiffSess))
											throw new LogicException(string.Format(Errors.ErrorTaskCannotCancel, errStr), ServerErrorCodes.DocStatusChanged);
										if ((task0.Flags & DocFlags.RequireComplete) != 0 && taskCompleteParam[i].IsCommentEmpty())
										{
											ServerErrorCodes codes = sess.ClientVersion < DocLogic.versionSupportsRequireResponse
												? ServerErrorCodes.MissingRequiredField
												: ServerErrorCodes.MissingCompleteRequiredResponse;
											throw new LogicException(Errors.ErrorResponseRequired, codes);

										}

										xmlParams = Activity.CreateParamsXML(sess.AccountID, ActivityTypeEnum.CancelTask,
											Activity.DateToString(taskCompleteParam[i].DateComplete, false)
										);
										// The target item and user statuses come from the task's
										// state machine for the Cancel action.
										nextState = task0.GetNextState(ActionName.Cancel);

										TaskCommands.CancelTask(taskID, task.Timestamp,
											sess.AccountID, sess.UserID,
											isResponseRequired ? null : taskCompleteParam[i].Comment,
											isResponseRequired ? null : taskCompleteParam[i].RichComment,
											taskCompleteParam[i].DateComplete, taskCompleteParam[i].MoveToRecycle,
											(taskCompleteParam[i].CompleteParam & TaskSubParamEnum.CancelFromParent) != 0,
											xmlParams, nextState.ItemStatus, nextState.UserStatus, out timestamp
										);
										break;

									case CompleteActionEnum.Freeze:
										// A Freeze request on a Draft runs no command, but the
										// timestamp update and the distribution events below still
										// happen.
										if (task.Status != StatusEnum.Draft)
										{
											if (!(task0.CanFreeze || isPMDiffSess))
												throw new LogicException(string.Format(Errors.ErrorTaskCannotFreeze, errStr), ServerErrorCodes.DocStatusChanged);
											if ((task0.Flags & DocFlags.RequireComplete) != 0 && taskCompleteParam[i].IsCommentEmpty())
											{
												ServerErrorCodes codes = sess.ClientVersion < DocLogic.versionSupportsRequireResponse
													? ServerErrorCodes.MissingRequiredField
													: ServerErrorCodes.MissingCompleteRequiredResponse;
												throw new LogicException(Errors.ErrorResponseRequired, codes);

											}

											nextState = task0.GetNextState(ActionName.Freeze);
											TaskCommands.FreezeTask(task,
												isResponseRequired ? null : taskCompleteParam[i].Comment,
												isResponseRequired ? null : taskCompleteParam[i].RichComment,
												nextState.ItemStatus, nextState.UserStatus);
										}
										break;

									case CompleteActionEnum.Delete:
										// For the owner or a process manager, a Draft is deleted
										// outright and an active or frozen task is completed. Any
										// other status runs no command.
										if (task.IsOwner || isPMDiffSess)
										{
											switch (task.Status)
											{
												case StatusEnum.Draft:
													DocCommands.DeleteDraftDocByCreator(taskID, sess.AccountID);
													break;
												case StatusEnum.Approved:
												case StatusEnum.Rejected:
												case StatusEnum.Reopen:
												case StatusEnum.Frozen:
													xmlParams = Activity.CreateParamsXML(sess.AccountID, ActivityTypeEnum.CompleteTask,
													Activity.DateToString(taskCompleteParam[i].DateComplete, false)
												);
													TaskCommands.CompleteTask(taskID, task.Timestamp,
														sess.AccountID, sess.UserID,
														isResponseRequired ? null : taskCompleteParam[i].Comment,
														isResponseRequired ? null : taskCompleteParam[i].RichComment,
														taskCompleteParam[i].DateComplete, taskCompleteParam[i].MoveToRecycle,
														allowSkipPendingApproval,
														(taskCompleteParam[i].CompleteParam & TaskSubParamEnum.CancelFromParent) == 0,
														xmlParams, out timestamp, false, 0, false);
													break;
											}
										}
										else
										{
											// A non-owner with write rights completes the task.
											// One with only view rights is removed from the CC
											// recipients, and the task itself is left unchanged.
											if (task.HasRight(sess.AccountID, DocRightsEnum.CanWrite))
											{

												xmlParams = Activity.CreateParamsXML(sess.AccountID, ActivityTypeEnum.CompleteTask,
													Activity.DateToString(taskCompleteParam[i].DateComplete, false)
												);

												TaskCommands.CompleteTask(taskID, ((Task)docList[i]).Timestamp,
													sess.AccountID, sess.UserID,
													isResponseRequired ? null : taskCompleteParam[i].Comment,
													isResponseRequired ? null : taskCompleteParam[i].RichComment,
													taskCompleteParam[i].DateComplete, taskCompleteParam[i].MoveToRecycle,
													allowSkipPendingApproval,
													false,
													xmlParams, out timestamp, false, 0, false);

											}
											else if (task.HasRight(sess.AccountID, DocRightsEnum.CanSee))
											{
												RemoveCCRecipients(taskID, new[] { sess.AccountID });
											}
										}
										break;

								}

								// This runs for every handled task, whichever branch above was
								// taken and even when no command ran.
								DocCommands.UpdateDetailsTimestamp(taskID);
								exportAttachments(task);
								if (taskCompleteParam[i].MoveToRecycle)
								{
									distCol.Add(taskID, sess.AccountID, DistributionEventTypeEnum.EntityMovedToTrash, task0.Status);
								}
								// A completed event is queued for every handled task whatever the
								// action was. It is preceded by a trash event when MoveToRecycle
								// is set.
								distCol.Add(taskID, DistributionEventTypeEnum.EntityCompleted, task0.Status);
								WebModal.ScheduledItemsModal.DisableScheduledItemIfneeded(task);
							}
						}

						List<Doc> afterUpdateHistoryDocs = DocCache.GetDocs(taskIDs, true);

						// Parents get an activity and distribution only for tasks whose status
						// differs between the two reads. A task missing from the second read is
						// skipped.
						foreach (var before in beforeUpdateHistoryDocs)
						{
							var after = afterUpdateHistoryDocs.Find(x => x.EntityID == before.EntityID);
							if (after != null && after.Status != before.Status)
							{
								StandAloneLogic.AddParentActivity(before);
								StandAloneLogic.DistributeParents(distCol, before);
							}
						}

						if (OnAfterCompleteTask != null)
						{
							OnAfterCompleteTask(this, new AfterCompleteTaskEventArgs(afterUpdateHistoryDocs));
						}

						foreach (Doc d in afterUpdateHistoryDocs)
							RaiseEntityUpdated(d);

						// The collected errors are thrown after commands and events have run but
						// before Commit, and before any sub-items are processed.
						if (!errStr.Equals(""))
							throw new LogicException(Errors.ErrorTaskNotComplete + " " + errStr, ServerErrorCodes.DocStatusChanged);

						if (subDocsToCompleteMap.Count > 0)
						{
							ArrayList tasksList = new ArrayList();
							ArrayList TaskCompleteList = new ArrayList();

							// Identify decisions that should be deleted
							List<long> decisionIdsToDelete = new List<long>();
							List<DecisionDelete> decisionDeleteParams = new List<DecisionDelete>();

							foreach (DictionaryEntry de in subDocsToCompleteMap)
							{
								foreach (Doc doc in (List<Doc>)de.Key)
								{
									// A sub-item that was already handled, or already queued from
									// another list, is skipped. A sub-item found in two lists
									// therefore takes the first parameter seen.
									if (!handledTasks.Contains(doc.EntityID) && !tasksList.Contains(doc.EntityID))
									{
										if (doc is Task)
										{

											bool isPM = DashboardModal.Modal.IsProcessManager(sess.AccountID, doc.CustomTemplateID);
											// The sub-task is checked as a Complete action with
											// its own due date as the completion date, even if the
											// inherited parameter says Cancel. The inherited
											// parameter is still the one passed on.
											if (string.Empty.Equals(CanClose((Task)doc, sess.AccountID, ((Task)doc).DueDate, CompleteActionEnum.Complete, isPM)))
											{
												tasksList.Add(doc.EntityID);
												TaskCompleteList.Add(de.Value);
											}
										}
										else if (doc is Decision)
										{
											// Decisions are deleted, with status set to Cancel,
											// only when the inherited action is Cancel. Under any
											// other action they are left alone.
											TaskComplete taskComplete = (TaskComplete)de.Value;
											if (taskComplete.CompleteAction == CompleteActionEnum.Cancel)
											{
												DecisionDelete decisionDelete = new DecisionDelete();
												decisionDelete.Comment = taskComplete.Comment;
												decisionDelete.ChangeStatusToCancel = true;
												decisionDelete.MoveToRecycle = taskComplete.MoveToRecycle;
												decisionIdsToDelete.Add(doc.EntityID);
												decisionDeleteParams.Add(decisionDelete);
											}
										}
									}
								}
							}


							long[] subTaskIDs = new long[tasksList.Count];
							TaskComplete[] subTaskCompleteParam = new TaskComplete[TaskCompleteList.Count];

							tasksList.CopyTo(subTaskIDs);
							TaskCompleteList.CopyTo(subTaskCompleteParam);

							if (subTaskIDs.Length != 0 || decisionIdsToDelete.Count > 0)
							{
								//close sub tasks
								if (subTaskIDs.Length != 0)
								{
									// The recursive call never uses lower permissions and always
									// forces skipping pending approval. Because it shares
									// handledTasks, sub-items that loop back to a processed parent
									// are ignored.
									afterUpdateHistoryDocs.AddRange(completeTask(subTaskIDs, subTaskCompleteParam, handledTasks, false, true));
								}

								if (decisionIdsToDelete.Count > 0)
								{
									//delete decisions
									afterUpdateHistoryDocs.AddRange(SelraNia.Common.Config.GlobalSettings.Logic.DecisionLogic.DeleteDecision(decisionIdsToDelete.ToArray(), decisionDeleteParams.ToArray()));
								}
							}
							else
							{
								// Nothing qualified for cascading, so the batch is committed as it
								// stands.
								context.Commit();
								return afterUpdateHistoryDocs;
							}

						}
						context.Commit();
						return afterUpdateHistoryDocs;
					}
					catch (LogicException)
					{
						// Business errors are rethrown unchanged. Any other exception first goes
						// through HandleExceptionWithinContext.
						throw;
					}
					catch (Exception ex)
					{
						HandleExceptionWithinContext(context, ex);
						throw;
					}
					finally
					{
						// The connection is closed on every path, including after a successful
						// commit.
						context.Close();
					}
				}
			}
		}

		/// <summary>
		/// Returns the hours from publishedDate to now, minus 24 hours for each calendar day that
		/// is a non-working day or a vacation day for the account, rounded to two decimals. For
		/// example, a task published 78 hours ago across one weekend day gives 78 - 24 = 54.
		/// </summary>
		private float CalculateActualWorkingTime(long accountID, DateTime publishedDate)
		{
			int numOfNonWorkingDays = 0;
			string scheduleExceptionStr = "";
			bool andAgainAndAgain = true;
			// The date is truncated to midnight so that the publish day itself is checked. The
			// loop runs through today, because today's midnight is not later than now.
			DateTime tempPublishedDate = new DateTime(publishedDate.Year, publishedDate.Month, publishedDate.Day);

			List<ABVacation> allVacationsBetweenDates =
						Data.Dashboard.WebModal.Modal.GetVacationsBetweenDates(tempPublishedDate,
							DateTime.Now
							);

			Dictionary<long, ABVacation> vacationsByAccountDic = new Dictionary<long, ABVacation>();
			Dictionary<string, ABVacation> vacationsByDepartmentUnitDic = new Dictionary<string, ABVacation>();
			FillVacationsDic(allVacationsBetweenDates, ref vacationsByAccountDic, ref vacationsByDepartmentUnitDic);

			var principal = DashboardModal.Modal.GetPrincipal(accountID, false, false);

			// An unknown account yields 0 hours instead of an error.
			if (principal == null)
			{
				Log.ServerLog.Error("CalculateActualWorkingTime did not founf principal for " + accountID + " exiting function!");
				return 0;
			}

			// The account's work-days string is paired with its ID in the form
			// GetDaysToAddToDueDateWorkDays expects.
			var tempPrinc = new KeyValuePair<long, string>(accountID, principal.WorkWeek.WorkDays);
			while (andAgainAndAgain)
			{
				int daysToAddToDueDate = GetDaysToAddToDueDateWorkDays(
									tempPublishedDate,
									new KeyValuePair<long, string>[] { tempPrinc },
									ref scheduleExceptionStr);

				// A positive result means the date falls outside the work week.
				if (daysToAddToDueDate > 0)
				{
					numOfNonWorkingDays++;
				}
				else
				{
					// The vacation check runs only for working days, and only if some vacation
					// overlaps the range. This keeps a day from being counted twice.
					if (allVacationsBetweenDates.Count > 0) //if the was any vacation with in tempPublishedDate and DateTime.Now we do the compute and find the vacation that matches tempPublishedDate otherwise we skip 
					{
						daysToAddToDueDate = GetDaysToAddToDueDateVacationCheck(
											tempPublishedDate,
											new long[] { accountID },
											vacationsByAccountDic,
											vacationsByDepartmentUnitDic,
											ref scheduleExceptionStr);
						if (daysToAddToDueDate > 0)
							numOfNonWorkingDays++;
					}
				}
				tempPublishedDate = tempPublishedDate.AddDays(1);
				if (tempPublishedDate > DateTime.Now)
					andAgainAndAgain = false;
			}

			// Each counted day moves "now" back by a full 24 hours, whatever the length of the
			// working day.
			return (float)Math.Round((DateTime.Now.AddDays(-numOfNonWorkingDays) - publishedDate).TotalMinutes / 60, 2);
		}

		/// <summary>
		/// Sums, day by day, the principal's working window from publishedDate onward and returns
		/// the total in hours rounded to two decimals. It returns 0 when the account ID is not
		/// positive or no principal is found.
		/// </summary>
		private float CalculateActualWorkingDateTime(long accountID, DateTime publishedDate)
		{
			double actualMinutes = 0;

			if (accountID > 0)
			{
				string scheduleExceptionStr = "";
				bool andAgainAndAgain = true;
				DateTime iterationDate = publishedDate;
				var principal = DashboardModal.Modal.GetPrincipal(accountID, false, false);
				if (principal != null)
				{
					List<ABVacation> allVacationsBetweenDates = Data.Dashboard.WebModal.Modal.GetVacationsBetweenDates(
									iterationDate,
									DateTime.Now
									);

					// With no vacations in the range, the loop stops before today's date, so
					// today's window is never counted on this path.
					if (allVacationsBetweenDates.Count == 0)
					{
						while (iterationDate.Date < DateTime.Now.Date)
						{
							// A result below 0 means there is no working window that day. For
							// example, From 480 and To 1020 with a task published at 10:00 gives
							// 420 minutes on the first day and 540 on each later day. After one
							// more day that totals 960 minutes, or 16 hours.
							var fromMinutes = GetMinutesForPrincipal(iterationDate, principal, "From");
							if (fromMinutes > -1)
							{
								var fromDate = iterationDate.Date.AddMinutes(fromMinutes);
								if (publishedDate > fromDate)
								{
									fromDate = publishedDate;
								}
								var toMinutes = GetMinutesForPrincipal(iterationDate, principal, "To");
								var toDate = iterationDate.Date.AddMinutes(toMinutes);
								// A task published after the window closes contributes nothing
								// that day. On later days the start is never clamped, because
								// publishedDate is earlier.
								if (publishedDate < toDate)//If publishedDate is after toDate don't count this day
									actualMinutes += (toDate - fromDate).TotalMinutes;
							}
							iterationDate = iterationDate.AddDays(1);
						}
					}
					else
					{
						// This loop ends only once the date passes now. Today's window can
						// therefore be counted when the publish time of day is not later than
						// now's time.
						while (andAgainAndAgain)
						{
							int daysToAddToDueDate = -1;
							// Vacations are fetched for each single day, and the lookup
							// dictionaries are rebuilt every iteration.
							allVacationsBetweenDates = Data.Dashboard.WebModal.Modal.GetVacationsByDate(
										iterationDate
										);

							Dictionary<long, ABVacation> vacationsByAccountDic = new Dictionary<long, ABVacation>();
							Dictionary<string, ABVacation> vacationsByDepartmentUnitDic = new Dictionary<string, ABVacation>();
							FillVacationsDic(allVacationsBetweenDates, ref vacationsByAccountDic, ref vacationsByDepartmentUnitDic);

							daysToAddToDueDate = GetDaysToAddToDueDateVacationCheck(
											iterationDate,
											new long[] { accountID },
											vacationsByAccountDic,
											vacationsByDepartmentUnitDic,
											ref scheduleExceptionStr);

							// A day's window is counted only when the vacation check adds no days.
							if (daysToAddToDueDate <= 0)
							{
								var fromMinutes = GetMinutesForPrincipal(iterationDate, principal, "From");
								if (fromMinutes > -1)
								{
									var fromDate = iterationDate.Date.AddMinutes(fromMinutes);
									if (publishedDate > fromDate)
									{
										fromDate = publishedDate;
									}
									var toMinutes = GetMinutesForPrincipal(iterationDate, principal, "To");
									var toDate = iterationDate.Date.AddMinutes(toMinutes);
									if (publishedDate < toDate)//If publishedDate is after toDate don't count this day
										actualMinutes += (toDate - fromDate).TotalMinutes;
								}
							}
							iterationDate = iterationDate.AddDays(1);
							if (iterationDate > DateTime.Now)
								andAgainAndAgain = false;
						}
					}
				}
			}

			return (float)Math.Round((actualMinutes / 60), 2);
		}
	}
}
