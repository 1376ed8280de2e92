/*
 * Server-side activity logic for documents, plus helpers that the rest of this partial class
 * shares. Activity operations take the calling account from the thread session, check that the
 * document exists and who owns the activity, write through StandAloneCommands and read results
 * back through ActivityCache. Parent-status tracking takes two steps: AddParentActivity(Doc)
 * queues child documents per transaction in a static, lock-guarded dictionary, and
 * AddParentActivity(ConnectionContext) later turns that queue into StatusSubChange activities on
 * the parents. Two server settings are read once and cached, and the other helpers raise entity,
 * notification and distribution events and handle exit-point results.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using SelraNia.Common;
using SelraNia.Common.AccessControl;
using SelraNia.Common.API;
using SelraNia.Common.Config;
using SelraNia.Common.DataSets;
using SelraNia.Common.Entities;
using Activity = SelraNia.Common.Entities.Activity;
using SelraNia.Common.ExitPoints;
using SelraNia.Common.Logging;
using SelraNia.Common.Types;
using SelraNia.Server.Data;
using SelraNia.Server.Logic.AccessControl;
using SelraNia.Shared.Resources;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.ExitPoints;
using SelraNia.Shared.Web.Common.Helpers;
using Messages = SelraNia.Shared.Resources.Messages;

namespace SelraNia.Server.Logic
{
	public partial class StandAloneLogic : IStandAloneLogic
	{
		#region Defs

		/// <summary>
		/// These three events are raised by RaiseEntityInserted, RaiseEntityUpdated and
		/// RaiseEntityDeleted below, with args built from the thread session.
		/// </summary>
		public event EntityEventHandler OnEntityInserted;
		public event EntityEventHandler OnEntityUpdated;
		public event EntityEventHandler OnEntityDeleted;

		/// <summary>
		/// Backing delegate for OnDistribution. The public event wraps it so that every subscribe
		/// and unsubscribe is also passed to LogEventListener.
		/// </summary>
		private event DistributionEventHandler onDistribution;
		public event DistributionEventHandler OnDistribution
		{
			add
			{
				this.onDistribution += value;
				this.LogEventListener("OnDistribution", value, true);
			}
			remove
			{
				this.onDistribution -= value;
				this.LogEventListener("OnDistribution", value, false);
			}
		}

		public delegate void NotificationEventHandler(object sender, NotificationEventArgs args);

		/// <summary>
		/// OnBeforeNotification can cancel a notification; OnNotification fires only when it does
		/// not (see ActivateNotification).
		/// </summary>
		public event NotificationEventHandler OnBeforeNotification;
		public event NotificationEventHandler OnNotification;

		#region Activities

		public delegate void BeforeUpdateActivityEventHandler(object sender, BeforeUpdateActivityEventArgs args);
		public delegate void AfterUpdateActivityEventHandler(object sender, AfterUpdateActivityEventArgs args);

		public event BeforeUpdateActivityEventHandler OnBeforeUpdateActivity;
		public event AfterUpdateActivityEventHandler OnAfterUpdateActivity;

		#endregion Activities

		#endregion

		#region Properties

		/// <summary>
		/// Null until ValidateTimestamps is first read; after that it holds the cached result for
		/// the life of the process.
		/// </summary>
		private static Boolean? validateTimestamps;
		/// <summary>
		/// This property will be true if Server has the TimestampValidation setting set to Strict.
		/// </summary>
		/// <remarks>
		/// The value is determined when first accessed, then cached for the duration of the server lifetime.
		/// If the property returns true, updates to Documents or KPIData will fail unless they are done with
		/// an exact copy of the Timestamp from loading the obj; any change will throw OptimisiticLockingException
		/// </remarks>
		public static bool ValidateTimestamps
		{
			get
			{
				if (!validateTimestamps.HasValue)
				{
					try
					{
						// A missing setting defaults to None, so only an explicit Strict value
						// turns validation on.
						Int32 validateSetting = GlobalSettings.ServerSettings["SelraNia.Server"].AsInt("TimestampValidation", (int)TimestampValidationType.None);
						validateTimestamps = (validateSetting == (int)TimestampValidationType.Strict);
					}
					catch (Exception e)
					{
						Log.GetLog().Error(String.Format("Failed to read {0}.{1} system settings.", "SelraNia.Server", "TimestampValidation"), e);
						// A failed read is cached as false, so the setting is not read again until
						// the process restarts.
						validateTimestamps = false;
					}
				}
				return validateTimestamps.Value;
			}
		}

		private static bool? alwaysAddParentActivity;
		/// <summary>
		/// This property will determine weather to add a Status Changed by Subs Activity in the Parents
		/// if false - only parents with status different from the new child status will get activity
		/// if true - all parents will get the activity
		/// </summary>
		/// <remarks>
		/// The value is determined when first accessed, then cached for the duration of the server lifetime.
		/// </remarks>
		public static bool AlwaysAddParentActivity
		{
			get
			{
				if (!alwaysAddParentActivity.HasValue)
				{
					try
					{
						alwaysAddParentActivity = GlobalSettings.ServerSettings["SelraNia.Server"].AsBool("AlwaysAddParentActivity", false);
					}
					catch (Exception e)
					{
						Log.GetLog().Error(String.Format("Failed to read {0}.{1} system settings.", "SelraNia.Server", "AlwaysAddParentActivity"), e);
						// As with the timestamp setting, a read failure is cached as false and not
						// retried.
						alwaysAddParentActivity = false;
					}
				}
				return alwaysAddParentActivity.Value;
			}
		}
		#endregion

		#region IStandAloneLogic Members
		#region Activity


		public Activity GetActivity(long activityID)
		{
			// Reuses the batch lookup with a one-element array and returns the first element of
			// its result.
			return GetActivities(new[] { activityID })[0];
		}

		public List<Activity> GetActivities(EntityIDDataSet ds)
		{
			// Extracts the entity IDs from the dataset, then resolves them to Activity objects
			// through the cache.
			long[] entityIDs = Activity.GetEntityIDs(ds);
			return GetActivities(entityIDs);
		}

		public List<Activity> GetActivities(long[] activityIDs)
		{
			return ActivityCache.GetActivities(activityIDs);
		}

		public List<Activity> GetDocActivities(long docID)
		{
			CommonSessionInfo si = CommonSessionInfo.GetThreadSession();
			using (Log.GetLog().AddWrapperText(si.ToString()))
			{
				try
				{
					Doc doc = DocCache.GetDoc(docID, true);
					// The document is checked first, so an unknown document ID fails with
					// EntityNotFound instead of returning an empty activity list.
					if (doc == null)
					{
						throw new LogicException(Messages.Errors.ErrorDocNotExist, ServerErrorCodes.EntityNotFound);
					}

					EntityIDDataSet ds = StandAloneCommands.GetDocActivities(docID);
					return GetActivities(ds);
				}
				catch (LogicException)
				{
					// Business errors already carry a message and an error code, so they are
					// rethrown without logging; only unexpected errors reach the log below.
					throw;
				}
				catch (Exception err)
				{
					Log.GetLog().Error("GetDocActivities failed" +
						"\n\tdetails: " + docID, err);

					throw;
				}
			}
		}

		public Activity AddDocActivity(long entityID, ActivityTypeEnum activityType, String description, String richDescription, params object[] parameters)
		{
			CommonSessionInfo si = CommonSessionInfo.GetThreadSession();
			using (Log.GetLog().AddWrapperText(si.ToString()))
			{
				try
				{
					Doc doc = DocCache.GetDoc(entityID, true);
					if (doc == null)
					{
						throw new LogicException(Messages.Errors.ErrorTemplateNotExist, ServerErrorCodes.EntityNotFound);
					}

					// Both existence and CanAddActivity are checked before anything is written.
					if (!doc.CanAddActivity)
					{
						throw new LogicException(Messages.Errors.ErrorNoPermissionAddActivity, ServerErrorCodes.UnauthorizedAccess);
					}

					// The parameters are serialized together with the acting account ID and stored
					// next to the plain and rich text.
					String paramsXml = Activity.CreateParamsXML(si.AccountID, activityType, parameters);

					long activityID = StandAloneCommands.AddActivity(entityID, si.AccountID, si.UserID, activityType, description, richDescription, paramsXml);
					// The new row is read back through the cache, so the caller receives the
					// stored activity rather than the input values.
					Activity activity = ActivityCache.GetActivity(activityID, true);

					return activity;
				}
				catch (LogicException)
				{
					throw;
				}
				catch (Exception err)
				{
					Log.GetLog().Error("AddDocActivity failed" +
						"\n\tdetails: " + entityID, err);

					throw;
				}
			}
		}

		public Activity UpdateActivity(long activityID, String description, String richDescription)
		{
			CommonSessionInfo ci = CommonSessionInfo.GetThreadSession();
			using (Log.GetLog().AddWrapperText(ci.ToString()))
			{
				try
				{
					#region EventsRegion

					// If any "Before" event listeners, invoke them
					if (this.OnBeforeUpdateActivity != null)
					{
						BeforeUpdateActivityEventArgs beforeArgs = new BeforeUpdateActivityEventArgs(activityID, description, richDescription);
						OnBeforeUpdateActivity(this, beforeArgs);
						// These listeners run before the existence and ownership checks. Setting
						// Cancel aborts the update with OperationCancelled and the listener's
						// Message.
						if (beforeArgs.Cancel)
						{
							throw new LogicException(String.Format(Messages.Errors.ErrorCancelByLogic, beforeArgs.Message), ServerErrorCodes.OperationCancelled);
						}
					}

					#endregion

					#region Code Region

					// This pre-update copy is kept so that the feature log below can record both
					// the old and the new data.
					Activity activity = ActivityCache.GetActivity(activityID);
					if (activity == null)
					{
						throw new LogicException(Messages.Errors.ErrorActivityNotExist, ServerErrorCodes.EntityDoesNotExist);
					}

					// Only the account that created an activity may change it.
					if (activity.CreatedBy != ci.AccountID)
					{
						throw new LogicException(Messages.Errors.ErrorNoPermissionDeleteOtherActivity, ServerErrorCodes.UnauthorizedAccess);
					}

					StandAloneCommands.UpdateActivity(activityID, ci.AccountID, description, richDescription);

					// Read again after the write; this object feeds both the after-event and the
					// return value.
					Activity newActivity = ActivityCache.GetActivity(activityID, true);

					#endregion

					#region AfterEvents

					if (OnAfterUpdateActivity != null)
					{
						AfterUpdateActivityEventArgs afterArgs = new AfterUpdateActivityEventArgs(newActivity);
						OnAfterUpdateActivity(this, afterArgs);
					}

					#endregion

					// Usage is logged only after the after-event listeners return, so an exception
					// thrown by a listener skips this log.
					FeatureLogic.Instance.LogFeatureUsage(FeatureCode.UpdateActivity, activityID, "Old activity: " + JSONHelper.ToJSON(activity.Data) +
						                      "New activity: " + JSONHelper.ToJSON(newActivity.Data));
					
					return newActivity;
				}
				catch (LogicException)
				{
					throw;
				}
				catch (Exception err)
				{
					Log.GetLog().Error(String.Format("UpdateActivity failed for activity #{0}.", activityID), err);
					throw;
				}
			}
		}

		public void DeleteActivity(long activityID)
		{
			CommonSessionInfo ci = CommonSessionInfo.GetThreadSession();
			using (Log.GetLog().AddWrapperText(ci.ToString()))
			{
				try
				{
					Activity activity = ActivityCache.GetActivity(activityID);
					if (activity == null)
					{
						throw new LogicException(Messages.Errors.ErrorActivityNotExist, ServerErrorCodes.EntityDoesNotExist);
					}

					// Deletion is limited to Description activities; any other activity type is
					// refused with UnauthorizedAccess, even for its creator.
					if (activity.ActivityType != ActivityTypeEnum.Description)
					{
						throw new LogicException(Messages.Errors.ErrorNoPermissionDeleteActivity, ServerErrorCodes.UnauthorizedAccess);
					}

					if (activity.CreatedBy != ci.AccountID)
					{
						throw new LogicException(Messages.Errors.ErrorNoPermissionDeleteOtherActivity, ServerErrorCodes.UnauthorizedAccess);
					}

					StandAloneCommands.DeleteActivity(activityID);
				}
				catch (LogicException)
				{
					throw;
				}
				catch (Exception err)
				{
					Log.GetLog().Error("DeleteActivity failed" +
						"\n\tdetails: " + activityID, err);

					throw;
				}
			}
		}

		public List<Activity> ActivityBatchUpdate(ActivityBatchItem[] batch)
		{
			CommonSessionInfo ci = CommonSessionInfo.GetThreadSession();
			// Capacity is set to the batch size, but Delete items add nothing, so the list can end
			// up shorter.
			List<Activity> updatedActivities = new List<Activity>(batch.Length);
			Activity item = null;

			for (int i = 0; i < batch.Length; i++)
			{
				// Reset on each pass so that a Delete, which yields no activity, does not add the
				// previous item again.
				item = null;
				try
				{
					// Incoming text is HTML-decoded and then stripped of tags; the rich
					// description is passed on unchanged.
					String description = HtmlHelper.DecodeHtml(batch[i].Description);
					description = HtmlHelper.HtmlStripTags(description, true, false);

					switch (batch[i].Action)
					{
						case ActivityBatchAction.Delete:
							DeleteActivity(batch[i].ActivityID);
							break;
						case ActivityBatchAction.Add:
							item = AddDocActivity(batch[i].DocID, ActivityTypeEnum.Description, description, batch[i].RichDescription);
							break;
						case ActivityBatchAction.Update:
							// Update repeats the document checks itself because it writes a
							// change-record activity before it calls UpdateActivity.
							Doc doc = DocCache.GetDoc(batch[i].DocID, true);
							if (doc == null)
							{
								throw new LogicException(Messages.Errors.ErrorDocNotExist, ServerErrorCodes.EntityNotFound);
							}

							if (!doc.CanAddActivity)
							{
								throw new LogicException(Messages.Errors.ErrorNoPermissionAddActivity, ServerErrorCodes.UnauthorizedAccess);
							}

							// The activity must appear in this document's activity list, so an
							// activity ID from another document is reported as not existing.
							long[] docActivityIDs = Activity.GetEntityIDs(StandAloneCommands.GetDocActivities(batch[i].DocID));
							Activity currentItem = ActivityCache.GetActivity(batch[i].ActivityID);
							if (currentItem == null || !docActivityIDs.Contains(batch[i].ActivityID))
							{
								throw new LogicException(Messages.Errors.ErrorActivityNotExist, ServerErrorCodes.EntityDoesNotExist);
							}

							if (currentItem.CreatedBy != ci.AccountID)
							{
								throw new LogicException(Messages.Errors.ErrorNoPermissionDeleteOtherActivity, ServerErrorCodes.UnauthorizedAccess);
							}

							// The old text is decoded and stripped the same way as the new text,
							// so the recorded before and after values can be compared.
							String oldItemDescription = HtmlHelper.DecodeHtml(currentItem.Description);
							oldItemDescription = HtmlHelper.HtmlStripTags(oldItemDescription, true, false);

							// Records the old and new text under FLD_TEXT as a NotificationArgs
							// activity on the document, written before the edit itself.
							String paramsXml = Activity.CreateParamsXML(ci.AccountID, ActivityTypeEnum.NotificationArgs, "FLD_TEXT", oldItemDescription, description);
							StandAloneCommands.AddActivity(batch[i].DocID, ci.AccountID, ci.UserID, ActivityTypeEnum.NotificationArgs, null, null, paramsXml);

							item = UpdateActivity(batch[i].ActivityID, description, batch[i].RichDescription);

							break;
						default:
							throw new ArgumentException("Unexpected action type: " + batch[i].Action);
					}
				}
				catch (Exception ex)
				{
					// Any failure is logged with the item's details and rethrown, which ends the
					// batch; items processed earlier are not undone here. For example, in [Add,
					// Update, Delete], a failing Update leaves the Add in place and the Delete is
					// never run.
					Log.ServerLog.Error("Failed updating Activity with id: " + batch[i].ActivityID + ", description: " +
					                    batch[i].Description + ", rich description: " + batch[i].RichDescription +
					                    ", account id: " + ci.AccountID, ex);
					throw ex;
				}

				if (item != null)
				{
					updatedActivities.Add(item);
				}
			}

			// Holds the added and updated activities in batch order; for example, [Add, Delete,
			// Update] yields two entries.
			return updatedActivities;
		}


		#endregion

		#endregion

		#region Internal

		public static void ValidateTimestampForUpdate(Entity	entity, int updateTimestamp)
		{
			// With validation off, any timestamp is accepted.
			if (!ValidateTimestamps)
			{
				return;
			}

			// Example: an entity loaded at timestamp 5 and saved since then by someone else now
			// reads 6, so an update that carries 5 throws.
			if (updateTimestamp != entity.Timestamp)
			{
				long modifiedBy = 0;
				String modifiedByName = null;
				Int32 detailsTimestamp = 0;
				long createdBy = 0;
				String createdByName = null;

				// KPIData have no duration timestamp ... and also, we don't have normal properties for
				// who changed KPIData last time (that is, we could get some history data, but that would
				// be less informative than history lists for documents and coordinates ...

				if (entity is Doc)
				{
					// Only documents supply the modifier and the details timestamp; for other
					// entities these fields stay 0 and null.
					Doc doc = (Doc) entity;
					modifiedBy = doc.ModifiedBy;
					detailsTimestamp = doc.DetailsTimestamp;
					modifiedByName = PrincipalCache.GetPrincipal(modifiedBy).PrincipalName;
				}

				createdBy = entity.CreatedBy;
				createdByName = PrincipalCache.GetPrincipal(entity.CreatedBy).PrincipalName;

				// The exception carries both timestamps and the creator and modifier names, so the
				// caller can describe the conflict.
				throw new OptimisiticLockingException(entity.EntityID, 
				             entity.Timestamp, updateTimestamp, 
				             detailsTimestamp,
				             createdBy, createdByName,
				             modifiedBy, modifiedByName);
			}
		}

		internal void RaiseDistribution(DistributionEventArgs args)
		{
			// With no listeners, nothing is raised or logged.
			if (this.onDistribution != null)
			{
				if (Log.GetLog().IsDebugEnabled)
				{
					Log.GetLog().Debug(String.Format("Raising distribution event for {0} listeners.", this.onDistribution.GetInvocationList().Length));
				}

				this.onDistribution(this, args);
			}
		}

		#region Parent Activities

		/// <summary>
		/// Guards every read and write of transactionItems.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private static object syncRoot = new Object();
		/// <summary>
		/// Age after which ClearTransactionItems discards a queued transaction.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private static readonly TimeSpan parentActivityTimeout = new TimeSpan(0, 2, 0);

		/// <summary>
		/// Documents whose parents may need a status activity, keyed by transaction ID.
		/// AddParentActivity(Doc) fills it and AddParentActivity(ConnectionContext) drains it.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private static Dictionary<long, List<Doc>> transactionItems = new Dictionary<long, List<Doc>>();

		internal static void AddParentActivity(Doc doc)
		{
			// Documents without parents are never queued.
			if (doc.ParentDocs.Count > 0)
			{
				using (ConnectionContext context = ConnectionContext.Current)
				{
					// A document is queued only when the current context reports more than one
					// instance; otherwise nothing is recorded.
					if (context.InstanceCount > 1)
					{
						lock (syncRoot)
						{
							if (transactionItems.ContainsKey(context.TransactionID) == false)
							{
								transactionItems.Add(context.TransactionID, new List<Doc>());
							}
							transactionItems[context.TransactionID].Add(doc);
						}
					}
				}
			}
		}

		internal static void AddParentActivity(ConnectionContext context)
		{
			List<Doc> docColl = null;
			lock (syncRoot)
			{
				if (transactionItems.ContainsKey(context.TransactionID))
				{
					docColl = transactionItems[context.TransactionID];
				}
			}
			// When this transaction has no queue, the call is used only to prune stale entries,
			// and then it returns.
			if (docColl == null)
			{
				ClearTransactionItems();
				return;
			}

			// The list is taken out under the lock and processed after the lock is released.
			foreach (Doc doc in docColl)
			{
				CommonSessionInfo si = CommonSessionInfo.GetThreadSession();

				// Documents with a state machine are skipped and produce no parent activity.
				if (!doc.HasStateMachine)
				{
					Doc childDoc = DocCache.GetDoc(doc.EntityID);

					// Each parent in doc.ParentDocs is matched by ID against the parents loaded
					// through the reloaded child, and their statuses are compared.
					List<Doc> parentDocs = DocCache.GetDocs(childDoc.ParentDocIDs, true);
					foreach (Doc parent in doc.ParentDocs)
					{
						Doc foundParent = parentDocs.Find(x => x.EntityID == parent.EntityID);
						if (foundParent != null)
						{
							// Equivalent to AlwaysAddParentActivity or a status difference.
							// Example with the setting false: a parent that is InProgress in both
							// copies gets no activity, while one that reloads as Completed gets
							// one.
							if (AlwaysAddParentActivity || (!AlwaysAddParentActivity && foundParent.Status != parent.Status))
							{
								String paramsXml = Activity.CreateParamsXML(
									si.AccountID,
									ActivityTypeEnum.StatusSubChange,
									childDoc.EntityID, childDoc.Status);
								// Account and user are passed as 0 here; the acting account is
								// kept only inside paramsXml.
								StandAloneCommands.AddActivity(parent.EntityID, 0, 0, ActivityTypeEnum.StatusSubChange, null, null, paramsXml);
							}// if parent activity needed

							// A found parent is evicted from the item cache whether or not an
							// activity was added.
							EntityBaseCache<Item>.RemoveItem(parent.EntityID);
						}
					}// parents
				}// no state machine
			}// all docs

			// Clears the list and removes the transaction's entry, so each queue is processed
			// once.
			docColl.Clear();
			lock (syncRoot)
			{
				transactionItems.Remove(context.TransactionID);
			}
		}

		#endregion Parent Activities

		internal static void DistributeParents(DistributionCollection distribution, Doc oldChild)
		{
			// Each parent in oldChild.ParentDocs is compared with its current cached copy (held in
			// newChild). One distribution entry is added per parent, except for Coordinate parents
			// whose status did not change.
			foreach (Doc parent in oldChild.ParentDocs)
			{
				Doc newChild = DocCache.GetDoc(parent.EntityID, true);

				// Default for every document type; the switch changes it to Await or Stop on
				// specific transitions.
				DistributionEventTypeEnum eventType = DistributionEventTypeEnum.StatusSub_Change;

				switch (parent.DocType)
				{
					case DocTypeEnum.KpiDocument:
						// For a KPI parent, entering Awaiting gives Await and entering Stopped
						// gives Stop; any other change, or no change, stays StatusSub_Change.
						if (parent.Status != StatusEnum.Awaiting && newChild.Status == StatusEnum.Awaiting)
						{
							eventType = DistributionEventTypeEnum.Await;
						}
						else if (parent.Status != StatusEnum.Stopped && newChild.Status == StatusEnum.Stopped)
						{
							eventType = DistributionEventTypeEnum.Stop;
						}
						break;
					case DocTypeEnum.Coordinate:
						// A Coordinate parent with an unchanged status produces no entry. Entering
						// InProgress maps to Await, and entering Completed maps to Stop.
						if (parent.Status == newChild.Status) continue;
						if (parent.Status != StatusEnum.InProgress && newChild.Status == StatusEnum.InProgress)
						{
							eventType = DistributionEventTypeEnum.Await;
						}
						else if (parent.Status != StatusEnum.Completed && newChild.Status == StatusEnum.Completed)
						{
							eventType = DistributionEventTypeEnum.Stop;
						}
						break;
				}// switch doc type

				// The earlier parent status is passed, not the reloaded one.
				distribution.Add(parent.EntityID, eventType, parent.Status);
			}// foreach parent
		}

		public static Boolean ValidateCustomFieldValue(FieldDataTypeEnum type, DocCustomField fieldData)
		{
			Boolean ret = false;
			// Returns whether the field holds a usable value of the given type; a field flagged as
			// null never does.
			if (fieldData.IsNullValue) return false;

			switch (type)
			{
				case FieldDataTypeEnum.Boolean:
					ret = true;
					break;
				case FieldDataTypeEnum.People:
					// A person counts as set only with a positive ID; 0 or a negative ID counts as
					// empty.
					ret = fieldData.IntValue > 0;
					break;
				case FieldDataTypeEnum.DateTime:
					ret = !Entity.IsNullDate(fieldData.DateValue);
					break;
				case FieldDataTypeEnum.Numeric:
					// float.MinValue is treated as the empty marker for numbers.
					ret = fieldData.FloatValue != float.MinValue;
					break;
				case FieldDataTypeEnum.Text:
				case FieldDataTypeEnum.SingleSelect:
				case FieldDataTypeEnum.MultiSelect:
					// Select fields are checked by their string value, the same way as text.
					ret = !String.IsNullOrEmpty(fieldData.StringValue);
					break;
			}

			// Types not listed in the switch return false.
			return ret;
		}

		#endregion Internal

		#region Helpers

		protected static void CheckAccess(long accountID, OperationCode operation)
		{
			// A denial is recorded as AccessDenied feature usage and in the server log before
			// UnauthorizedOperation is thrown.
			if (!AccessController.Instance.CanPerform(accountID, operation))
			{
				FeatureLogic.Instance.LogFeatureUsage(FeatureCode.AccessDenied, accountID, operation.ToString());
				Log.ServerLog.Error(String.Format(Messages.Errors.UnauthorizedAccessPerUser, operation, accountID));
				throw new LogicException(Messages.Errors.UnauthorizedAccess, ServerErrorCodes.UnauthorizedOperation);
			}
		}

		#endregion

		#region Private

		private void ActivateNotification(NotificationEventArgs args)
		{
			// Before-listeners receive a clone, while OnNotification receives the caller's
			// original args.
			NotificationEventArgs eventArgs = (NotificationEventArgs)args.Clone();

			// DontSend skips both events entirely.
			if (args.MailOptions == SendMailEnum.DontSend)
			{
				return;
			}

			// fire the event
			if (this.OnBeforeNotification != null)
			{
				this.OnBeforeNotification(this, eventArgs);
			}

			// if canceled in event logic
			if (eventArgs.Cancel)
			{
				// throw cancellation exception
				throw new LogicException(
					String.Format(Messages.Errors.ErrorCancelByLogic, eventArgs.Message),
					ServerErrorCodes.OperationCancelled);
			}
			else
			{
				// fire the event
				if (this.OnNotification != null)
				{
					this.OnNotification(this, args);
				}
			}
		}

		#endregion

		#region Protected

		protected void RaiseEntityInserted(Entity entity)
		{
			if (OnEntityInserted != null)
			{
				OnEntityInserted(this, CreateEntityEventArgs(entity, LogicEventType.EntityInserted));
			}
		}

		protected void RaiseEntityUpdated(Entity entity)
		{
			if (OnEntityUpdated != null)
			{
				OnEntityUpdated(this, CreateEntityEventArgs(entity, LogicEventType.EntityUpdated));
			}
		}

		protected void RaiseEntityDeleted(Entity entity)
		{
			if (OnEntityDeleted != null)
			{
				OnEntityDeleted(this, CreateEntityEventArgs(entity, LogicEventType.EntityDeleted));
			}
		}

		private EntityEventArgs CreateEntityEventArgs(Entity entity, LogicEventType eventType)
		{
			// User and account come from the thread session, so the event reports the session of
			// the thread that raises it.
			CommonSessionInfo si = CommonSessionInfo.GetThreadSession();
			return new EntityEventArgs(si.UserID, si.AccountID, entity, eventType);
		}

		protected void HandleExceptionWithinContext(ConnectionContext context, Exception error)
		{
			// Logs the error and rolls back an open transaction, without rethrowing; a null
			// context is only logged.
			Log.GetLog().Error("Exception occured within connection context.", error);

			if (context != null)
			{
				if (context.InTransaction)
				{
					context.Rollback();
				}
			}
		}

		#endregion

		#region Exit Point

		#region Create

		public static ExitPointContext CreateExitPointContext()
		{
			// The session user becomes UserId and the session account becomes DelegateId.
			CommonSessionInfo si = CommonSessionInfo.GetThreadSession();

			return new ExitPointContext(new ExitPointAccount
			{
				UserId = si.UserID,
				DelegateId = si.AccountID
			});
		}

		public static ExitPointContext CreateExitPointContext(long principalID, long delegateID)
		{
			return new ExitPointContext(new ExitPointAccount
			{
				UserId = principalID,
				DelegateId = delegateID
			});
		}

		#endregion

		public static void HadleExitPointError<T>(IExitPointModule<T> module, Exception error)
		{
			// Only logs the module's name and location; the exception is not rethrown here.
			ExitPointsLog.WriteEntry(
				"Implementer '{0}' defined in '{1}' has thrown exception.",
				error,
				ExitPointsLog.Level.Error,
				new object[] { module.Name, module.Location });
		}

		public static void HandleExitPointResult<T>(IExitPointModule<T> module, Enum @event, IExitPointResult<DataSet> result)
		{
			// A missing result is logged and then treated the same as Continue.
			if (result == null)
			{
				ExitPointsLog.WriteEntry(
					"Implementer '{0}' defined in '{1}' returned no result.",
					ExitPointsLog.Level.Error,
					new object[] { module.Name, module.Location });
				return;
			}

			ServerDebug.Log(
				DebugFlags.ExitPoints,
				"Module '{0}' of exit point '{1}' returned '{2}' status with '{3}' reason on '{4}' event.",
				new object[] {
					module.Name,
					typeof(T).Name,
					result.Status,
					result.Reason,
					@event
				});

			// Cancel aborts the operation with the module's reason; Continue and Alter let it
			// proceed; any other status throws NotImplementedException.
			switch (result.Status)
			{
				case ExitPointStatus.Cancel:
					{
						throw new LogicException(result.Reason, ServerErrorCodes.OperationCancelled_ExitPoint);
					}
				case ExitPointStatus.Continue:
				case ExitPointStatus.Alter:
					return;
				default:
					throw new NotImplementedException(result.Status.ToString());
			}
		}

		/// <summary>
		/// Same handling as the DataSet overload, for results that carry an ExitPointItem.
		/// </summary>
		public static void HandleExitPointResult<T>(IExitPointModule<T> module, Enum @event, IExitPointResult<ExitPointItem> result)
		{
			if (result == null)
			{
				ExitPointsLog.WriteEntry(
					"Implementer '{0}' defined in '{1}' returned no result.",
					ExitPointsLog.Level.Error,
					new object[] { module.Name, module.Location });
				return;
			}

			ServerDebug.Log(
				DebugFlags.ExitPoints,
				"Module '{0}' of exit point '{1}' returned '{2}' status with '{3}' reason on '{4}' event.",
				new object[] {
					module.Name,
					typeof(T).Name,
					result.Status,
					result.Reason,
					@event
				});

			switch (result.Status)
			{
				case ExitPointStatus.Cancel:
					{
						throw new LogicException(result.Reason, ServerErrorCodes.OperationCancelled_ExitPoint);
					}
				case ExitPointStatus.Continue:
				case ExitPointStatus.Alter:
					return;
				default:
					throw new NotImplementedException(result.Status.ToString());
			}
		}

		public static void TraceExitPointTiming<T>(IList<IExitPointModule<T>> modules, Enum @event, long milliseconds)
		{
			// Logs the module count and their combined time at the ExitPoints debug flag.
			ServerDebug.Log(
				DebugFlags.ExitPoints,
				"{0} module(s) of exit point '{1}' took together {2} milliseconds on '{3}' event.",
				new object[] {
					modules.Count,
					typeof(T).Name,
					milliseconds,
					@event
				});
		}

		#endregion

		#region Parent Activity Helpers

		private static void ClearTransactionItems()
		{
			List<long> tranIDList = new List<long>(transactionItems.Keys.Count);

			lock (syncRoot)
			{
				foreach (long tranID in transactionItems.Keys)
				{
					// Each transaction ID is read as a tick count and compared with the current
					// time. Entries older than parentActivityTimeout (two minutes) are collected
					// first and removed after the scan, because a dictionary cannot be changed
					// while it is being enumerated.
					long addTicks = DateTime.Now.Ticks - tranID;
					TimeSpan timeDiff = new TimeSpan(addTicks);
					if (timeDiff > parentActivityTimeout)
					{
						tranIDList.Add(tranID);
					}
				}

				foreach (long removeTranID in tranIDList)
				{
					transactionItems.Remove(removeTranID);
				}
			}
		}

		#endregion Parent Activity Helpers

		#region Log Helpers

		protected void LogEventListener(String name, Delegate @event, Boolean added)
		{
			// The message is formatted only when debug logging is on; the name logged is the type
			// of the subscriber's target object.
			if (Log.GetLog().IsDebugEnabled)
			{
				Log.GetLog().Debug(String.Format("'{0}' {1} '{2}' event.",
					@event.Target.GetType().Name,
					added ? "added" : "removed", name));
			}
		}

		#endregion
	}
}
