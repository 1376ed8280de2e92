/*
 * Moves documents between folders, sends them to and restores them from the Recycle system folder,
 * detaches and reattaches child documents, and publishes draft documents. Each public method takes
 * the calling session from the current thread and validates against DocCache and FolderCache. It
 * then writes through DocCommands, forces a cache reload of the affected IDs, queues distribution
 * events and raises the before/after hooks and entity-updated events. MoveToRecycle,
 * RestoreFromRecycle and PublishDoc open and commit their own ConnectionContext transaction before
 * reloading the cache. LogicExceptions pass through unchanged, while other failures are logged or
 * handed to HandleExceptionWithinContext before being rethrown.
 */
#region ================== Imports
using System;
using System.Linq;
using System.Collections.Generic;

using SelraNia.Common.API;
using SelraNia.Common.Logging;
using SelraNia.Common.Entities;
using SelraNia.Common.Types;
using SelraNia.Common.Config;
using SelraNia.Common.DataSets;

using SelraNia.Shared.Resources;
using C = SelraNia.Shared.Resources.Constants;
using SelraNia.Shared.Web.Common.Entities.Templates;
using SelraNia.Shared.Web.Common.Entities.Views;
using SelraNia.Common.StateMachines;
using SelraNia.Server.Data;
using SelraNia.Server.Archive;
using SelraNia.Server.Calculations;
using SelraNia.Server.Data.Dashboard;
using Messages = SelraNia.Shared.Resources.Messages;
#endregion ================== Imports
namespace SelraNia.Server.Logic
{
	/// <summary>
	/// All CRUD operations for Doc.
	/// </summary>
	public partial class DocLogic : StandAloneLogic, IDocLogic
	{
		#region ================== CRUD

		#region ================== Move To Folder
		/// <summary>
		/// Validation runs in a fixed order: hook cancellation, same-folder rejection, both folders
		/// existing on forced reload, ownership of any non-system folder, Recycle as a target (that
		/// path belongs to MoveToRecycle), and tasks leaving Recycle. Document IDs that are missing
		/// do not stop the others from moving; they are reported at the end.
		/// </summary>
		public void MoveToFolder(long currentFolderID, long targetFolderID, long[] docIDs)
		{
			CommonSessionInfo currentSession = CommonSessionInfo.GetThreadSession();
			// This ID serves both the target-folder ownership check and the acting user passed to
			// the folder update; the source-folder check compares against the session AccountID
			// instead.
			long accountUserID = FolderLogic.GetContextUserID(currentSession);
			using (Log.GetLog().AddWrapperText(currentSession.ToString()))
			{
				try
				{
					// A handler can set Cancel and Message; cancelling turns into a CancelByLogic
					// LogicException before any other check runs.
					if (OnBeforeMoveToFolder != null)
					{
						BeforeMoveToFolderEventArgs args = new BeforeMoveToFolderEventArgs(currentFolderID, targetFolderID, docIDs);
						OnBeforeMoveToFolder(this, args);
						if (args.Cancel)
						{
							throw new LogicException(string.Format(Messages.Errors.ErrorCancelByLogic, args.Message), ServerErrorCodes.Doc.CancelByLogic);
						}
					}
					if (currentFolderID == targetFolderID)
					{
						throw new LogicException(string.Format(Messages.Errors.ErrorDocSameFolder, currentFolderID), ServerErrorCodes.Doc.SameFolder);
					}
					if (FolderCache.GetFolder(currentFolderID, true) == null)
					{
						throw new LogicException(string.Format(Messages.Errors.ErrorDocFolderNotExist, currentFolderID), ServerErrorCodes.Doc.NotExists);
					}
					if (FolderCache.GetFolder(targetFolderID, true) == null)
					{
						throw new LogicException(string.Format(Messages.Errors.ErrorDocFolderNotExist, targetFolderID), ServerErrorCodes.ParentDoc.DontExists);
					}
					// Active and Recycle have no owner, so they skip this check; any other source
					// folder must belong to the session account.
					if (currentFolderID != C.SystemFolderID.Active
						&& currentFolderID != C.SystemFolderID.Recycle
						&& FolderCache.GetFolder(currentFolderID).PrincipalID != currentSession.AccountID)
					{
						throw new LogicException(string.Format(Messages.Errors.ErrorDocFolderNotPermission, currentFolderID), ServerErrorCodes.Doc.NoExecutePermission);
					}
					if (
						targetFolderID != C.SystemFolderID.Active && targetFolderID != C.SystemFolderID.Recycle
						&& FolderCache.GetFolder(targetFolderID).PrincipalID != accountUserID)
					{
						throw new LogicException(string.Format(Messages.Errors.ErrorDocFolderNotPermission, targetFolderID), ServerErrorCodes.Doc.NoExecutePermission);
					}
					if (targetFolderID == C.SystemFolderID.Recycle)
					{
						throw new LogicException(Messages.Errors.ErrorDocMoveToRecycle, ServerErrorCodes.Doc.InvalidOperation);
					}
					// Only the first ID is inspected. For docIDs {7,9} coming out of Recycle where
					// 7 is a task, the whole batch is rejected whatever 9 is.
					if (currentFolderID == C.SystemFolderID.Recycle 
						&& docIDs != null && docIDs.Length > 0 && DocCache.GetDoc(docIDs[0], true) != null
						&& DocCache.GetDoc(docIDs[0]).DocType == DocTypeEnum.Task)
					{
						throw new LogicException(Messages.Errors.ErrorDocMoveFromRecycle, ServerErrorCodes.Doc.InvalidOperation);
					}
					// Collects the IDs not found even on forced reload, comma separated. For
					// docIDs {4,5,6} with 5 and 6 missing the text is "5,6"; an empty string means
					// every document was found.
					string failedToMove = "";
					for (int i = 0; i < docIDs.Length; i++)
					{
						Doc doc = DocCache.GetDoc(docIDs[i], true);
						if (doc == null)
						{
							failedToMove += docIDs[i] + (i < docIDs.Length - 1 ? "," : "");
						}
					}
					// Pre-move entities are read from cache, and each one's ParentDocs list has
					// its spare capacity trimmed.
					List<Doc> oldDocList = DocCache.GetDocs(docIDs);
					oldDocList.ForEach(x => x.ParentDocs.TrimExcess());

					// When archiving is on and an archive database name is configured, the
					// documents are moved back to the main database before the folder update is
					// issued.
					var archiveEnabled = SettingsModal.Modal.GetServerSettings("ArchiveEnabled", false);
					if (archiveEnabled)
					{
						var archiveDB = SettingsModal.Modal.GetServerSettings("ArchiveDatabaseName", "");
						if (!String.IsNullOrWhiteSpace(archiveDB))
						{
							ArchiveLogic.Modal.MoveToMainDB(docIDs.ToList());
						}
					}
					// One batch update for all requested IDs, including any that were recorded as
					// missing.
					DocCommands.MoveToFolder(docIDs, targetFolderID, accountUserID);
					
					// A forced reload makes the entities raised below carry the new folder.
					List<Doc> updatedDoclList = DocCache.GetDocs(docIDs, true);

					DistributionCollection distributions = ConnectionContext.GetDistributionCollection();

					// The after-hook fires before the entity-updated events and receives only the
					// list of missing IDs.
					if (OnAfterMoveToFolder != null)
					{
						OnAfterMoveToFolder(this, new AfterMoveToFolderEventArgs(failedToMove));
					}

					foreach (Doc updatedDoc in updatedDoclList)
					{
						RaiseEntityUpdated(updatedDoc);
					}

					// Thrown after the move and notifications, so documents that were found stay
					// moved while the caller still learns which IDs did not exist.
					if (!failedToMove.Equals(""))
					{
						throw new LogicException(string.Format(Messages.Errors.ErrorDocNotExist, failedToMove), ServerErrorCodes.Doc.NotExists);
					}
				}
				catch (LogicException) { throw; }
				catch (Exception e)
				{
					// Only non-LogicException failures are logged here, with the target folder;
					// both kinds are rethrown.
					Log.GetLog().Error("MoveToFolder failed\n\ttarget folderID: " + targetFolderID, e);
					throw;
				}
			}
		}

		/// <summary>
		/// Runs in its own transaction. Documents failing CanMoveToRecycle are logged and skipped,
		/// and documents already in Recycle are skipped silently, so a partial result raises no
		/// error. The rest are moved in one update, each gets its details timestamp bumped, and a
		/// Delete distribution event is queued.
		/// </summary>
		public void MoveToRecycle(long[] docIDs)
		{
			CommonSessionInfo currentSession = CommonSessionInfo.GetThreadSession();
			Log.ServerLog.Debug($@"Move to folder started for docs: {string.Join(",", docIDs)} and userID: {currentSession.AccountID}");
			using (ConnectionContext ctx = ConnectionContext.Current)
			{
				ctx.Open();
				ctx.BeginTransaction();

				try
				{
					List<Doc> oldDocList = DocCache.GetDocs(docIDs);
					// Capacity is preset to the request size, which is the upper bound of what can
					// be moved.
					List<long> docsToMove = new List<long>(docIDs.Length);
					foreach (Doc doc in oldDocList)
					{
						Log.ServerLog.Debug(($@"Move to folder checking doc {doc.EntityID}"));
						if (doc == null)
						{
							throw new LogicException(string.Format(Messages.Errors.ErrorCannotSendToRecycle, doc.EntityID), ServerErrorCodes.Doc.NotExists);
						}
						else if (!doc.CanMoveToRecycle) // Move doc only if has rights and not in archive
						{
							Log.ServerLog.Error(($@"Move to folder skipped {doc.EntityID} due to permissions or item is allready in archive"));
							continue;
						}
						else if (doc.IsInRecycleFolder) // Doc is already in recycle folder
						{
							continue;
						}

						docsToMove.Add(doc.EntityID);
					}
					
					Log.ServerLog.Debug(($@"Move to folder - run update on DB started..." + String.Join(",", docsToMove.ToArray())));
					// Called even when every document was skipped, in which case the array is
					// empty.
					DocCommands.MoveToFolder(docsToMove.ToArray(), C.SystemFolderID.Recycle, currentSession.AccountID);					
					Log.ServerLog.Debug(($@"Move to folder - run update on DB ended..." + String.Join(",", docsToMove.ToArray())));

					DistributionCollection distributions = ConnectionContext.GetDistributionCollection();
					// Each Delete event carries the status the document had before the move,
					// looked up in oldDocList by ID.
					for (int i = 0; i < docsToMove.Count; i++)
					{
						DocCommands.UpdateDetailsTimestamp(docsToMove[i]);
						var oldDoc = oldDocList.Find(x => x.EntityID == docsToMove[i]);
						distributions.Add(docsToMove[i], currentSession.AccountID, DistributionEventTypeEnum.Delete, oldDoc.Status);
					}
					Log.ServerLog.Debug(($@"Move to folder - finished adding to distribution"));

					// The cache is reloaded with force only after commit, for every requested ID
					// including skipped ones.
					ctx.Commit();
					DocCache.GetDocs(docIDs, true);
				}
				catch (LogicException ex)
				{
					Log.ServerLog.Error("Move to folder aborted due to: " + ex.Message, ex);
					throw;
				}
				catch (Exception ex)
				{
					Log.ServerLog.Error("Move to folder canceled due to: " + ex.Message, ex);
					// Non-logic failures go through HandleExceptionWithinContext with the open
					// context; LogicExceptions are only logged and rethrown.
					HandleExceptionWithinContext(ctx, ex);
					throw;
				}
				finally
				{
					// Close runs on every path, including after a successful commit.
					ctx.Close();
				}
			}
		}

		/// <summary>
		/// Only requested documents currently in Recycle are restored, always to the Active system
		/// folder; the rest are ignored. Restored documents are first recalled from the archive
		/// when archiving is configured. They are then moved in one update, and an Undelete
		/// distribution event with the pre-restore status is queued for each.
		/// </summary>
		public void RestoreFromRecycle(long[] docIDs)
		{
			CommonSessionInfo currentSession = CommonSessionInfo.GetThreadSession();
			using (ConnectionContext ctx = ConnectionContext.Current)
			{
				ctx.Open();
				ctx.BeginTransaction();

				try
				{
					List<Doc> oldDocList = DocCache.GetDocs(docIDs);
					List<long> oldDocsOutOfRecycle = new List<long>();
					foreach (Doc doc in oldDocList)
					{
						if (doc.IsInRecycleFolder)
						{
							oldDocsOutOfRecycle.Add(doc.EntityID);
						}						
					}

					// When no requested document is in Recycle, nothing is written or committed
					// and the context is simply closed.
					if (oldDocsOutOfRecycle.Count > 0)
					{
						long[] docIds = oldDocsOutOfRecycle.ToArray();
						var archiveEnabled = SettingsModal.Modal.GetServerSettings("ArchiveEnabled", false);
						if (archiveEnabled)
						{
							var archiveDB = SettingsModal.Modal.GetServerSettings("ArchiveDatabaseName", "");
							if (!String.IsNullOrWhiteSpace(archiveDB))
							{
								ArchiveLogic.Modal.MoveToMainDB(docIds);
							}
						}
						DocCommands.MoveToFolder(docIds, C.SystemFolderID.Active, currentSession.AccountID);
						
						DistributionCollection distributions = ConnectionContext.GetDistributionCollection();
						for (int i = 0; i < docIds.Length; i++)
						{
							Doc oldDoc = oldDocList.Find(x => x.EntityID == docIds[i]);
							distributions.Add(docIds[i], currentSession.AccountID, DistributionEventTypeEnum.Undelete, oldDoc.Status);
						}

						ctx.Commit();
						// Only the restored IDs are reloaded, and only after commit.
						DocCache.GetDocs(docIds, true);
					}
				}
				catch (LogicException)
				{
					throw;
				}
				catch (Exception ex)
				{
					HandleExceptionWithinContext(ctx, ex);
					throw;
				}
				finally
				{
					ctx.Close();
				}
			}
		}

		#endregion ================== Move To Folder

		#region ================== Send Document

		/// <summary>
		/// Always returns false without reading its arguments; nothing is sent.
		/// </summary>
		public bool SendDocument(long docID,
			long[] toUsers, long[] ccUsers, string additionalText, string subject, bool addAsActivity)
		{
			//Not supported anymore !
			return false;
		}

		#endregion ================== Send Document

		#region ================== Set Parent

		/// <summary>
		/// Detaches the child from the old parent when one is given, then attaches it to the new
		/// parent. The session principal's CopyFromParent setting is passed to AddToParent. All
		/// three documents are read before any change so the ChangeParent events carry their
		/// earlier statuses. Returns the child reloaded after the change.
		/// </summary>
		public Doc ChangeParent(long oldParentID, long newParentID, long childID)
		{
			CommonSessionInfo currentSession = CommonSessionInfo.GetThreadSession();
			using (Log.GetLog().AddWrapperText(currentSession.ToString()))
			{
				try
				{
					Doc oldParent = DocCache.GetDoc(oldParentID);
					Doc newParent = DocCache.GetDoc(newParentID);
					Doc child = DocCache.GetDoc(childID);

					// An oldParentID of zero or less means there is nothing to detach.
					// RemoveFromParent also returns null without changes when the child is not
					// listed under that parent, and the attach still proceeds.
					if(oldParentID > 0)
					{
						RemoveFromParent(oldParentID, childID);
					}
					AddToParent(newParentID, childID, false, PrincipalCache.GetPrincipal(currentSession.AccountID).CopyFromParent);

					// A forced reload picks up the new parent link.
					Doc newChild = DocCache.GetDoc(childID, true);

					DistributionCollection distributions = ConnectionContext.GetDistributionCollection();
					// Only the old parent is allowed to be absent from cache; newParent and child
					// are used without a null check, so both IDs must resolve.
					if (oldParent != null)
					{
						distributions.Add(oldParentID, DistributionEventTypeEnum.ChangeParent, oldParent.Status);
					}
					distributions.Add(newParentID, DistributionEventTypeEnum.ChangeParent, newParent.Status);
					distributions.Add(childID, DistributionEventTypeEnum.ChangeParent, child.Status);

					return newChild;
				}
				catch (LogicException) { throw; }
				catch (Exception e)
				{
					Log.GetLog().Error("ChangeParent failed\n\told parentID: " + oldParentID + ", new parentID: " + newParentID + ", childID:" + childID, e);
					throw;
				}
			}
		}

		#endregion ================== Set Parent

		#region ================== Remove From Parent

		/// <summary>
		/// Returns null as a no-op when the child is not among the parent's ChildDocs. Otherwise
		/// CheckForChange on the parent must return an empty string. The subitem activity and any
		/// propagation of the parent's status are skipped when the child is a draft. Returns the
		/// reloaded child.
		/// </summary>
		public Doc RemoveFromParent(long parentID, long childID)
		{
			CommonSessionInfo currentSession = CommonSessionInfo.GetThreadSession();
			using (Log.GetLog().AddWrapperText(currentSession.ToString()))
			{
				try
				{
					if (OnBeforeRemoveFromParent != null)
					{
						BeforeRemoveFromParentEventArgs args = new BeforeRemoveFromParentEventArgs(parentID, childID);
						OnBeforeRemoveFromParent(this, args);
						if (args.Cancel)
						{
							throw new LogicException(string.Format(Messages.Errors.ErrorCancelByLogic, args.Message), ServerErrorCodes.Doc.CancelByLogic);
						}
					}

					Doc oldParent = GetValidEntity(parentID);
					Doc oldChild = GetValidEntity(childID);
					oldChild.ParentDocs.TrimExcess();
					
					// This early return comes before the permission check, so an unlinked pair
					// never raises an update-permission error.
					if (oldParent.ChildDocs == null || oldParent.ChildDocs.Find(x => x.EntityID == oldChild.EntityID) == null)
					{
						return null;
					}
					// A non-empty result holds the names of documents that block the change, which
					// are quoted in the error.
					string docNames = CheckForChange(oldParent, currentSession.AccountID, false);
					if (!docNames.Equals(""))
					{
						throw new LogicException(string.Format(Messages.Errors.ErrorDocCannotUpdate, docNames), ServerErrorCodes.Doc.UpdatePermissions);
					}

					// Add activity only if item is not in draft mode
					// Usually revise comes here with draft child
					if (!oldChild.IsDraft)
					{
						AddSubitemActivity(oldParent, oldChild, true);
					}

					// After the database call the cache is read without forcing a reload.
					DocCommands.RemoveFromParent(currentSession.AccountID, currentSession.UserID, parentID, childID);
					Doc newParent = DocCache.GetDoc(parentID);
					Doc newChild = DocCache.GetDoc(childID);
					
					// An unchanged timestamp means the cached child predates the removal, so it is
					// evicted from the account cache and read again.
					if(newChild.Timestamp == oldChild.Timestamp)
					{
						DocCache.Wrapper.AccountCache.Remove(new long[]{childID});
						newChild = DocCache.GetDoc(childID);
					}

					DistributionCollection distributions = ConnectionContext.GetDistributionCollection();
					// Both ChangeParent events use the statuses from before the removal.
					distributions.Add(parentID, DistributionEventTypeEnum.ChangeParent, oldParent.Status);
					distributions.Add(childID, DistributionEventTypeEnum.ChangeParent, oldChild.Status);
					// When the removal changed the parent's status, the parent gets an activity
					// and its own parents are distributed, except for draft children.
					if (newParent.Status != oldParent.Status && !oldChild.IsDraft)
					{
						AddParentActivity(oldParent);
						DistributeParents(distributions, oldParent);
					}

					if (OnAfterRemoveFromParent != null)
					{
						OnAfterRemoveFromParent(this, new AfterRemoveFromParentEventArgs(newParent, newChild));
					}

					// Update events for both entities fire after the after-hook.
					RaiseEntityUpdated(newParent);
					RaiseEntityUpdated(newChild);

					return newChild;
				}
				catch (LogicException) { throw; }
				catch (Exception e)
				{
					Log.GetLog().Error("RemoveFromParent failed\n\tparentID: " + parentID + "childID:" + childID, e);
					throw;
				}
			}
		}
		#endregion ================== Remove From Parent

		#region ================== Publish Document

		/// <summary>
		/// Shorthand that always distributes and treats the document as neither new nor
		/// retroactively recurrent.
		/// </summary>
		public Doc PublishDoc(long docID, HashSet<long> subItemsNewList = null)
		{
			return PublishDoc(docID, true, false, false, subItemsNewList);
		}

		/// <summary>
		/// In one transaction this checks the hook, ownership, draft state, workflow and pending
		/// approval parents. It refreshes the department custom field, adds activities on
		/// ParentDepended parents, computes the next publish state for the document and its
		/// children, and decides which children to hold back. It then publishes and commits. After
		/// commit it adjusts vacation due dates, reloads the cache, updates scheduled items, queues
		/// sub-item auto insertion and raises the after-hook and update event.
		/// </summary>
		public Doc PublishDoc(long docID, bool performDistribution, bool createRetroactiveRecurrentItem = false, bool isNew = false, HashSet<long> subItemsNewList = null)
		{
			CommonSessionInfo currentSession = CommonSessionInfo.GetThreadSession();
			using (ConnectionContext ctx = ConnectionContext.Current)
			{
				ctx.Open();
				ctx.BeginTransaction();

				using (Log.GetLog().AddWrapperText(currentSession.ToString()))
				{
					try
					{
						if (OnBeforePublishDoc != null)
						{
							BeforePublishDocEventArgs beforePublishArgs = new BeforePublishDocEventArgs(docID);
							OnBeforePublishDoc(this, beforePublishArgs);
							if (beforePublishArgs.Cancel)
							{
								throw new LogicException(string.Format(Messages.Errors.ErrorCancelByLogic, beforePublishArgs.Message), ServerErrorCodes.Doc.CancelByLogic);
							}
						}

						Doc oldDoc = GetValidEntity(docID);

						// Verify Owner Rights
						if (!oldDoc.IsOwner)
						{
							throw new LogicException(Messages.Errors.ErrorDocNoPermissionPublish, ServerErrorCodes.Doc.NoExecutePermission);
						}

						if ((oldDoc.DocType == DocTypeEnum.Task && oldDoc.Status != StatusEnum.TaskDraft) &&
							(oldDoc.DocType == DocTypeEnum.Text && oldDoc.Status != StatusEnum.TextDraft) &&
							(oldDoc.DocType == DocTypeEnum.Event && oldDoc.Status != StatusEnum.EventDraft))
						{
							throw new LogicException(Messages.Errors.ErrorDocNoDraft, ServerErrorCodes.Doc.NoDraft);
						}
						// Workflow is checked against the status that GetStatusNew derives for the
						// document.
						if (!ValidateWorkflow(oldDoc, GetStatusNew(oldDoc)))
						{
							ThrowInvalidWorkflowOperation(oldDoc);
						}

						if (HasOpenApprovalProcessParentTask(currentSession.AccountID, oldDoc))
						{
							throw new LogicException(Messages.Errors.ErrorApprovalProcessPendingDoc, ServerErrorCodes.Doc.CancelByLogic);
						}

						// Recipients expanded with Execute rights and viewers with View rights;
						// both arrays feed the department field update and, after commit, the
						// vacation due-date fix.
						long[] docRecipients = SplitDocContactGroups(oldDoc, oldDoc.Recipients, DocRightsEnum.Execute);
						long[] docViewers = SplitDocContactGroups(oldDoc, oldDoc.Viewers, DocRightsEnum.View);

						var docCustomFields = GetCustomFieldValues(oldDoc);
						// Update the department field on publish
						if (oldDoc.DocCustomFields != null && docCustomFields != null)
						{
							// If the field ID occurs more than once, the last matching entry wins.
							long departmentFieldID = DashboardModal.Modal.DepartmentFieldID();
							CustomFieldStruct departmentFieldDocStruct = null;
							for (int i = 0; i < docCustomFields.Length; i++)
							{
								if (docCustomFields[i].FieldID == departmentFieldID)
								{
									departmentFieldDocStruct = docCustomFields[i];
								}
							}
							if (departmentFieldDocStruct != null)
							{
								FullTemplate template = TemplateModal.Modal.GetCachedTemplate(currentSession.AccountID, oldDoc.CustomTemplateID, false);

								bool isUpdated = UpdateDepartmentFieldCustomField(docID, currentSession.AccountID, departmentFieldID, template,
									departmentFieldDocStruct, docCustomFields, 0, docRecipients, docViewers, oldDoc);
								// Written back only when UpdateDepartmentFieldCustomField reports
								// a change, and only that one field.
								if (isUpdated)
								{
									SetCustomFieldValues(docID, new CustomFieldStruct[] { departmentFieldDocStruct }, true, true, true, 0);
								}
							}
						}

						if (oldDoc.ParentDocs != null)
						{
							foreach (Doc parentDoc in oldDoc.ParentDocs)
							{
								if (parentDoc.GetFlowType() == FlowType.ParentDepended)
								{
									AddSubitemActivity(parentDoc, oldDoc, false);
								}
							}
						}

						EntityState newState = oldDoc.GetNextState(ActionName.Publish);
						Dictionary<long, EntityState> children = new Dictionary<long, EntityState>();
						List<long> notToPublishChildrenList = new List<long>();

						// When subItemsNewList is given, children outside it are held back.
						// Children in it, or all children when it is null, get their publish state
						// only if they have a state machine; the rest enter neither collection.
						foreach (Doc child in oldDoc.ChildDocs ?? new List<Doc>())
						{
							if (subItemsNewList != null && !subItemsNewList.Contains(child.EntityID))
							{
								notToPublishChildrenList.Add(child.EntityID);
							}
							else if (child.HasStateMachine)
							{
								children.Add(child.EntityID, child.GetNextState(ActionName.Publish));
							}
						}

						// A linearly dependent document releases only its first child by ordinal:
						// ordinals 1,2,3 mapping to children 11,12,13 hold back 12 and 13. A
						// document inside a linear progress holds back all children, otherwise the
						// linear-progress children are held back.
						if (oldDoc.GetFlowType() == FlowType.LinearlyDepended)
						{
							bool isFirst = false;
							SortedDictionary<int, long> childrenByOrdinal = SortChildrenByOrdinal(oldDoc);
							foreach (long childID in childrenByOrdinal.Values)
							{
								if (!isFirst)
								{
									isFirst = true;
								}
								else
								{
									notToPublishChildrenList.Add(childID);
								}
							}
						}
						else if (IsPartOfLinearProgress(oldDoc))
						{
							notToPublishChildrenList.AddRange(GetAllChildren(oldDoc));
						}
						else
						{
							notToPublishChildrenList.AddRange(GetLinearProgressChildren(oldDoc));
						}

						// The command receives the held-back list and returns the IDs of every
						// document it published, whose parent statuses are then updated.
						EntityIDDataSet publishDocs = DocCommands.PublishDoc(
							docID, currentSession.AccountID, currentSession.UserID, newState.ItemStatus, newState.UserStatus, notToPublishChildrenList);					
						UpdateParentStatus(publishDocs);

						// Each child with a computed state that is not held back and has at least
						// one non-None status is published by its own command; duplicate IDs in
						// the held-back list do not matter because only Contains is used.
						foreach (long childID in children.Keys)
						{
							if (!notToPublishChildrenList.Contains(childID))
							{
								EntityState state = children[childID];
								if (state.ItemStatus != StatusEnum.None || state.UserStatus != StatusEnum.None)
								{
									EntityIDDataSet publishChildren = DocCommands.PublishDoc(
										childID, currentSession.AccountID, currentSession.UserID, state.ItemStatus, state.UserStatus);
									UpdateParentStatus(publishChildren);
								}
							}
						}

						if (performDistribution)
						{
							// Distribution covers only the IDs returned for the main document, not
							// those of the separately published children.
							PublishDocDistribution(publishDocs);
						}
						// The pre-publish status is used, so only a task leaving TaskDraft gets
						// its details timestamp set.
						if (oldDoc.DocType == DocTypeEnum.Task && oldDoc.Status == StatusEnum.TaskDraft)
						{
							// If we published a task from draft, set details timestamp.
							DocCommands.UpdateDetailsTimestamp(docID);
						}
						ctx.Commit();

						// Runs after commit and is best effort: a failure is logged and the
						// publish stands.
						TaskLogic task = (TaskLogic)GlobalSettings.Logic.TaskLogic;
						try
						{
							task.FixTaskVacationsDueDate(oldDoc, docRecipients);
						}
						catch (Exception e)
						{
							Log.GetLog().Error("Error calculating new due date", e);
						}

						// All published IDs are reloaded with force before the document itself is
						// read back.
						DocCache.GetDocs(publishDocs, true);

						Doc newDoc = DocCache.GetDoc(docID);
						// Update
						if(Data.Dashboard.WebModal.ScheduledItemsModal.UpdateScheduledItemIfneeded(newDoc, isNew, createRetroactiveRecurrentItem))
						{
							// If created or updated scheduled item - refresh the doc so it will have the updated values
							newDoc = DocCache.GetDoc(newDoc.EntityID, true);
						}

						//Check activation of auto insertion subitems
						//If custom template was added to doc:
						if (oldDoc.CustomTemplateID > 0 && oldDoc.DocType == SelraNia.Common.Types.DocTypeEnum.Task &&
							oldDoc.Status == SelraNia.Common.Types.StatusEnum.TaskDraft && newDoc.Status > SelraNia.Common.Types.StatusEnum.TaskDraft)
						{
							// Auto insertion is queued only for a templated task that moved past
							// TaskDraft and whose template allows it; the queue entry carries
							// ViewID -1.
							FullTemplate Template = TemplateModal.Modal.GetCachedTemplate(currentSession.AccountID, oldDoc.CustomTemplateID, false);
							//If autoinsert subitems is active - call autoinserted subitems logic
							if (oldDoc.DocType == DocTypeEnum.Task && Template != null && Template.AutoInsertion != null && Template.AutoInsertion.Allowed)
							{
								SubItemsAutoInsertionInfo info = new SubItemsAutoInsertionInfo() { DocID = docID, ViewID = -1 };
								Data.Dashboard.SubItemsAutoInsertionLogic.Modal.AddToQueue(currentSession.UserID, currentSession.AccountID, info);
							}
						}

						// The after-hook receives the refreshed document, and the update event
						// follows it.
						OnAfterPublishDoc?.Invoke(this, new AfterPublishDocEventArgs(newDoc));
						RaiseEntityUpdated(newDoc);

						return newDoc;
					}
					catch (LogicException) {throw;}
					catch (Exception ex)
					{
						HandleExceptionWithinContext(ctx, ex);
						throw;
					}
					finally
					{
						ctx.Close();
					}
				}
			}
		}

		/// <summary>
		/// Returns true when any parent is a non-cancelled Task whose CustomTemplateID equals the
		/// approval sub-task ID configured in this document's template. Only Text documents in a
		/// draft status with a custom template are checked. Any exception is logged and reported as
		/// false, so publishing is not blocked by it.
		/// </summary>
		private bool HasOpenApprovalProcessParentTask(long userID, Doc oldDoc)
		{
			bool hasOpenParentTask = false;
			try
			{
				if (oldDoc.DocType == DocTypeEnum.Text &&
					(oldDoc.Status == StatusEnum.TextDraft || oldDoc.Status == StatusEnum.EventDraft || oldDoc.Status == StatusEnum.TaskDraft))
				{
					if (oldDoc.CustomTemplateID > 0)
					{
						FullTemplate template = TemplateModal.Modal.GetTemplate(userID, oldDoc.CustomTemplateID, false);
						if (template != null && template.ApprovalProcess != null &&
							template.ApprovalProcess.ApprovalProcessAllowed && template.ApprovalProcess.ApprovalSubTaskID > -1)
						{
							long approvalSubTaskID = template.ApprovalProcess.ApprovalSubTaskID; // item of that template is the 'approval process parent' for this task
							// Every parent is scanned with no early exit; a single match is enough
							// to return true.
							if (oldDoc.ParentDocIDs != null && oldDoc.ParentDocIDs.Length > 0)
							{
								foreach (long docID in oldDoc.ParentDocIDs)
								{
									Doc parentDoc = DocCache.GetDoc(docID);
									if (parentDoc != null && parentDoc.DocType == DocTypeEnum.Task && parentDoc.CustomTemplateID == approvalSubTaskID &&
										parentDoc.Status != StatusEnum.Cancel) // not cancelled approval sub tasks
																			   // no need to check for approved paren item, since 'approved' status = cancel
									{ 
										hasOpenParentTask = true;
									}
								}
							}

						}
					}
				}
			}
			catch (Exception ex)
			{
				Log.GetLog().Error("Error in HasOpenApprovalProcessParentTask",ex);
				hasOpenParentTask = false;
			}
			return hasOpenParentTask;
		}

		/// <summary>
		/// The published IDs are reloaded from the database in one batch. Then each published Text
		/// document, and each New or Active Task that is a split item or uses a parent-item
		/// template, has its parent status updated. Once splitItem becomes true it stays true for
		/// the rest of the loop: for IDs {1,2} where only 1 is split, 2 is also treated as split.
		/// </summary>
		private void UpdateParentStatus(EntityIDDataSet publishDocs, bool splitItem = false)
		{
			if (publishDocs == null)
			{
				return;
			}
			// This batch reload is why the per-document reads inside the loop can come straight
			// from cache.
			DocCache.GetDocs(publishDocs, true);
			for (int i = 0; i < publishDocs.IDS.Rows.Count; i++)
			{
				long docID = publishDocs.IDS[i].EntityID;
				Doc doc = DocCache.GetDoc(docID); // no need to get from DB - it was updated
				SelraNia.Common.Entities.Template template = TemplateCache.GetTemplate(doc.CustomTemplateID);
				splitItem = splitItem || doc.GetSplitItem() == SplitItem.Yes;
				bool isParentItem = template != null ? template.IsParentItem : false;

				if ((doc.DocType == DocTypeEnum.Text && doc.Status == StatusEnum.TextPublished)
				  || (doc.DocType == DocTypeEnum.Task && (doc.Status == StatusEnum.New || doc.Status == StatusEnum.Active) && (splitItem | isParentItem)))
				{
					DocCommands.UpdateParentStatus(docID);
				}
			}
		}
		#endregion ================== Publish Document

		#endregion ================== CRUD
	}
}
