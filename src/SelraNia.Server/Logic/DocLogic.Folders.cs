/*
 * Resolves and stores per-document field values and moves tracked items between folders, each
 * write running inside a ConnectionContext transaction. Department lookup IDs are derived from the
 * users a template field points at. Implicit-right checks fall back from live data to the archive.
 * Starting an item and changing folders both call every loaded exit-point module before writing.
 * Group recipients are expanded into their member users, and a document's custom field values are
 * read with per-type defaults. Old document state is captured before changes so status transitions
 * can be detected and distributed afterwards.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Net.Mail;
using System.Reflection;
using System.Text.RegularExpressions;

using SelraNia.Common.API;
using SelraNia.Common.Config;
using SelraNia.Common.DataSets;
using SelraNia.Common.Entities;
using SelraNia.Common.ExitPoints;
using SelraNia.Common.Logging;
using SelraNia.Common.Types;
using SelraNia.Common.Utilities;
using SelraNia.Server.Data;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Shared.Web.Common;

using NPoco;
using SelraNia.Common.ClientDataSets;
using NetSqlAzMan;
using System.Text.RegularExpressions;
using static SelraNia.Server.AdminConsole.AdminModal;
using SelraNia.Server.Calculations;
using SelraNia.Shared.JobScheduler;
using SelraNia.Shared.Resources;
using System.Net.Http;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Templates;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using SelraNia.Shared.Web.Common.Entities.Base;
using NetSqlAzMan.Interfaces;
using Newtonsoft.Json;
using Messages = SelraNia.Shared.Resources.Messages;

namespace SelraNia.Server.Logic
{
	public partial class DocLogic : StandAloneLogic, IDocLogic
	{
		/// <summary>
		/// Rebuilds the department field's value as a comma-joined list of ABLookupValues IDs, one
		/// per distinct department of the users the field's TemplateExtra points at. Returns true
		/// only when that list differs from customFieldStruct.StringValue and has been written into
		/// it. Returns false when the template has no such field or its TemplateExtra is null.
		/// </summary>
		private bool UpdateDepartmentFieldCustomField(long DocID, long delegateID, long DepartmentFieldID, FullTemplate template, CustomFieldStruct customFieldStruct, CustomFieldStruct[] customFields, long from, long[] toRecipients, long[] ccRecipients, Doc oldDoc)
		{
			Log.GetLog().Debug("Enetreing UpdateDepartmentFieldCustomField, DepartmentField is exist on DocID: " + DocID);

			// Only the first relation with this field ID is used; any later duplicates are
			// ignored.
			var field = template.FieldRelations.Where(f => f.FieldID == DepartmentFieldID).FirstOrDefault();
			if (field != null && field.TemplateExtra != null)
			{
				string TemplateExtra = field.TemplateExtra;
				Log.GetLog().Debug("UpdateDepartmentFieldCustomField, TemplateExtra: " + TemplateExtra);

				// principalID is reused as the TryParse target for every value in the custom-field
				// branch.
				long principalID = -1;
				List<long> principalIDs = new List<long>();

				/*
					if we have a custom field, we got an actual user
					if we have a user type we are getting it from the current doc
					if the oldDoc is null then oldDoc is empty doc, or new asignment, so the new user should be used 
					
					if the user is value this is the new date
					if new user was not set, use the users the existed in the old assignment
					if all fails use the existed value from the custom fields field
				*/

				if (TemplateExtra.StartsWith("CF_"))
				{
					// The text after the prefix must parse as a long field ID; otherwise no
					// principals are collected and the saved value becomes empty.
					string customFieldIdString = TemplateExtra.Substring("CF_".Length);
					long customFieldID;
					if (long.TryParse(customFieldIdString, out customFieldID))
					{
						var value = customFields.Where(f => f.FieldID == customFieldID).FirstOrDefault();
						if (value != null)
						{
							var fieldValues = new List<string>();
							var fieldTemplate = template.Fields.FirstOrDefault(f => f.FieldID == customFieldID);
							if (fieldTemplate != null && !string.IsNullOrEmpty(value.StringValue))
							{
								//Check if principal is multi user
								if (fieldTemplate.Extra == "1")
								{
									// Splitting on commas means "12,34" yields two candidate
									// principals, 12 and 34.
									fieldValues = value.StringValue.Split(',').ToList();
								}
								else
								{
									fieldValues.Add(value.StringValue);
								}

								foreach (string stringValue in fieldValues)
								{
									// A failed parse leaves principalID at 0, which is still added
									// but then skipped by the greater-than-zero check in the
									// department loop.
									if (!long.TryParse(stringValue, out principalID))
									{
										string errorMessage = String.Format("Failed to read principalID from custom field {0}, docID: {1}, value: {2}", value.FieldID, DocID, stringValue);
										Log.ServerLog.Error(errorMessage);
									}

									principalIDs.Add(principalID);
								}
							}
						}
					}
				}
				else if (field.Usage == ((int)FieldUsageEnum.Recepient) || field.Usage == ((int)FieldUsageEnum.CC))
				{
					// Explicitly supplied recipients take precedence over the old document's
					// users; with neither available, nothing is added for this usage.
					if (TemplateExtra == AffectedUsersEnum.to_users.ToString())
					{
						if (toRecipients != null)
						{
							principalIDs.AddRange(toRecipients);
						}
						else if (oldDoc != null)
						{
							var users = oldDoc.DocUsers(DocRightsEnum.can_deliver);
							principalIDs.AddRange(users);
						}

					}
					else if (TemplateExtra == AffectedUsersEnum.cc_users.ToString())
					{
						if (ccRecipients != null)
						{
							principalIDs.AddRange(ccRecipients);
						}
						else if (oldDoc != null)
						{
							var users = oldDoc.DocUsers(DocRightsEnum.can_watch);
							principalIDs.AddRange(users);
						}

					}
					else if (oldDoc == null || from != 0)
					{
						// Reached when TemplateExtra names neither recipient list: a new document
						// (oldDoc null) or a non-zero sender uses from, otherwise the stored
						// sender of the old document is kept.
						principalIDs.Add(from);
					}
					else if (oldDoc != null)
					{
						principalIDs.Add(oldDoc.From);
					}
				}

				// With no principals collected, value2save stays empty, so any previously stored
				// value is cleared and the method returns true.
				string value2save = "";
				var departmentsValues = new Dictionary<string, long>();
				Database db = SelraNia.Server.Data.Dashboard.WebModal.Modal.GetDB();
				foreach (long principalIdOfUserInField in principalIDs)
				{
					// Zero and negative IDs, including failed parses, are skipped before any
					// principal lookup.
					if (principalIdOfUserInField > 0)
					{
						var principal = SelraNia.Server.Data.Dashboard.DashboardModal.Modal.GetPrincipal(principalIdOfUserInField);
						var user = UsersLogic.GetFullPrincipal(principalIdOfUserInField, includeGroups: true, subdomainId: principal.SubDomainID);
						string department = user.Department;
						// Trimming before the emptiness and duplicate checks makes " Sales" and
						// "Sales" map to the same lookup entry.
						department = department.Trim();
						if (!String.IsNullOrEmpty(department) && !departmentsValues.ContainsKey(department))
						{
							Object para = new
							{
								DepartmentFieldID = DepartmentFieldID,
								LookupValue = department
							};
							// Looks up an existing lookup row for this field and department text;
							// a null result means the department has never been recorded for the
							// field.
							var principleIdFromValuesTable = db.ExecuteScalar<long?>("SELECT LookupID FROM ABLookupValues WHERE FieldID = @DepartmentFieldID AND LookupValue = @LookupValue", para);
							if (principleIdFromValuesTable == null)
							{
								var newPara = new
								{
									DepartmentFieldID = DepartmentFieldID
								};
								// New entries go to the end of the list: with existing sort orders
								// 1..4 the new row gets 5, and with no rows it gets 1.
								int? sortOrder = db.ExecuteScalar<int?>("SELECT IsNull(Max(SortOrder), 0) + 1 FROM ABLookupValues WHERE FieldID = @DepartmentFieldID", newPara);
								ABLookupValue lookUpValue = new ABLookupValue()
								{
									FieldID = DepartmentFieldID,
									TStamp = 0,
									SortOrder = sortOrder == null ? 1 : sortOrder,
									LookupValue = department,
									ParentLookupID = 0,
									OriginalValue = department,
									Enabled = true,
									IsDefault = false,
									Lock = false
								};
								principleIdFromValuesTable = Convert.ToInt64(db.Insert(lookUpValue));

								// The template's timestamp is bumped because its lookup list just
								// grew.
								SelraNia.Server.Data.Dashboard.TemplateModal.Modal.UpdateTimeStamp(delegateID, template.TemplateID);
							}
							if (principleIdFromValuesTable != null)
							{
								departmentsValues.Add(department, (long)principleIdFromValuesTable);
							}
						}
					}
				}

				// Example: principals 4 and 9 both in "Sales" with lookup ID 31, and principal 7
				// in "Ops" with ID 40, give two dictionary entries and a value such as "31,40".
				value2save = string.Join(",", departmentsValues.Values);

				// Comparing before assigning lets callers skip saving when the department list is
				// unchanged.
				if (customFieldStruct.StringValue != value2save)
				{
					customFieldStruct.StringValue = value2save;
					Log.GetLog().Debug("Exiting UpdateDepartmentFieldCustomField, DepartmentField value change to: " + value2save);
					return true;
				}
			}
			Log.GetLog().Debug("Exiting UpdateDepartmentFieldCustomField");
			return false;
		}

		/// <summary>
		/// Determines whether docID has implicit right in accountID.
		/// </summary>
		/// <param name="docID">The doc ID.</param>
		/// <param name="accountID">The account ID.</param>
		public bool HasImplicitRight(long docID, long accountID)
		{
			// Live data is checked first; the archive is queried only when the live count is zero.
			// Any exception is logged and reported as false.
			bool result = false;
			string additionalMessage = "";

			try
			{
				result = DocCommands.HasImplicitRight(docID, accountID) > 0;
				if (!result)
				{
					// Set before the archive call so a failure there is logged with the " in
					// archive" suffix.
					additionalMessage = " in archive";
					result = DocCommands.HasImplicitRightArchive(docID, accountID) > 0;
				}
			}
			catch(Exception ex)
			{
				Log.GetLog().Error("Failed checking Has implicit rights" + additionalMessage, ex);
			}

			return result;
		}

		/// <summary>
		/// Same live-then-archive lookup as HasImplicitRight, but returns the raw count. On an
		/// exception it returns 0, or a negative live result if only the archive call failed.
		/// </summary>
		public int HasImplicitRightInt(long docID, long accountID)
		{
			int result = 0;
			string additionalMessage = "";

			try
			{
				result = DocCommands.HasImplicitRight(docID, accountID);
				if (result == 0)
				{
					additionalMessage = " in archive";
					result = DocCommands.HasImplicitRightArchive(docID, accountID);
				}
			}
			catch (Exception ex)
			{
				Log.GetLog().Error("Failed checking Has implicit rights" + additionalMessage, ex);
			}

			return result;
		}

		/// <summary>
		/// Starts the pending task.
		/// </summary>
		/// <param name="accountID">the user</param>
		/// <param name="ds">the data of the item to start</param>
		public Doc StartItem(long accountID, CDocDataSet ds)
		{
			// The whole start, including the exit-point calls and UpdateDocs, runs in one
			// transaction, and nothing is committed unless every step succeeds.
			using (ConnectionContext context = ConnectionContext.Current)
			{
				context.Open();
				context.BeginTransaction("StartItem");
				long docID = ds.PrimaryDoc.DocID;
				// need for old doc values (previous status)
				EntityIDDataSet ids = new EntityIDDataSet();
				ids.IDS.AddIDSRow(docID, ds.PrimaryDoc.TStamp);
				// Loads the document into the cache by ID and timestamp before reading it, so
				// oldDoc holds the state from before this method changes anything.
				DocCache.GetDocs(ids, true);
				Doc oldDoc = DocCache.GetDoc(docID, false);
				oldDoc.ParentDocs.TrimExcess();

				try
				{
					// Only a user whose status on this item is PendingUserAction may start it; any
					// other status throws a LogicException.
					if (oldDoc.UserStatus(accountID) != StatusEnum.PendingUserAction)
					{
						throw new LogicException(string.Format(Messages.Errors.ItemStartFailed, oldDoc.Subject), ServerErrorCodes.DocStatusInvalid);
					}
					Stopwatch objectTimer = new Stopwatch();
					IList<IExitPointModule<IEntityEvents>> modules = ExitPointsManager.Instance.LoadModules<IEntityEvents>();
					ExitPointContext context2 = CreateExitPointContext();
					objectTimer.Start();
					foreach (IExitPointModule<IEntityEvents> module in modules)
					{
						IExitPointResult<DataSet> result;
						try
						{
							// ds is passed by ref, so a module may replace the data set that
							// UpdateDocs saves next.
							result = module.Instance.BeforeItemEvent(context2, ItemEvent.OnItemStart, ref ds);
						}
						catch (Exception ex)
						{
							// A failing module is reported and skipped; its result is not handled
							// and the remaining modules still run.
							HadleExitPointError(module, ex);
							continue;
						}
						HandleExitPointResult(module, ItemEvent.OnItemStart, result);
					}
					objectTimer.Stop();
					TraceExitPointTiming(modules, ItemEvent.OnItemStart, objectTimer.ElapsedMilliseconds);
					// The data set, possibly changed by modules, is saved before the start is
					// recorded, so the start applies to the updated document.
					UpdateDocs(accountID, new CDocDataSet[] { ds });

					DocCommands.StartItem(accountID, docID);
					StandAloneCommands.AddActivity(docID, accountID, CommonSessionInfo.GetThreadSession().UserID, ActivityTypeEnum.StartItem, string.Empty, string.Empty, string.Empty);
					Doc newDoc = DocCache.GetDoc(docID, true);
					// Parent activity and the details timestamp are written only when starting
					// actually changed the overall document status.
					if (newDoc.Status != oldDoc.Status)
					{
						AddParentActivity(oldDoc);
						DocCommands.UpdateDetailsTimestamp(docID);
					}
					DistributionCollection distributionCollection = ConnectionContext.GetDistributionCollection();
					distributionCollection.Add(newDoc.EntityID, DistributionEventTypeEnum.DocStart, oldDoc.Status);
					DistributeParents(distributionCollection, oldDoc);

					context.Commit();

					return newDoc;
				}
				catch (LogicException)
				{
					// Business-rule failures are rethrown without HandleExceptionWithinContext;
					// the transaction is not committed and the context is still closed in finally.
					throw;
				}
				catch (Exception exception)
				{
					// Other exceptions go through the context's handler before being rethrown to
					// the caller.
					HandleExceptionWithinContext(context, exception);
					throw;
				}
				finally
				{
					context.Close();
				}
			}
		}

		/// <summary>
		/// Updates the Doc Status items' folder path.
		/// </summary>
		/// <param name="itemIDs">Items IDs to set folder path for.</param>
		/// <param name="fullPaths">The new full paths for the itemIDs.</param>
		/// <param name="options">Folder update options</param>
		public void UpdateItemsFolder(long[] itemIDs, string[] fullPaths, UpdateFolderOptions options)
		{
			ExceptionHelper.ThrowIfArgumentNullOrEmpty(itemIDs, "itemIDs");
			ExceptionHelper.ThrowIfArgumentNullOrEmpty(fullPaths, "fullPaths");
			// The arrays are parallel: fullPaths[i] is the target path for itemIDs[i].
			if (itemIDs.Length != fullPaths.Length)
			{
				throw new ArgumentException("Item ID and folder path arrays should have the same length.");
			}

			using (ConnectionContext context = ConnectionContext.Current)
			{
				context.Open();
				context.BeginTransaction("UpdateItemsFolder");

				try
				{
					Stopwatch objectTimer = new Stopwatch();
					objectTimer.Start();

					IList<IExitPointModule<IFolderEvents>> modules = ExitPointsManager.Instance.LoadModules<IFolderEvents>();
					ExitPointContext context2 = CreateExitPointContext();

					objectTimer.Start();
					// Modules run once per item, but each call receives the whole arrays by ref,
					// so a module can change which IDs and paths the update loop below uses.
					for (int i = 0; i < itemIDs.Length; i++)
					{
						foreach (IExitPointModule<IFolderEvents> module in modules)
						{
							IExitPointResult<DataSet> result;
							try
							{
								result = module.Instance.BeforeFolderChangeEvent(context2, FolderEvent.AfterFolderChange, ref itemIDs, ref fullPaths);
							}
							catch (Exception ex)
							{
								HadleExitPointError(module, ex);
								continue;
							}
							HandleExitPointResult(module, FolderEvent.AfterFolderChange, result);
						}
					}
					objectTimer.Stop();
					TraceExitPointTiming(modules, EntityEvent.Created, objectTimer.ElapsedMilliseconds);

					long accountID = FolderLogic.GetContextUserID();

					for (int i = 0; i < itemIDs.Length; i++)
					{
						string fullPath = fullPaths[i];
						// Null or empty paths leave that item unchanged. Example: itemIDs [5, 7]
						// with paths ["A\\B", ""] updates only item 5.
						if (string.IsNullOrEmpty(fullPath))
						{
							continue;
						}

						UpdateItemFolder(accountID, itemIDs[i], fullPath);
					}

					context.Commit();
				}
				catch (LogicException)
				{
					throw;
				}
				catch (Exception exception)
				{
					HandleExceptionWithinContext(context, exception);
					throw;
				}
				finally
				{
					context.Close();
				}
			}
		}

		/// <summary>
		/// Moves the items and sub folders of the source folder to the target folder.
		/// </summary>
		/// <param name="sourcePath">The source folder path.</param>
		/// <param name="targetPath">The target folder path.</param>
		/// <param name="options">Folder update options</param>
		/// <returns>The IDs of the moved items.</returns>
		public long[] MoveFolderItems(string sourcePath, string targetPath, UpdateFolderOptions options)
		{
			ExceptionHelper.ThrowIfArgumentNullOrEmpty(sourcePath, "sourcePath");
			ExceptionHelper.ThrowIfArgumentNullOrEmpty(targetPath, "targetPath");

			long accountID = FolderLogic.GetContextUserID();
			// The source lookup is called with false and must return a non-zero ID; zero is
			// treated as a missing folder.
			long sourceFolderID = FindFolderID(accountID, sourcePath, false);
			if (sourceFolderID == 0)
			{
				throw new LogicException(string.Format(Messages.Errors.ErrorDocFolderNotExist, sourcePath), ServerErrorCodes.SourceFolderNotExist);
			}
			// The target lookup is called with true, unlike the source lookup, and its ID is
			// compared with the source before anything moves.
			long targetFolderID = FindFolderID(accountID, targetPath, true);
			// Moving a folder onto itself is a no-op and returns an empty array without calling
			// exit points.
			if (targetFolderID == sourceFolderID)
			{
				return new long[0];
			}

			// Slot 0 holds the source folder ID and slot 1 the target; the move below reads these
			// slots after the modules run.
			long[] itemsIds = new long[] { sourceFolderID, targetFolderID };

			Stopwatch objectTimer = new Stopwatch();
			objectTimer.Start();
			IList<IExitPointModule<IFolderEvents>> modules = ExitPointsManager.Instance.LoadModules<IFolderEvents>();
			ExitPointContext context2 = CreateExitPointContext();
			objectTimer.Start();

			foreach (IExitPointModule<IFolderEvents> module in modules)
			{
				IExitPointResult<DataSet> result;
				try
				{
					string[] paths = new string[] { sourcePath, targetPath };
					// Modules run before the transaction opens; because itemsIds is passed by ref,
					// a module that replaces it changes which folders are moved.
					result = module.Instance.BeforeFolderChangeEvent(context2, FolderEvent.BeforeFolderChangeArray, ref itemsIds, ref paths);
				}
				catch (Exception ex)
				{
					HadleExitPointError(module, ex);
					continue;
				}
				HandleExitPointResult(module, FolderEvent.AfterFolderChange, result);
			}
			objectTimer.Stop();
			TraceExitPointTiming(modules, FolderEvent.AfterFolderChange, objectTimer.ElapsedMilliseconds);

			List<long> affectedItemsIds = new List<long>();

			using (ConnectionContext context = ConnectionContext.Current)
			{
				context.Open();
				context.BeginTransaction("MoveFolderItems");

				try
				{
					// better solution would be to implement Recursive db functions, this solution however limits the number of queries
					// to the db to the number of sub folders that need to be moved + 1
					InternalMoveToFolder(accountID, itemsIds[0], itemsIds[1], ref affectedItemsIds);
					context.Commit();
				}
				catch (LogicException)
				{
					throw;
				}
				catch (Exception exception)
				{
					HandleExceptionWithinContext(context, exception);
					throw;
				}
				finally
				{
					context.Close();
				}
			}

			return affectedItemsIds.ToArray();
		}

		/// <summary>
		/// Moves a folder's contents depth-first: each subfolder is recreated under the new folder
		/// and moved recursively, then the folder's own items are moved. affectedItemIDs collects
		/// every moved item ID in that order.
		/// </summary>
		private void InternalMoveToFolder(long userID, long oldFolderID, long newFolderID, ref List<long> affectedItemIDs)
		{
			Folder oldFolder = FolderCache.GetFolder(oldFolderID);
			Folder newFolder = FolderCache.GetFolder(newFolderID);

			// Each subfolder costs one recursive call, and so one further items query, which
			// matches the query count noted in MoveFolderItems.
			List<Folder> subFolders = GlobalSettings.Logic.FolderLogic.GetSubFolders(oldFolderID);
			foreach (Folder subFolder in subFolders)
			{
				// The target path is read for each subfolder and extended with the subfolder's
				// name, e.g. "Projects" plus "Q1" gives "Projects\\Q1".
				string newFolderPath = DataUtil.GetFolderFullPath(newFolderID);
				string folderName = newFolderPath + '\\' + subFolder.Name;
				// The fourth argument is the first item already moved, or -1 when none has been
				// moved yet.
				long newSubFolderId = FindFolderID(userID, folderName, true, affectedItemIDs.Count > 0 ? affectedItemIDs[0] : -1);

				// Recursion descends into the subfolder before its parent's items are collected.
				// Example: with doc 3 in subfolder Y and doc 1 in X, the affected list ends as [3,
				// 1].
				InternalMoveToFolder(userID, subFolder.EntityID, newSubFolderId, ref affectedItemIDs);
			}

			// handle current folder - all its items to new folder
			EntityIDDataSet dsDoc = GetDocsInFolder(userID, oldFolderID, false, RoleFlags.SenderReceiverApproverWatcher, (StatusEnum[])Enum.GetValues(typeof(StatusEnum)));
			List<long> currentFolderItemIDs = new List<long>();
			foreach (EntityIDDataSet.IDSRow row in dsDoc.IDS)
			{
				currentFolderItemIDs.Add(row.EntityID);
			}
			if (currentFolderItemIDs.Count > 0)
			{
				// Empty folders add nothing to affectedItemIDs and skip the move call.
				MoveToFolder(oldFolderID, newFolderID, currentFolderItemIDs.ToArray());
				affectedItemIDs.AddRange(currentFolderItemIDs);
			}
		}

		/// <summary>
		/// Split multiple users contact group to single users
		/// </summary>
		/// <returns>returns all users ID exluding grups expanded members</returns>
		public long[] SplitDocContactGroups(Doc doc, long[] userArray, DocRightsEnum docRight)
		{
			Log.GetLog().Debug(String.Format("Entering SplitDocContactGroups, docID: {0}", doc.EntityID));

			CommonSessionInfo session = CommonSessionInfo.GetThreadSession();
			// Each user entry goes to the result as is, while each group entry is replaced by its
			// members. Example: [10 (user), 20 (group of 11, 12)] returns [10, 11, 12]. The list
			// is not de-duplicated, so a user listed directly and through a group appears twice.
			List<long> receiversAndGroups = userArray.ToList();
			List<long> groups = new List<long>();
			List<long> finalUserList = new List<long>();

			try
			{
				foreach (long receiver in receiversAndGroups)
				{
					List<long> memberIDs = new List<long>();
					Principal userOrGroup = PrincipalCache.GetPrincipal(receiver);
					DocPrincipal pDocPrincipal = doc.DocPrincipalForUser(receiver);
					// if group - need to extend to members
					if (userOrGroup.PrincipalType == PrincipalTypeEnum.Group)
					{
						// keep the group
						groups.Add(receiver);
						// Members are read from the EntityID column of the group's membership
						// rows.
						EntityIDDataSet ds = GroupCommands.GetMembers(receiver);
						for (int i = 0; i < ds.IDS.Rows.Count; i++)
						{
							memberIDs.Add((long)ds.IDS.Rows[i]["EntityID"]);
						}
						finalUserList.AddRange(memberIDs);
						long personalWorkFolderID = 0;
						// Members inherit the group's user status and folder on this document, and
						// are added as users with the same right.
						DocCommands.AddDocUsers(doc.EntityID, session.AccountID, memberIDs.ToArray(), docRight, pDocPrincipal.UserStatus, doc.FolderID(receiver), string.Empty, session.UserID, false, out personalWorkFolderID);
					}
					else
					{
						// Non-group principals are passed through without adding document users.
						finalUserList.Add(receiver);
					}
				}
				// remove temp "direct groups"
				if (groups.Count > 0)
				{
					long personalWorkFolderID = 0;
					// Once all members have been added, every group entry is removed from the
					// document, leaving only individual users holding the right.
					DocCommands.RemoveDocUsers(doc.EntityID, session.AccountID, groups.ToArray(), docRight, string.Empty, session.UserID, false, out personalWorkFolderID);
				}

				if (docRight == DocRightsEnum.can_deliver)
				{
					// A delivery right needs at least one resolved user; a list holding only empty
					// groups throws here.
					if (finalUserList.Count < 1)
					{
						throw new LogicException(Messages.Errors.ErrorTaskNoRecipients, ServerErrorCodes.EmptyDcoRecipient);
					}
				}
			}
			catch (LogicException)
			{
				throw;
			}
			catch (Exception ex)
			{
				Log.GetLog().Error("SplitDocContactGroups failed\r\n\tdocID: " + doc.EntityID, ex);
				throw;
			}

			Log.GetLog().Debug("Exiting SplitDocContactGroups");
			// The returned array contains direct users plus expanded group members, in input
			// order.
			return finalUserList.ToArray();
		}

		public CustomFieldStruct[] GetCustomFieldValues(Doc oldTask)
		{
			CommonSessionInfo session = CommonSessionInfo.GetThreadSession();

			using (Log.GetLog().AddWrapperText(session.ToString()))
			{
				try
				{
					// Documents without a custom template return null, as do templates with no
					// fields; a missing template throws instead.
					if (oldTask.CustomTemplateID <= 0)
					{
						return null;
					}
					var template = TemplateCache.GetTemplate(oldTask.CustomTemplateID);
					if (template == null)
					{
						throw new LogicException(String.Format(Messages.Errors.ErrorTemplateNotExist, oldTask.CustomTemplateID), ServerErrorCodes.TemplateNotExist);
					}
					TemplateFieldsCollection fields = template.Fields;
					if (fields.Count == 0)
					{
						return null;
					}
					ArrayList customFields = new ArrayList();
					foreach (TemplateField templateField in fields)
					{
						var field = FieldCache.GetField(templateField.FieldID);
						CustomFieldStruct customField = new CustomFieldStruct();
						customField.FieldID = templateField.FieldID;
						// Recipient and CC fields are read with user ID 0, while all other fields
						// are read for the current session account.
						long userID = (templateField.Usage == FieldUsageEnum.CC || templateField.Usage == FieldUsageEnum.Recepient) ? 0 : session.AccountID; // get the value of that recepient
						try
						{
							// Each field's read is wrapped separately, so one bad field is logged
							// and still returned with only its FieldID set.
							DocCustomField value = oldTask.DocCustomFieldForUserAndField(userID, field.EntityID);
							bool validValue = false;
							switch (field.DataType)
							{
								case FieldDataTypeEnum.Text:
								case FieldDataTypeEnum.MultiLookup:
									// A stored, non-null value wins; otherwise the field's
									// configured default is used.
									if (value != null && !value.IsNullValue)
									{
										validValue = true;
										customField.StringValue = value.StringValue;
									}
									if (!validValue)
									{
										if (field.DataType == FieldDataTypeEnum.Text)
										{
											customField.StringValue = field.GetProperty("AB_Text", "AB_Text_DefaultValue", "");
										}
										else
										{
											customField.StringValue = field.GetProperty("AB_MultiLookup", "AB_Text_DefaultValue", "");
										}
									}
									break;
								case FieldDataTypeEnum.Bool:
									if (value != null && !value.IsNullValue)
									{
										validValue = true;
										customField.IntValue = value.BoolValue ? 1 : 0;
									}
									if (!validValue)
									{
										// A Bool default of -1 leaves IntValue unassigned rather
										// than writing -1.
										int iDefValue = field.GetProperty("AB_Bool", "AB_Bool_DefaultValue", -1);
										if (iDefValue != -1)
										{
											customField.IntValue = iDefValue;
										}
									}
									break;
								case FieldDataTypeEnum.Integer:
									if (value != null && !value.IsNullValue)
									{
										validValue = true;
										customField.IntValue = value.IntValue;
									}
									if (!validValue)
									{
										customField.IntValue = field.GetProperty("AB_Numeric", "AB_Numeric_DefaultValue", 0);
									}
									break;
								case FieldDataTypeEnum.Float:
									if (value != null && !value.IsNullValue)
									{
										validValue = true;
										customField.FloatValue = value.FloatValue;
									}
									if (!validValue)
									{
										customField.FloatValue = field.GetProperty("AB_Numeric", "AB_Numeric_DefaultValue", -1L);
									}
									break;
								case FieldDataTypeEnum.Datetime:
									if (value != null && !value.IsNullValue)
									{
										validValue = true;
										customField.DateValue = value.DateValue;
									}
									if (!validValue)
									{
										string strDefValue = field.GetProperty("AB_Date", "AB_Date_DefaultValue", String.Empty);
										if (!strDefValue.Equals(String.Empty))
										{
											// The Date default is stored as a day offset relative
											// to now, so an offset of 3 yields the current time
											// plus three days.
											customField.DateValue = DateTime.Now.AddDays(Validation.ValidateDateFieldDefaultValue(strDefValue));
										}
									}
									break;
								default:
									break;
							}
						}
						catch (Exception ex)
						{
							// Errors on one field do not stop the loop; the remaining template
							// fields are still processed.
							Log.GetLog().Error("GetCustomFieldValues failed for field " + templateField.FieldID, ex);
						}
						// One struct is added per template field, so the result has the same count
						// and order as template.Fields.
						customFields.Add(customField);
					}
					CustomFieldStruct[] returnVal = new CustomFieldStruct[customFields.Count];
					customFields.CopyTo(returnVal);
					return returnVal;
				}
				catch (LogicException)
				{
					throw;
				}
				catch (Exception ex)
				{
					Log.GetLog().Error("GetCustomFieldValues failed", ex);
					throw;
				}
			}
		}
	}
}
