/*
 * Runs the task lifecycle stored procedures (create, update, complete, cancel, reject, reopen,
 * forward, freeze and unfreeze) and the per-task reminder, scheduling and option setters through
 * static methods. Each procedure's SqlCommand is built on the first call and stored in a static
 * CommandPool. Later calls borrow a PooledCommand from that pool. The lifecycle methods open the
 * current ConnectionContext and start a transaction. Several of them also check the caller's
 * timestamp through DocCommands before running the procedure. They then record activity rows
 * through StandAloneCommands and commit, and a SqlException rolls back and is rethrown. The
 * reminder, scheduling and option setters run one pooled command and do not open a context or a
 * transaction themselves.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using SelraNia.Common.Config;
using SelraNia.Common.Entities;
using SelraNia.Common.Types;
using SelraNia.Shared.Web.Common.Helpers;
using SelraNia.Common.Logging;

namespace SelraNia.Server.Data
{
	/// <summary>
	/// Holds only static members. CustomSqlCommand, inherited from BaseCommands, creates every
	/// command before it is pooled.
	/// </summary>
	public class TaskCommands : BaseCommands
	{
		#region Cached stuff

		/// <summary>
		/// Each pool starts as null. The first method that needs it builds it, and the same pool
		/// then serves every later call in the process. CompleteTaskBasic and CompleteTask share
		/// poolCompleteTask and build identical commands for it, so whichever runs first creates
		/// it.
		/// </summary>
		private static CommandPool poolCompleteTask = null;
		private static CommandPool poolCancelTask = null;
		private static CommandPool  poolCreateTask = null;
		private static CommandPool  poolRejectTask = null;
		private static CommandPool  poolReopenTask = null;
		private static CommandPool  poolChangeTaskCreator = null;
		private static CommandPool  poolSetReminderForRecipients = null;
		private static CommandPool poolSetReminderForMe = null;
		private static CommandPool poolDeleteOldCustomFieldReminders = null;
		private static CommandPool poolSetScheduledToAndCalendarRef = null;
		private static CommandPool poolSetTaskOptions = null;
		private static CommandPool poolFreeze = null;
		private static CommandPool poolUnfreeze = null;
		private static CommandPool poolUpdateTask = null;
		private static CommandPool poolUpdateDocSettings = null;

		#endregion

		/// <summary>
		/// Cancels the given <see cref="Task" />.
		/// </summary>
		public static void CancelTask(long taskID, long timeStamp, long accountID, long delegateID, string comment,
			string richComment, DateTime dateComplete, bool moveToRecycle, bool removeFromParent,
			string paramsXML, StatusEnum itemStatus, StatusEnum userStatus, out long activityID)
		{
			// Builds the TaskCancel command only once. The parameters after @RETURN_VALUE are
			// declared in the same order as the values passed to ExecuteNonQuery below, so keep
			// the two lists in step when editing either.
			if (poolCancelTask == null)
			{
				SqlCommand m_SqlCommand = CustomSqlCommand();
				m_SqlCommand.CommandText = "dbo.[TaskCancel]";
				m_SqlCommand.CommandType = CommandType.StoredProcedure;
				m_SqlCommand.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4,
					ParameterDirection.ReturnValue, false, ((Byte)(0)), ((Byte)(0)), String.Empty,
					DataRowVersion.Current, null));
				m_SqlCommand.Parameters.Add(new SqlParameter("@docID", SqlDbType.BigInt, 8));
				m_SqlCommand.Parameters.Add(new SqlParameter("@accountID", SqlDbType.BigInt, 8));
				m_SqlCommand.Parameters.Add(new SqlParameter("@comment", SqlDbType.NVarChar, 1073741823));
				m_SqlCommand.Parameters.Add(new SqlParameter("@dateComplete", SqlDbType.DateTime, 8));
				m_SqlCommand.Parameters.Add(new SqlParameter("@moveToRecycle", SqlDbType.Bit, 1));
				m_SqlCommand.Parameters.Add(new SqlParameter("@removeFromParent", SqlDbType.Bit, 1));
				m_SqlCommand.Parameters.Add(new SqlParameter("@itemStatus", SqlDbType.Int));
				m_SqlCommand.Parameters.Add(new SqlParameter("@userStatus", SqlDbType.Int));

				poolCancelTask = new CommandPool("TaskCancel", m_SqlCommand);
			}
			// The using block disposes the context, and the finally below closes it. The context
			// is therefore closed whether the method commits, returns early or throws.
			using (ConnectionContext ctx = ConnectionContext.Current)
			{
				try
				{
					// activityID is an out parameter, so it gets a value before any early return.
					// It stays 0 when the timestamp check fails.
					activityID = 0;

					ctx.Open();

					// When DocCommands.ValidTimestamp rejects the pair, nothing is cancelled and
					// no activity is written. Here the check runs before BeginTransaction, so the
					// early return leaves no transaction open.
					if (!DocCommands.ValidTimestamp(taskID, timeStamp))
						return;

					ctx.BeginTransaction();

					using (PooledCommand cachedCommand = poolCancelTask.GetCommand())
					{
						// The two booleans go to the Bit parameters as 1 or 0. The status enums
						// are passed directly for the two Int parameters.
						CommandUtils.ExecuteNonQuery(cachedCommand,
							taskID,
							accountID,
							comment,
							dateComplete,
							moveToRecycle ? 1 : 0,
							removeFromParent ? 1 : 0,
							itemStatus,
							userStatus);
					}

					// A Comment activity is added only when plain or rich comment text is present.
					// The TaskCancelled activity below is added on every successful run and
					// overwrites activityID. The caller therefore always receives the
					// TaskCancelled activity's id, even when a comment was recorded first.
					if (!string.IsNullOrEmpty(comment) || !String.IsNullOrEmpty(richComment))
					{
						activityID = StandAloneCommands.AddActivity(taskID, accountID, delegateID,
							ActivityTypeEnum.Comment, comment, richComment, paramsXML);
					}

					activityID = StandAloneCommands.AddActivity(taskID, accountID, delegateID, ActivityTypeEnum.TaskCancelled,
						string.Empty, string.Empty, paramsXML);

					// One commit covers the procedure and both activities, so the cancel and its
					// activity rows are committed together.
					ctx.Commit();
				}
				catch (SqlException)
				{
					// Only a SqlException reaches this handler. InTransaction is checked because
					// the exception may come from Open or ValidTimestamp, before any transaction
					// exists.
					if (ctx.InTransaction)
						ctx.Rollback();
					throw;
				}
				finally
				{
					ctx.Close();
				}
			}
		}

		/// <summary>
		/// Completes the given <see cref="Task" />.
		/// </summary>
		public static void CompleteTaskBasic(long taskID, 
			long accountID, 
			long delegateID, 
			string comment,
			DateTime dateComplete,
			bool moveToRecycle, 
			bool isOwnerCanClose, 
			bool removeFromParent, 
			out long activityID, 
			bool isWorkWithLowerPermissions = false)
		{
			// Builds the same TaskComplete command as CompleteTask. @actualWorkDuration and
			// @forceSkipPendingApproval are declared here too, but this method always sends null
			// and false for them.
			if (poolCompleteTask == null)
			{
				SqlCommand m_SqlCommand = CustomSqlCommand();
				m_SqlCommand.CommandText = "dbo.[TaskComplete]";
				m_SqlCommand.CommandType = CommandType.StoredProcedure;
				m_SqlCommand.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, ((Byte)(0)), ((Byte)(0)), String.Empty, DataRowVersion.Current, null));
				m_SqlCommand.Parameters.Add(new SqlParameter("@docID", SqlDbType.BigInt, 8));
				m_SqlCommand.Parameters.Add(new SqlParameter("@accountID", SqlDbType.BigInt, 8));
				m_SqlCommand.Parameters.Add(new SqlParameter("@delegateID", SqlDbType.BigInt, 8));
				m_SqlCommand.Parameters.Add(new SqlParameter("@comment", SqlDbType.NVarChar, 1073741823));
				m_SqlCommand.Parameters.Add(new SqlParameter("@dateComplete", SqlDbType.DateTime, 8));
				m_SqlCommand.Parameters.Add(new SqlParameter("@moveToRecycle", SqlDbType.Bit, 1));
				m_SqlCommand.Parameters.Add(new SqlParameter("@isOwnerCanClose", SqlDbType.Bit, 1));
				m_SqlCommand.Parameters.Add(new SqlParameter("@removeFromParent", SqlDbType.Bit, 1));
				m_SqlCommand.Parameters.Add(new SqlParameter("@isWorkWithLowerPermissions", SqlDbType.Bit, 0));
				m_SqlCommand.Parameters.Add(new SqlParameter("@actualWorkDuration", SqlDbType.Float));
				m_SqlCommand.Parameters.Add(new SqlParameter("@forceSkipPendingApproval", SqlDbType.Bit, 1));

				poolCompleteTask = new CommandPool("TaskComplete", m_SqlCommand);
			}
			using (ConnectionContext ctx = ConnectionContext.Current)
			{
				try
				{
					ctx.Open();
					// This variant takes no timestamp and runs the procedure without a
					// ValidTimestamp check. The transaction starts right after Open.
					ctx.BeginTransaction();
					activityID = 0;

					using (PooledCommand cachedCommand = poolCompleteTask.GetCommand())
					{
						// The last two values fill @actualWorkDuration with null and
						// @forceSkipPendingApproval with false. The other flags are converted to 1
						// or 0 for their Bit parameters.
						CommandUtils.ExecuteNonQuery(cachedCommand,
							taskID,
							accountID,
							delegateID,
							comment,
							dateComplete,
							moveToRecycle ? 1 : 0,
							isOwnerCanClose ? 1 : 0,
							removeFromParent ? 1 : 0,
							isWorkWithLowerPermissions ? 1 : 0,
							null,
							false);
					}

					// Only plain comment text triggers a Comment activity here, and it carries no
					// rich text or paramsXML.
					if (!string.IsNullOrEmpty(comment))
					{
						activityID = StandAloneCommands.AddActivity(taskID, accountID, delegateID, ActivityTypeEnum.Comment, comment, string.Empty, string.Empty);
					}

					Log.GetLog().Debug("Adding Completed activity");

					// TaskCompleted is always added after any Comment activity, so activityID ends
					// as the TaskCompleted activity's id.
					activityID = StandAloneCommands.AddActivity(taskID, accountID, delegateID, ActivityTypeEnum.TaskCompleted, string.Empty, string.Empty, string.Empty);

					ctx.Commit();
				}
				catch (SqlException)
				{
					if (ctx.InTransaction)
						ctx.Rollback();
					throw;
				}
				finally
				{
					ctx.Close();
				}
			}
		}
		/// <summary>
		/// Completes a task after a timestamp check and writes Comment and TaskCompleted activities
		/// in the same transaction. activityID returns the TaskCompleted activity's id, or 0 when
		/// the timestamp check fails. The optional arguments mirror what CompleteTaskBasic sends,
		/// except that ActualWorkDuration defaults to 0 rather than null.
		/// </summary>
		public static void CompleteTask(long taskID, 
			long timeStamp, 
			long accountID, 
			long delegateID, 
			string comment,
			string richComment, 
			DateTime dateComplete,
			bool moveToRecycle, 
			bool isOwnerCanClose, 
			bool removeFromParent, 
			string paramsXML, 
			out long activityID, 
			bool isWorkWithLowerPermissions = false, 
			float ActualWorkDuration = 0,
			bool forceSkipPendingApproval = false)
		{
			// CompleteTask and CompleteTaskBasic share this pool. Both build the same parameter
			// list, so a pool created by either one serves both methods.
			if (poolCompleteTask == null)
			{
				SqlCommand m_SqlCommand = CustomSqlCommand();
				m_SqlCommand.CommandText = "dbo.[TaskComplete]";
				m_SqlCommand.CommandType = CommandType.StoredProcedure;
				m_SqlCommand.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, ((Byte)(0)), ((Byte)(0)), String.Empty, DataRowVersion.Current, null));
				m_SqlCommand.Parameters.Add(new SqlParameter("@docID", SqlDbType.BigInt, 8));
				m_SqlCommand.Parameters.Add(new SqlParameter("@accountID", SqlDbType.BigInt, 8));
				m_SqlCommand.Parameters.Add(new SqlParameter("@delegateID", SqlDbType.BigInt, 8));
				m_SqlCommand.Parameters.Add(new SqlParameter("@comment", SqlDbType.NVarChar, 1073741823));
				m_SqlCommand.Parameters.Add(new SqlParameter("@dateComplete", SqlDbType.DateTime, 8));
				m_SqlCommand.Parameters.Add(new SqlParameter("@moveToRecycle", SqlDbType.Bit, 1));
				m_SqlCommand.Parameters.Add(new SqlParameter("@isOwnerCanClose", SqlDbType.Bit, 1));
				m_SqlCommand.Parameters.Add(new SqlParameter("@removeFromParent", SqlDbType.Bit, 1));
				m_SqlCommand.Parameters.Add(new SqlParameter("@isWorkWithLowerPermissions", SqlDbType.Bit, 0));
				m_SqlCommand.Parameters.Add(new SqlParameter("@actualWorkDuration", SqlDbType.Float));
				m_SqlCommand.Parameters.Add(new SqlParameter("@forceSkipPendingApproval", SqlDbType.Bit, 1));

				poolCompleteTask = new CommandPool("TaskComplete", m_SqlCommand);
			}
			using (ConnectionContext ctx = ConnectionContext.Current)
			{
				try
				{
					ctx.Open();
					ctx.BeginTransaction();
					activityID = 0;

					// Unlike CancelTask, this check runs after BeginTransaction. On a stale
					// timestamp the method returns with activityID 0 and without calling Commit.
					if (!DocCommands.ValidTimestamp(taskID, timeStamp))
						return;

					using (PooledCommand cachedCommand = poolCompleteTask.GetCommand())
					{
						// ActualWorkDuration goes to the Float parameter as given.
						// forceSkipPendingApproval is passed as a bool, not converted to 1 or 0
						// like the flags before it.
						CommandUtils.ExecuteNonQuery(cachedCommand,
						                             taskID,
						                             accountID,
						                             delegateID,
						                             comment,
						                             dateComplete,
						                             moveToRecycle ? 1 : 0,
						                             isOwnerCanClose ? 1 : 0,
						                             removeFromParent ? 1 : 0,
						                             isWorkWithLowerPermissions ? 1 : 0,
						                             ActualWorkDuration,
													 forceSkipPendingApproval);
					}

					// Either comment form produces a Comment activity, and both activities here
					// carry paramsXML. TaskCompleted is written last, so its id is what activityID
					// returns.
					if (!string.IsNullOrEmpty(comment) || !String.IsNullOrEmpty(richComment))
					{
						activityID = StandAloneCommands.AddActivity(taskID, accountID, delegateID,
						                                            ActivityTypeEnum.Comment, comment, richComment, paramsXML);
					}

					Log.GetLog().Debug("Adding Completed activity");

					activityID = StandAloneCommands.AddActivity(taskID, accountID, delegateID, ActivityTypeEnum.TaskCompleted,
					                                            string.Empty, string.Empty, paramsXML);

					ctx.Commit();
				}
				catch (SqlException)
				{
					if (ctx.InTransaction)
						ctx.Rollback();
					throw;
				}
				finally
				{
					ctx.Close();
				}
			}
		}
		/// <summary>
		/// Creates the given <see cref="Task" />.
		/// </summary>
		public static long CreateTask(long creatorID, long delegateID, TaskDetails details, StatusEnum status)
		{
			// Builds TaskCreate with @taskID as its only output parameter. After execution that
			// value is read back as the new task's id.
			if (poolCreateTask == null)
			{
				SqlCommand m_SqlCommand = CustomSqlCommand();
				m_SqlCommand.CommandText = "dbo.[TaskCreate]";
				m_SqlCommand.CommandType = CommandType.StoredProcedure;
				m_SqlCommand.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, ((Byte)(0)), ((Byte)(0)), string.Empty, DataRowVersion.Current, null));
				m_SqlCommand.Parameters.Add(new SqlParameter("@creator", SqlDbType.BigInt, 8));
				m_SqlCommand.Parameters.Add(new SqlParameter("@descriptionText", SqlDbType.NVarChar, 1073741823));
				m_SqlCommand.Parameters.Add(new SqlParameter("@descriptionHtml", SqlDbType.NVarChar, 1073741823));
				m_SqlCommand.Parameters.Add(new SqlParameter("@subject", SqlDbType.NVarChar, 255));
				m_SqlCommand.Parameters.Add(new SqlParameter("@reference", SqlDbType.NVarChar, 100));
				m_SqlCommand.Parameters.Add(new SqlParameter("@toRecipients", SqlDbType.NVarChar, 1073741823));
				m_SqlCommand.Parameters.Add(new SqlParameter("@ccRecipients", SqlDbType.NVarChar, 1073741823));
				m_SqlCommand.Parameters.Add(new SqlParameter("@dateStart", SqlDbType.DateTime, 8));
				m_SqlCommand.Parameters.Add(new SqlParameter("@datePlannedComplete", SqlDbType.DateTime, 8));
				m_SqlCommand.Parameters.Add(new SqlParameter("@folderID", SqlDbType.BigInt, 8));
				m_SqlCommand.Parameters.Add(new SqlParameter("@templateID", SqlDbType.BigInt, 8));
				m_SqlCommand.Parameters.Add(new SqlParameter("@status", SqlDbType.Int, 4));
				m_SqlCommand.Parameters.Add(new SqlParameter("@priority", SqlDbType.Int, 4));
				m_SqlCommand.Parameters.Add(new SqlParameter("@flags", SqlDbType.Int, 4));
				m_SqlCommand.Parameters.Add(new SqlParameter("@properties", SqlDbType.NVarChar, 1073741823));
				m_SqlCommand.Parameters.Add(new SqlParameter("@mailOptionsKeys", SqlDbType.Int, 4));
				m_SqlCommand.Parameters.Add(new SqlParameter("@delegatePrivacy", SqlDbType.Int, 1));
				m_SqlCommand.Parameters.Add(new SqlParameter("@userProperties", SqlDbType.NVarChar, 1073741823));
				m_SqlCommand.Parameters.Add(new SqlParameter("@fromUser", SqlDbType.BigInt, 8));
				m_SqlCommand.Parameters.Add(new SqlParameter("@routed", SqlDbType.Bit, 1));
				m_SqlCommand.Parameters.Add(new SqlParameter("@delegate", SqlDbType.BigInt, 8));
				m_SqlCommand.Parameters.Add(new SqlParameter("@notifyModified", SqlDbType.Bit, 1));
				m_SqlCommand.Parameters.Add(new SqlParameter("@notifyClosed", SqlDbType.Bit, 1));
				m_SqlCommand.Parameters.Add(new SqlParameter("@notifyClosedByOtherRecipient", SqlDbType.Bit, 1));
				m_SqlCommand.Parameters.Add(new SqlParameter("@notifyTypes", SqlDbType.VarChar, 50));
				
				//Forcing SP to not refer to global values.
				m_SqlCommand.Parameters.Add(new SqlParameter("@hideFromAncester", SqlDbType.Bit, 1));
				m_SqlCommand.Parameters.Add(new SqlParameter("@hideFromParentRecip", SqlDbType.Bit, 1));
				m_SqlCommand.Parameters.Add(new SqlParameter("@reminder", SqlDbType.DateTime, 8));
				m_SqlCommand.Parameters.Add(new SqlParameter("@initiatorReminder", SqlDbType.DateTime, 8));
				m_SqlCommand.Parameters.Add(new SqlParameter("@taskID", SqlDbType.BigInt, 8, ParameterDirection.Output, false, ((Byte)(0)), ((Byte)(0)), string.Empty, DataRowVersion.Current, null));

				poolCreateTask = new CommandPool("TaskCreate", m_SqlCommand);
			}
			using (ConnectionContext ctx = ConnectionContext.Current)
			{
				// log is declared outside the try so the catch can write it. It is still empty if
				// the failure happens before the pooled command is taken.
				string log = string.Empty;

				try
				{
					ctx.Open();
					ctx.BeginTransaction();
					using (PooledCommand cachedCommand = poolCreateTask.GetCommand())
					{
						// The argument list is rendered as text before execution. If the procedure
						// throws a SqlException, the catch can log the values that were being
						// sent.
						log = "Sql Command: " + cachedCommand.Command.CommandText + " Parameters: " +
						 creatorID + ", " +
						 IllegalCharacters.ReplaceAll(details.DescriptionText, true) + ", " +
						 IllegalCharacters.ReplaceAll(details.DescriptionHtml, true) + ", " +
						 IllegalCharacters.ReplaceAll(details.Subject, true) + ", " +
						 details.Reference + ", " +
						 DataUtil.GetDBArray(details.ToRecipients) + ", " +
						 DataUtil.GetDBArray(details.CcRecipients) + ", " +
						 (Entity.IsNullDate(details.DateStart) ? (object)(", " + DBNull.Value) : details.DateStart) + ", " +
						 (Entity.IsNullDate(details.DatePlannedComplete) ? DBNull.Value : (object)details.DatePlannedComplete) + ", " +
						 details.FolderID + ", " +
						 details.TemplateID + ", " +
						 status + ", " +
						 details.Priority + ", " +
						 details.Flags + ", " +
						 details.Properties + ", " +
						 details.MailOptionsKeys + ", " +
						 details.DelegatePrivacy + ", " +
						 details.UserProperties + ", " +
						 (details.From != 0 ? details.From : creatorID) + ", " +
						 (!details.Routed ? 0 : 1) + ", " +
						 delegateID + ", " +
						 (!details.NotifyClosed ? PrincipalCache.GetPrincipal(creatorID).NotifyClosed : details.NotifyClosed) + ", " +
						 (!details.NotifyClosedByOtherRecipient ? PrincipalCache.GetPrincipal(creatorID).NotifyClosedByOtherRecipient : details.NotifyClosedByOtherRecipient) + ", " +
						 (!details.NotifyModified ? PrincipalCache.GetPrincipal(creatorID).NotifyModified : details.NotifyModified) + ", " +
						 ((details.NotifyTypes == null || details.NotifyTypes.Equals("")) ? PrincipalCache.GetPrincipal(creatorID).NotifyTypes : details.NotifyTypes) + ", " +
						 (!details.HideFromAncestors ? 0 : 1) + ", " +
						 (!details.HideFromParentRecipient ? 0 : 1) + ", " +
						 (Entity.IsNullDate(details.ReminderForRecipients) ? DBNull.Value : (object)details.ReminderForRecipients) + ", " +
						 (Entity.IsNullDate(details.ReminderForMe) ? DBNull.Value : (object)details.ReminderForMe);

						// Several values are resolved on the way in. Subject and both descriptions
						// pass through IllegalCharacters.ReplaceAll. Null dates become DBNull. A
						// From of 0 falls back to creatorID. Each notify flag that is false in
						// details is replaced by the creator's cached principal setting. For
						// example, details.NotifyClosed false with the creator's NotifyClosed true
						// sends true, so details can switch these notifications on but never off.
						// A null or empty NotifyTypes also takes the creator's value.
						CommandUtils.ExecuteNonQuery(cachedCommand,
													 creatorID,
							   						 IllegalCharacters.ReplaceAll( details.DescriptionText, true),
													 IllegalCharacters.ReplaceAll(details.DescriptionHtml, true),
													 IllegalCharacters.ReplaceAll(details.Subject, true),
													 details.Reference,
													 DataUtil.GetDBArray(details.ToRecipients),
													 DataUtil.GetDBArray(details.CcRecipients),
													 Entity.IsNullDate(details.DateStart) ? DBNull.Value : (object)details.DateStart,
													 Entity.IsNullDate(details.DatePlannedComplete) ? DBNull.Value : (object)details.DatePlannedComplete,
													 details.FolderID,
													 details.TemplateID,
													 status,
													 details.Priority,
													 details.Flags,
													 details.Properties,
													 details.MailOptionsKeys,
													 details.DelegatePrivacy,
													 details.UserProperties,
													 details.From != 0 ? details.From : creatorID,
													 !details.Routed ? 0 : 1,
													 delegateID,
													 (!details.NotifyClosed ? PrincipalCache.GetPrincipal(creatorID).NotifyClosed : details.NotifyClosed),
													 (!details.NotifyClosedByOtherRecipient ? PrincipalCache.GetPrincipal(creatorID).NotifyClosedByOtherRecipient : details.NotifyClosedByOtherRecipient),
													 (!details.NotifyModified ? PrincipalCache.GetPrincipal(creatorID).NotifyModified : details.NotifyModified),
													 ((details.NotifyTypes == null || details.NotifyTypes.Equals("")) ? PrincipalCache.GetPrincipal(creatorID).NotifyTypes : details.NotifyTypes),
													 !details.HideFromAncestors ? 0 : 1,
													 !details.HideFromParentRecipient ? 0 : 1,
													 Entity.IsNullDate(details.ReminderForRecipients) ? DBNull.Value : (object)details.ReminderForRecipients,
													 Entity.IsNullDate(details.ReminderForMe) ? DBNull.Value : (object)details.ReminderForMe);

						// The output value is read from the same pooled command before it is
						// disposed. The cast to long needs the procedure to have set a non-null
						// id.
						long taskID = (long)cachedCommand.Parameters["@taskID"].Value;

						// The commit happens inside the using block, before the id is returned.
						ctx.Commit();

						return taskID;
					}
				}
				catch (SqlException)
				{
					// Only a SqlException writes the prepared log line, and it does so before
					// rolling back.
					Log.GetLog().Error(log);
					if (ctx.InTransaction)
						ctx.Rollback();
					throw;
				}
				finally
				{
					ctx.Close();
				}
			}
		}

		/// <summary>
		/// Updates the given <see cref="Task" />.
		/// </summary>
		public static void UpdateTask(long taskID,
		                              long userID,
		                              TaskDetails details,
		                              Task oldTask,
		                              long delegateID,
		                              string paramXML,
		                              out long activityID,
									  bool addActivity = true)
		{
			// htDocUp collects named parameters for the shared document update procedure from
			// DocCommands.GetPoolUpdateDoc. An entry is added only when its bit is set in
			// details.DetailMask, so fields that are not selected are never sent.
			Hashtable htDocUp = new Hashtable();

			if ((details.DetailMask & TaskDetailsValidFields.Subject) != 0)
				htDocUp.Add("@Subject", IllegalCharacters.ReplaceAll(details.Subject, true));

			if ((details.DetailMask & TaskDetailsValidFields.Description) != 0)
				htDocUp.Add("@DescriptionText", IllegalCharacters.ReplaceAll(details.DescriptionText, true));

			if ((details.DetailMask & TaskDetailsValidFields.HtmlDescription) != 0)
				htDocUp.Add("@DescriptionHtml", IllegalCharacters.ReplaceAll(details.DescriptionHtml, true));

			if ((details.DetailMask & TaskDetailsValidFields.Reference) != 0)
				htDocUp.Add("@Reference", details.Reference);

			if ((details.DetailMask & TaskDetailsValidFields.Flags) != 0)
				htDocUp.Add("@Flags", details.Flags);

			if ((details.DetailMask & TaskDetailsValidFields.MailOptionsKey) != 0)
				htDocUp.Add("@MailOptionKey", details.MailOptionsKeys);

			if ((details.DetailMask & TaskDetailsValidFields.DelegatePrivacy) != 0)
				htDocUp.Add("@DelegatePrivacy", details.DelegatePrivacy);

			if ((details.DetailMask & TaskDetailsValidFields.From) != 0)
				htDocUp.Add("@FromUser", details.From);

			if ((details.DetailMask & TaskDetailsValidFields.Priority) != 0)
				htDocUp.Add("@Priority", details.Priority);

			// DateStart is sent as it is, without the null-date to DBNull conversion used for the
			// due date below.
			if ((details.DetailMask & TaskDetailsValidFields.DateStart) != 0)
				htDocUp.Add("@StartDate", details.DateStart);

			if ((details.DetailMask & TaskDetailsValidFields.Properties) != 0)
				htDocUp.Add("@Properties", details.Properties);

			if ((details.DetailMask & TaskDetailsValidFields.HideFromAncestors) != 0)
				htDocUp.Add("@HideFromAncestors", details.HideFromAncestors);

			if ((details.DetailMask & TaskDetailsValidFields.HideFromParentRecipient) != 0)
				htDocUp.Add("@HideFromParentRecipient", details.HideFromParentRecipient);

			// The key and audit entries are added only when at least one field was selected. With
			// an empty selection Count stays 0 and the document update is skipped. ModifiedOn
			// takes the server's local DateTime.Now, and UpdateMask carries the whole DetailMask.
			if (htDocUp.Count > 0)
			{
				htDocUp.Add("@DocID", taskID);
				htDocUp.Add("@ModifiedBy", userID);
				htDocUp.Add("@ModifiedOn", DateTime.Now);
				htDocUp.Add("@UpdateMask", details.DetailMask);
			}

			// TaskUpdate is pooled with only @DocID, @DueDate and @UpdateMask, which are the only
			// keys htTaskUp can hold.
			if (poolUpdateTask == null)
			{
				SqlCommand m_SqlCommand = CustomSqlCommand();

				m_SqlCommand.CommandText = "dbo.[TaskUpdate]";
				m_SqlCommand.CommandType = CommandType.StoredProcedure;
				m_SqlCommand.Parameters.Add(new SqlParameter("@DocID", SqlDbType.BigInt));
				m_SqlCommand.Parameters.Add(new SqlParameter("@DueDate", SqlDbType.DateTime));
				m_SqlCommand.Parameters.Add(new SqlParameter("@UpdateMask", SqlDbType.Int));
				poolUpdateTask = new CommandPool("TaskUpdate", m_SqlCommand);
			}

			Hashtable htTaskUp = new Hashtable();

			// A selected PlannedComplete with a null date sends DBNull, which clears the due date.
			// When PlannedComplete is not selected, the due date is not sent at all.
			if ((details.DetailMask & TaskDetailsValidFields.PlannedComplete) != 0)
			{
				if (!Entity.IsNullDate(details.DatePlannedComplete))
					htTaskUp.Add("@DueDate", details.DatePlannedComplete);
				else
					htTaskUp.Add("@DueDate", DBNull.Value);
			}

			if (htTaskUp.Count > 0)
			{
				htTaskUp.Add("@DocID", taskID);
				htTaskUp.Add("@UpdateMask", details.DetailMask);
			}

			#region Cached stuff

			// DocUpdateSettings receives per-principal settings. Here it carries the caller's
			// notification choices for this task, addressed by @DocID and @PrincipalID.
			if (poolUpdateDocSettings == null)
			{
				SqlCommand m_SqlCommand = CustomSqlCommand();

				m_SqlCommand.CommandText = "dbo.[DocUpdateSettings]";
				m_SqlCommand.CommandType = CommandType.StoredProcedure;
				m_SqlCommand.Parameters.Add(new SqlParameter("@DocID", SqlDbType.BigInt));
				m_SqlCommand.Parameters.Add(new SqlParameter("@PrincipalID", SqlDbType.BigInt, 255));

				m_SqlCommand.Parameters.Add(new SqlParameter("@NotifyModified", SqlDbType.Bit));
				m_SqlCommand.Parameters.Add(new SqlParameter("@NotifyClosed", SqlDbType.Bit));
				m_SqlCommand.Parameters.Add(new SqlParameter("@NotifyClosedByOtherRecipients", SqlDbType.Bit));
				m_SqlCommand.Parameters.Add(new SqlParameter("@NotifyTypes", SqlDbType.VarChar, 50));
				m_SqlCommand.Parameters.Add(new SqlParameter("@ReminderRecipients", SqlDbType.DateTime));
				m_SqlCommand.Parameters.Add(new SqlParameter("@UpdateMask", SqlDbType.Int));
				m_SqlCommand.Parameters.Add(new SqlParameter("@ScheduledTo", SqlDbType.DateTime));
				m_SqlCommand.Parameters.Add(new SqlParameter("@CalendarReference", SqlDbType.NVarChar, 255));

				poolUpdateDocSettings = new CommandPool("DocUpdateSettings", m_SqlCommand);
			}

			#endregion

			// Example: suppose DetailMask has only Subject and NotifyClosed set. htDocUp gets
			// @Subject plus four key entries, and htTaskUp stays empty. htDocOwnerUp gets
			// @NotifyClosed plus three key entries. So two of the three procedures run.
			Hashtable htDocOwnerUp = new Hashtable();

			if ((details.DetailMask & TaskDetailsValidFields.NotifyModified) != 0)
				htDocOwnerUp.Add("@NotifyModified", details.NotifyModified);

			if ((details.DetailMask & TaskDetailsValidFields.NotifyClosed) != 0)
				htDocOwnerUp.Add("@NotifyClosed", details.NotifyClosed);

			if ((details.DetailMask & TaskDetailsValidFields.NotifyClosedByOtherRecipient) != 0)
				htDocOwnerUp.Add("@NotifyClosedByOtherRecipients", details.NotifyClosedByOtherRecipient);

			if ((details.DetailMask & TaskDetailsValidFields.NotifyTypes) != 0)
				htDocOwnerUp.Add("@NotifyTypes", details.NotifyTypes);

			if (htDocOwnerUp.Count > 0)
			{
				htDocOwnerUp.Add("@DocID", taskID);
				htDocOwnerUp.Add("@PrincipalID", userID);
				htDocOwnerUp.Add("@UpdateMask", details.DetailMask);
			}

			// All three tables are filled before the connection opens, so the transaction spans
			// only the checks and procedure calls.
			using (ConnectionContext ctx = ConnectionContext.Current)
			{
				try
				{
					ctx.Open();
					ctx.BeginTransaction();
					activityID = 0;

					// The check uses oldTask.Timestamp, not a value from details. On a mismatch
					// nothing is written and activityID stays 0.
					if (!DocCommands.ValidTimestamp(taskID, oldTask.Timestamp))
						return;

					// The updates run in a fixed order, document, then task, then per-principal
					// settings, and each runs only when its table has entries.
					if (htDocUp.Count > 0)
					{
						using (PooledCommand cachedCommand = DocCommands.GetPoolUpdateDoc().GetCommand())
							CommandUtils.ExecuteNonQuery(cachedCommand, htDocUp);
					}

					if (htTaskUp.Count > 0)
					{
						using (PooledCommand cachedCommand = poolUpdateTask.GetCommand())
							CommandUtils.ExecuteNonQuery(cachedCommand, htTaskUp);
					}

					if (htDocOwnerUp.Count > 0)
					{
						using (PooledCommand cachedCommand = poolUpdateDocSettings.GetCommand())
							CommandUtils.ExecuteNonQuery(cachedCommand, htDocOwnerUp);
					}

					// The single & evaluates both operands. A TaskUpdated activity is written only
					// when paramXML is non-empty and addActivity is true.
					if (!string.IsNullOrEmpty(paramXML) & addActivity)
					{
						activityID = StandAloneCommands.AddActivity(taskID, userID, delegateID, ActivityTypeEnum.TaskUpdated, string.Empty, string.Empty, paramXML);
					}

					ctx.Commit();
				}
				catch (SqlException)
				{
					if (ctx.InTransaction)
						ctx.Rollback();
					throw;
				}
				finally
				{
					ctx.Close();
				}
			}
		}

		/// <summary>
		/// Changes the creator of the given <see cref="Task" />.
		/// </summary>
		public static void ChangeTaskCreator(long taskID, long accountID, long from, long delegateID, string paramsXML, out long activityID)
		{
			// Only taskID and from reach the procedure. accountID, delegateID and paramsXML are
			// used only for the activity row.
			if (poolChangeTaskCreator == null)
			{
				SqlCommand m_SqlCommand = CustomSqlCommand();
				m_SqlCommand.CommandText = "dbo.[ChangeTaskCreator]";
				m_SqlCommand.CommandType = CommandType.StoredProcedure;
				m_SqlCommand.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, ((Byte)(0)), ((Byte)(0)), string.Empty, DataRowVersion.Current, null));
				m_SqlCommand.Parameters.Add(new SqlParameter("@taskID", SqlDbType.BigInt, 8));
				m_SqlCommand.Parameters.Add(new SqlParameter("@from", SqlDbType.BigInt, 8));

				poolChangeTaskCreator = new CommandPool("ChangeTaskCreator", m_SqlCommand);
			}
			using (ConnectionContext ctx = ConnectionContext.Current)
			{
				try
				{
					// There is no timestamp check here. Once the procedure succeeds, a TaskUpdated
					// activity is always recorded and its id returned.
					ctx.Open();
					ctx.BeginTransaction();
					activityID = 0;

					using (PooledCommand cachedCommand = poolChangeTaskCreator.GetCommand())
					{
						CommandUtils.ExecuteNonQuery(cachedCommand,
							taskID,
							from);
					}

					activityID = StandAloneCommands.AddActivity(taskID, accountID, delegateID, ActivityTypeEnum.TaskUpdated, string.Empty, string.Empty, paramsXML);

					ctx.Commit();
				}
				catch (SqlException)
				{
					if (ctx.InTransaction)
						ctx.Rollback();
					throw;
				}
				finally
				{
					ctx.Close();
				}
			}
		}

		/// <summary>
		/// Rejects the given <see cref="Task" />.
		/// </summary>
		public static void RejectTask(long taskID, long accountID, long timeStamp, long delegateID, string comment, string richComment, out long activityID)
		{
			// In this signature accountID comes before timeStamp, the reverse of CancelTask. The
			// pool is named "RejectTask" while the procedure is TaskReject.
			if (poolRejectTask == null)
			{
				SqlCommand m_SqlCommand = CustomSqlCommand();
				m_SqlCommand.CommandText = "dbo.[TaskReject]";
				m_SqlCommand.CommandType = CommandType.StoredProcedure;
				m_SqlCommand.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, ((Byte)(0)), ((Byte)(0)), String.Empty, DataRowVersion.Current, null));
				m_SqlCommand.Parameters.Add(new SqlParameter("@docID", SqlDbType.BigInt, 8));
				m_SqlCommand.Parameters.Add(new SqlParameter("@accountID", SqlDbType.BigInt, 8));

				poolRejectTask = new CommandPool("RejectTask", m_SqlCommand);
			}
			using (ConnectionContext ctx = ConnectionContext.Current)
			{
				try
				{
					ctx.Open();
					ctx.BeginTransaction();
					activityID = 0;

					// The check runs inside the open transaction. On a stale timestamp nothing is
					// rejected, and activityID stays 0.
					if (!DocCommands.ValidTimestamp(taskID, timeStamp))
						return;

					using (PooledCommand cachedCommand = poolRejectTask.GetCommand())
					{
						CommandUtils.ExecuteNonQuery(cachedCommand,
							taskID,
							accountID);
					}

					// Both comment forms produce a Comment activity without paramsXML.
					// TaskRejected is always written after it, so its id is returned.
					if (!string.IsNullOrEmpty(comment) || !String.IsNullOrEmpty(richComment))
					{
						activityID = StandAloneCommands.AddActivity(taskID, accountID, delegateID,
							ActivityTypeEnum.Comment, comment, richComment, string.Empty);
					}

					activityID = StandAloneCommands.AddActivity(taskID, accountID, delegateID, ActivityTypeEnum.TaskRejected,
						string.Empty, string.Empty, string.Empty);

					ctx.Commit();
				}
				catch (SqlException)
				{
					if (ctx.InTransaction)
						ctx.Rollback();
					throw;
				}
				finally
				{
					ctx.Close();
				}
			}
		}

		/// <summary>
		/// Reopens the <see cref="Task" />.
		/// </summary>
		/// <param name="forUserIDs">Selected recipients.</param>
		public static long ReopenTask(
			long taskID,
			long accountID,
			long[] forUserIDs,
			long timeStamp,
			long delegateID,
			string comment,
			string richComment,
			StatusEnum itemStatus,
			StatusEnum userStatus)
		{
			// Always records the TaskReopened activity by passing addActivity as true.
			return ReopenTask(taskID, accountID, forUserIDs, timeStamp, delegateID, comment, richComment, true, itemStatus, userStatus);
		}

		/// <summary>
		/// Reopens the <see cref="Task" />.
		/// </summary>
		public static long ReopenTask(
			long taskID,
			long accountID,
			long[] forUserIDs,
			long timeStamp,
			long delegateID,
			string comment,
			string richComment,
			bool addActivity,
			StatusEnum itemStatus,
			StatusEnum userStatus)
		{
			// @forUsers is a Text parameter. DataUtil.GetDBArray fills it from the selected user
			// ids.
			if (poolReopenTask == null)
			{
				SqlCommand m_SqlCommand = CustomSqlCommand();
				m_SqlCommand.CommandText = "dbo.[TaskReopen]";
				m_SqlCommand.CommandType = CommandType.StoredProcedure;
				m_SqlCommand.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, ((Byte)(0)), ((Byte)(0)), String.Empty, DataRowVersion.Current, null));
				m_SqlCommand.Parameters.Add(new SqlParameter("@docID", SqlDbType.BigInt, 8));
				m_SqlCommand.Parameters.Add(new SqlParameter("@accountID", SqlDbType.BigInt, 8));
				m_SqlCommand.Parameters.Add(new SqlParameter("@forUsers", SqlDbType.Text));
				m_SqlCommand.Parameters.Add(new SqlParameter("@itemStatus", SqlDbType.Int));
				m_SqlCommand.Parameters.Add(new SqlParameter("@userStatus", SqlDbType.Int));

				poolReopenTask = new CommandPool("TaskReopen", m_SqlCommand);
			}
			using (ConnectionContext ctx = ConnectionContext.Current)
			{
				try
				{
					ctx.Open();
					ctx.BeginTransaction();

					// retVal holds the id of the latest activity written. It stays 0 when the
					// timestamp is stale, or when there is no comment and addActivity is false.
					long retVal = 0;

					if (!DocCommands.ValidTimestamp(taskID, timeStamp))
						return 0;

					using (PooledCommand cachedCommand = poolReopenTask.GetCommand())
					{
						CommandUtils.ExecuteNonQuery(cachedCommand,
													 taskID,
													 accountID,
													 DataUtil.GetDBArray(forUserIDs),
													 itemStatus,
													 userStatus);
					}

					if (!string.IsNullOrEmpty(comment) || !String.IsNullOrEmpty(richComment))
						retVal = StandAloneCommands.AddActivity(taskID, accountID, delegateID, ActivityTypeEnum.Comment, comment, richComment, string.Empty);

					// With addActivity false, only the optional Comment activity marks the reopen.
					if (addActivity) 
						retVal = StandAloneCommands.AddActivity(taskID, accountID, delegateID, ActivityTypeEnum.TaskReopened, string.Empty, string.Empty, string.Empty);

					ctx.Commit();

					return retVal;
				}
				catch (SqlException)
				{
					if (ctx.InTransaction)
						ctx.Rollback();
					throw;
				}
				finally
				{
					ctx.Close();
				}
			}
		}

		/// <summary>
		/// Moves ownership from the caller to newRecipients using DocCommands helpers, so it has no
		/// command pool of its own. These calls run while this method's context is open and its
		/// transaction started. activityID ends as the TaskForwarded activity's id, or 0 on a stale
		/// timestamp.
		/// </summary>
		public static void ForwardTask(long taskID, long accountID, long[] newRecipients, bool addCurrentOwnerToCC,
			long timeStamp, long delegateID, string comment, string richComment, string paramsXML, out long activityID)
		{
			using (ConnectionContext ctx = ConnectionContext.Current)
			{
				try
				{

					ctx.Open();
					ctx.BeginTransaction();
					activityID = 0;

					if (!DocCommands.ValidTimestamp(taskID, timeStamp))
						return;

					long retVal = 0;

					// The caller is removed as Owner first. retVal only receives the helpers' out
					// values, which are not used afterwards.
					DocCommands.RemoveDocUsers(taskID, accountID, new long[] { accountID }, DocRightsEnum.Owner, string.Empty, 0, false, out retVal);

					// When addCurrentOwnerToCC is set, the caller is added back with Copy rights
					// and StatusEnum.New, so they stay on the task as a copy recipient.
					if (addCurrentOwnerToCC)
						DocCommands.AddDocUsers(taskID, accountID, new long[] { accountID }, DocRightsEnum.Copy, StatusEnum.New,
							100, string.Empty, 0, false, out retVal, false);

					// Every new recipient is added as Owner with StatusEnum.Rejected as the status
					// passed to AddDocUsers.
					DocCommands.AddDocUsers(taskID, accountID, newRecipients, DocRightsEnum.Owner, StatusEnum.Rejected, 100, string.Empty, 0, false, out retVal, false);

					if (!string.IsNullOrEmpty(comment) || !String.IsNullOrEmpty(richComment))
					{
						activityID = StandAloneCommands.AddActivity(taskID, accountID, delegateID,
							ActivityTypeEnum.Comment, comment, richComment, paramsXML);
					}

					// TaskForwarded is always written last and carries paramsXML.
					activityID = StandAloneCommands.AddActivity(taskID, accountID, delegateID, ActivityTypeEnum.TaskForwarded,
						string.Empty, string.Empty, paramsXML);

					ctx.Commit();
				}
				catch (SqlException)
				{
					if (ctx.InTransaction)
						ctx.Rollback();
					throw;
				}
				finally
				{
					ctx.Close();
				}
			}
		}

		/// <summary>
		/// Sets a recipients reminder to an instance of the <see cref="Task" />.
		/// </summary>
		/// <param name="taskID">Unique identifier of the target task.</param>
		/// <param name="date">The reminder date to add.</param>
		public static void SetReminderForRecipients(long taskID, DateTime date)
		{
			// Opens no ConnectionContext and no transaction itself. A date that Entity.IsNullDate
			// treats as null is sent as DBNull.
			if (poolSetReminderForRecipients == null)
			{
				SqlCommand m_SqlCommand = CustomSqlCommand();
				m_SqlCommand.CommandText = "dbo.[SetReminderForRecipients]";
				m_SqlCommand.CommandType = CommandType.StoredProcedure;
				m_SqlCommand.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, ((Byte)(0)), ((Byte)(0)), String.Empty, DataRowVersion.Current, null));
				m_SqlCommand.Parameters.Add(new SqlParameter("@taskID", SqlDbType.BigInt, 8));
				m_SqlCommand.Parameters.Add(new SqlParameter("@date", SqlDbType.DateTime, 8));

				poolSetReminderForRecipients = new CommandPool("SetReminderForRecipients", m_SqlCommand);
			}
			using (PooledCommand cachedCommand = poolSetReminderForRecipients.GetCommand())
			{
				// Only the task id and the date reach the procedure.
				CommandUtils.ExecuteNonQuery(cachedCommand,
					taskID,
					Entity.IsNullDate(date) ? DBNull.Value : (object)date);
			}
		}

		/// <summary>
		/// Sets a reminder for myself to an instance of the <see cref="Task" />.
		/// </summary>
		/// <param name="taskID">Unique identifier of the target task.</param>
		/// <param name="accountID">Unique identifier of the user that is creating the reminder.</param>
		/// <param name="userID">Unique identifier of the user for which the reminder will be created.</param>
		/// <param name="date">The reminder date value.</param>
		/// <param name="customFieldId">The custom field identifier.</param>
		/// <param name="active">Marked if the custom field link is toggled or switched off</param>
		public static void SetReminderForMe(long taskID, long accountID, long userID, DateTime date, int customFieldId = 0, bool active = true)
		{
			// Runs as a single pooled command without a transaction. customFieldId defaults to 0
			// and active to true when callers omit them, and a null date is sent as DBNull.
			if (poolSetReminderForMe == null)
			{
				SqlCommand m_SqlCommand = CustomSqlCommand();
				m_SqlCommand.CommandText = "dbo.[SetReminderForMe]";
				m_SqlCommand.CommandType = CommandType.StoredProcedure;
				m_SqlCommand.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, ((Byte)(0)), ((Byte)(0)), String.Empty, DataRowVersion.Current, null));
				m_SqlCommand.Parameters.Add(new SqlParameter("@taskID", SqlDbType.BigInt, 8));
				m_SqlCommand.Parameters.Add(new SqlParameter("@accountID", SqlDbType.BigInt, 8));
				m_SqlCommand.Parameters.Add(new SqlParameter("@userID", SqlDbType.BigInt, 8));
				m_SqlCommand.Parameters.Add(new SqlParameter("@date", SqlDbType.DateTime, 8));
				m_SqlCommand.Parameters.Add(new SqlParameter("@customFieldId", SqlDbType.Int, 8));
				m_SqlCommand.Parameters.Add(new SqlParameter("@active", SqlDbType.Bit, 1));

				poolSetReminderForMe = new CommandPool("SetReminderForMe", m_SqlCommand);
			}
			using (PooledCommand cachedCommand = poolSetReminderForMe.GetCommand())
			{
				CommandUtils.ExecuteNonQuery(cachedCommand,
					taskID,
					accountID,
					userID,
					Entity.IsNullDate(date) ? DBNull.Value : (object)date,
					customFieldId,
					active);
			}
		}

		/// <summary>
		/// Deletes old reminders for custom fields with reminders to an <see cref="Task" />.
		/// </summary>
		/// <param name="taskID">Unique identifier of the target task.</param>
		public static void DeleteOldCustomFieldReminders(long taskID)
		{
			// Sends only the task id. The procedure decides which custom-field reminders count as
			// old.
			if (poolDeleteOldCustomFieldReminders == null)
			{
				SqlCommand m_SqlCommand = CustomSqlCommand();
				m_SqlCommand.CommandText = "dbo.[DeleteOldCustomFieldReminders]";
				m_SqlCommand.CommandType = CommandType.StoredProcedure;
				m_SqlCommand.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, ((Byte)(0)), ((Byte)(0)), String.Empty, DataRowVersion.Current, null));
				m_SqlCommand.Parameters.Add(new SqlParameter("@taskID", SqlDbType.BigInt, 8));

				poolDeleteOldCustomFieldReminders = new CommandPool("DeleteOldCustomFieldReminders", m_SqlCommand);
			}
			using (PooledCommand cachedCommand = poolDeleteOldCustomFieldReminders.GetCommand())
			{
				CommandUtils.ExecuteNonQuery(cachedCommand,
					taskID);
			}
		}

		/// <summary>
		/// Schedules a task(sets a mark that the Task is scheduled) on a given date.
		/// </summary>
		public static void SetScheduledToAndCalendarReference(long taskID, long accountID, long userID, DateTime date, string calendarReference)
		{
			// Runs without a transaction. A null date and a null or empty calendar reference are
			// each sent as DBNull.
			if (poolSetScheduledToAndCalendarRef == null)
			{
				SqlCommand m_SqlCommand = CustomSqlCommand();
				m_SqlCommand.CommandText = "dbo.[SetScheduledToAndCalendarRef]";
				m_SqlCommand.CommandType = CommandType.StoredProcedure;
				m_SqlCommand.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, ((Byte)(0)), ((Byte)(0)), String.Empty, DataRowVersion.Current, null));
				m_SqlCommand.Parameters.Add(new SqlParameter("@taskID", SqlDbType.BigInt, 8));
				m_SqlCommand.Parameters.Add(new SqlParameter("@accountID", SqlDbType.BigInt, 8));
				m_SqlCommand.Parameters.Add(new SqlParameter("@userID", SqlDbType.BigInt, 8));
				m_SqlCommand.Parameters.Add(new SqlParameter("@date", SqlDbType.DateTime, 8));
				m_SqlCommand.Parameters.Add(new SqlParameter("@CalendarRef", SqlDbType.NVarChar, 255));
				poolSetScheduledToAndCalendarRef = new CommandPool("SetScheduledToAndCalendarRef", m_SqlCommand);
			}
			using (PooledCommand cachedCommand = poolSetScheduledToAndCalendarRef.GetCommand())
			{
				CommandUtils.ExecuteNonQuery(cachedCommand,
					taskID,
					accountID,
					userID,
					Entity.IsNullDate(date) ? DBNull.Value : (object)date,
					!string.IsNullOrEmpty(calendarReference) ? (object)calendarReference : DBNull.Value);
			}
		}

		/// <summary>
		/// Writes the per-user option, notification and privacy values for a task. Each one is cast
		/// to int for its Int parameter, in the same order as the declared parameters.
		/// </summary>
		public static void SetTaskOptions(long taskID, long accountID, long userID, TaskOptionsData options)
		{
			if (poolSetTaskOptions == null)
			{
				SqlCommand m_SqlCommand = CustomSqlCommand();
				m_SqlCommand.CommandText = "dbo.[SetTaskOptions]";
				m_SqlCommand.CommandType = CommandType.StoredProcedure;
				m_SqlCommand.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, ((Byte)(0)), ((Byte)(0)), string.Empty, DataRowVersion.Current, null));
				m_SqlCommand.Parameters.Add(new SqlParameter("@accountID", SqlDbType.BigInt, 8));
				m_SqlCommand.Parameters.Add(new SqlParameter("@userID", SqlDbType.BigInt, 8));
				m_SqlCommand.Parameters.Add(new SqlParameter("@taskID", SqlDbType.BigInt, 8));
				m_SqlCommand.Parameters.Add(new SqlParameter("@optionFlags", SqlDbType.Int, 4));
				m_SqlCommand.Parameters.Add(new SqlParameter("@notifyFlags", SqlDbType.Int, 4));
				m_SqlCommand.Parameters.Add(new SqlParameter("@delegatePrivacy", SqlDbType.Int, 4));

				poolSetTaskOptions = new CommandPool("SetTaskOptions", m_SqlCommand);
			}
			using (PooledCommand cachedCommand = poolSetTaskOptions.GetCommand())
			{
				CommandUtils.ExecuteNonQuery(cachedCommand, accountID, userID, taskID, (int)options.Options, (int)options.Notification, (int)options.Privacy);
			}
		}

		/// <summary>
		/// Freezes the specified task.
		/// </summary>
		/// <param name="task">The task to freeze.</param>
		/// <param name="comment">The comment.</param>
		/// <param name="richComment">The rich comment.</param>
		/// <param name="itemStatus">The item status.</param>
		/// <param name="userStatus">The user status.</param>
		public static void FreezeTask(Task task, string comment, string richComment, StatusEnum itemStatus, StatusEnum userStatus)
		{
			// Freezes a task in one transaction. It first saves each open principal status and the
			// task status into the task's properties. It then runs TaskFreeze and records
			// activities, so UnfreezeTask can restore those statuses later.
			if (poolFreeze == null)
			{
				SqlCommand m_SqlCommand = CustomSqlCommand();

				m_SqlCommand.CommandText = "dbo.[TaskFreeze]";
				m_SqlCommand.CommandType = CommandType.StoredProcedure;
				m_SqlCommand.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, 0, 0, string.Empty, DataRowVersion.Current, null));
				m_SqlCommand.Parameters.Add(new SqlParameter("@taskID", SqlDbType.BigInt, 8));
				m_SqlCommand.Parameters.Add(new SqlParameter("@accountID", SqlDbType.BigInt, 8));
				m_SqlCommand.Parameters.Add(new SqlParameter("@itemStatus", SqlDbType.Int));
				m_SqlCommand.Parameters.Add(new SqlParameter("@userStatus", SqlDbType.Int));

				poolFreeze = new CommandPool("TaskFreeze", m_SqlCommand);
			}
			using (ConnectionContext ctx = ConnectionContext.Current)
			{
				try
				{
					ctx.Open();
					ctx.BeginTransaction();

					// The acting account and user come from the thread session, not from
					// parameters. Every write below is attributed to that session.
					CommonSessionInfo session = CommonSessionInfo.GetThreadSession();

					//Save project principal statuses in document properties.

					StringBuilder sb = new StringBuilder();
					// Example: three principals, 5 with status value 2, 7 closed and 9 with status
					// value 3. The loop appends "5=2,9=3,", and closed principals are left out.
					foreach (DocPrincipal dp in task.DocPrincipals)
					{
						if (dp.UserStatus != StatusEnum.Closed)
						{
							sb.Append(string.Format("{0}={1},", dp.PrincipalID, (int)dp.UserStatus));
						}
					}
					// Cutting the last character removes the trailing comma, giving "5=2,9=3".
					// When no principal is open, the value is an empty string.
					task.Properties["AB_Statuses"]["AB_Statuses_Frozen"] = sb.Length > 0 ? sb.ToString(0, sb.Length - 1) : string.Empty;
					// The task's overall status is stored as its int value. UnfreezeTask can fall
					// back to it.
					task.Properties["AB_Statuses"]["AB_Statuses_Status"] = ((int)task.Status).ToString();

					// The properties are written through the shared document update procedure with
					// only the Properties mask, before TaskFreeze runs. The task object's
					// Properties were changed in memory as well.
					Hashtable h = new Hashtable();
					h.Add("@DocID", task.EntityID);
					h.Add("@ModifiedBy", session.AccountID);
					h.Add("@ModifiedOn", DateTime.Now);
					h.Add("@Properties", task.Properties.ToXml());
					h.Add("@UpdateMask", TaskDetailsValidFields.Properties);
					using (PooledCommand cachedCommand = DocCommands.GetPoolUpdateDoc().GetCommand())
					{
						CommandUtils.ExecuteNonQuery(cachedCommand, h);
					}

					// TaskFreeze takes the entity id, the session account and both statuses.
					using (PooledCommand cachedCommand = poolFreeze.GetCommand())
					{
						CommandUtils.ExecuteNonQuery(cachedCommand,
													 task.EntityID,
													 session.AccountID,
													 itemStatus,
													 userStatus);
					}

					if (!string.IsNullOrEmpty(comment) || !String.IsNullOrEmpty(richComment))
					{
						// The session's UserID fills the delegate slot for both activities.
						StandAloneCommands.AddActivity(task.EntityID, session.AccountID, session.UserID,
													   ActivityTypeEnum.Comment, comment, richComment, string.Empty);
					}

					StandAloneCommands.AddActivity(task.EntityID, session.AccountID, session.UserID, ActivityTypeEnum.TaskFrozen, string.Empty, string.Empty, string.Empty);

					ctx.Commit();
				}
				catch (SqlException)
				{
					if (ctx.InTransaction)
						ctx.Rollback();
					throw;
				}
				finally
				{
					ctx.Close();
				}
			}
		}

		/// <summary>
		/// Unfreezes the specified task.
		/// </summary>
		/// <param name="task">The task to unfreeze.</param>
		/// <param name="comment">The comment.</param>
		/// <param name="richComment">The rich comment.</param>
		/// <param name="itemStatus">The item status.</param>
		/// <param name="userStatus">The user status.</param>
		public static void UnfreezeTask(Task task, string comment, string richComment, StatusEnum itemStatus, StatusEnum userStatus)
		{
			// Unfreezes a task in one transaction. It parses the statuses saved by FreezeTask and
			// passes them to TaskUnfreeze. It then drops the saved group from the properties,
			// writes them back and records activities.
			if (poolUnfreeze == null)
			{
				SqlCommand m_SqlCommand = CustomSqlCommand();

				m_SqlCommand.CommandText = "dbo.[TaskUnfreeze]";
				m_SqlCommand.CommandType = CommandType.StoredProcedure;
				m_SqlCommand.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, 0, 0, string.Empty, DataRowVersion.Current, null));
				m_SqlCommand.Parameters.Add(new SqlParameter("@taskID", SqlDbType.BigInt, 8));
				m_SqlCommand.Parameters.Add(new SqlParameter("@accountID", SqlDbType.BigInt, 8));
				m_SqlCommand.Parameters.Add(new SqlParameter("@status", SqlDbType.Int, 4));
				m_SqlCommand.Parameters.Add(new SqlParameter("@userIDs", SqlDbType.Text));
				m_SqlCommand.Parameters.Add(new SqlParameter("@originalStatuses", SqlDbType.Text));

				poolUnfreeze = new CommandPool("TaskUnfreeze", m_SqlCommand);
			}
			using (ConnectionContext ctx = ConnectionContext.Current)
			{
				try
				{
					ctx.Open();
					ctx.BeginTransaction();

					CommonSessionInfo session = CommonSessionInfo.GetThreadSession();

					//Restore project principal statuses from document properties.
					string originalStatuses = task.Properties["AB_Statuses"].AsString("AB_Statuses_Frozen", string.Empty);
					// Example: "5=2,9=3" splits into "5=2" and "9=3", giving ids [5, 9] and
					// statuses [2, 3]. An empty saved value splits into one empty string.
					string[] ariStatuses = originalStatuses.Split(',');
					List<long> alIds = new List<long>();
					List<int> alStatuses = new List<int>();
					for (int i = 0; i < ariStatuses.Length; i++)
					{
						string[] ariIdStatus = ariStatuses[i].Split('=');
						// Pieces that do not have exactly one '=' are skipped. For example, the
						// empty piece from an empty saved value yields empty id and status lists.
						if (ariIdStatus.Length == 2)
						{
							// long.Parse and int.Parse throw a FormatException when a pair has
							// non-numeric text.
							alIds.Add(long.Parse(ariIdStatus[0]));
							alStatuses.Add(int.Parse(ariIdStatus[1]));
						}
					}

					using (PooledCommand cachedCommand = poolUnfreeze.GetCommand())
					{
						// When itemStatus is None, the status saved at freeze time is parsed and
						// sent instead. The ids and statuses are sent as two parallel arrays.
						CommandUtils.ExecuteNonQuery(cachedCommand,
													 task.EntityID,
													 session.AccountID,
													 itemStatus != StatusEnum.None ? (int)itemStatus : int.Parse(task.Properties["AB_Statuses"]["AB_Statuses_Status"]),
													 DataUtil.GetDBArray(alIds.ToArray()),
													 DataUtil.GetDBArray(alStatuses.ToArray()));
					}

					// The saved group is removed only after TaskUnfreeze has succeeded. The
					// remaining properties are then written back with only the Properties mask.
					task.Properties.Remove("AB_Statuses");

					Hashtable h = new Hashtable();
					h.Add("@DocID", task.EntityID);
					h.Add("@ModifiedBy", session.AccountID);
					h.Add("@ModifiedOn", DateTime.Now);
					h.Add("@Properties", task.Properties.ToXml());
					h.Add("@UpdateMask", TaskDetailsValidFields.Properties);
					using (PooledCommand cachedCommand = DocCommands.GetPoolUpdateDoc().GetCommand())
					{
						CommandUtils.ExecuteNonQuery(cachedCommand, h);
					}

					if (!string.IsNullOrEmpty(comment) || !String.IsNullOrEmpty(richComment))
					{
						StandAloneCommands.AddActivity(task.EntityID, session.AccountID, session.UserID,
													   ActivityTypeEnum.Comment, comment, richComment, string.Empty);
					}

					// TaskUnfrozen is always written, after the optional Comment activity, with
					// the session's UserID in the delegate slot.
					StandAloneCommands.AddActivity(task.EntityID, session.AccountID, session.UserID, ActivityTypeEnum.TaskUnfrozen, string.Empty, string.Empty, string.Empty);

					ctx.Commit();
				}
				catch (SqlException)
				{
					if (ctx.InTransaction)
						ctx.Rollback();
					throw;
				}
				finally
				{
					ctx.Close();
				}
			}
		}
	}
}
