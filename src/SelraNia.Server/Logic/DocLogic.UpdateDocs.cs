/*
 * Applies a batch of client-edited document datasets to stored tasks, meetings and decisions, then
 * returns the reloaded docs. For each dataset it runs the exit-point modules' before-update hooks
 * and resolves the target doc by ID or by reference. It then enforces template status locks, field
 * edit rules and update permissions, and builds a type-specific details object of changed fields
 * that it hands to the task, meeting or decision logic. After that it applies parent and child
 * links, activities, attachments and attachment permissions, in that order. When every dataset is
 * done it reloads the docs and removes from the account cache each parent whose timestamp did not
 * change.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using SelraNia.Common;
using SelraNia.Common.AccessControl;
using SelraNia.Common.API;
using SelraNia.Common.ClientDataSets;
using SelraNia.Common.Config;
using SelraNia.Common.DataSets;
using SelraNia.Common.Entities;
using Activity = SelraNia.Common.Entities.Activity;
using SelraNia.Common.ExitPoints;
using SelraNia.Common.Logging;
using SelraNia.Common.Types;
using SelraNia.Common.Validation.Document;
using SelraNia.Server.Common;
using SelraNia.Server.Data;
using SelraNia.Server.Calculations;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Server.Web;
using SelraNia.Server.Common.Resources;
using SelraNia.Shared.Resources;
using SelraNia.Shared.Web.Common;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Entities.Templates;
using SelraNia.Shared.Web.Common.Entities.Views;
using SelraNia.Shared.Web.Common.Helpers;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Client.Hubs;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Server.Archive;
using SelraNia.Shared.Web.Common.Converters;
using Messages = SelraNia.Shared.Resources.Messages;
using Field = SelraNia.Shared.Web.Common.Entities.Templates.Field;
using Rule = SelraNia.Shared.Web.Common.Entities.Views.Rule;

namespace SelraNia.Server.Logic
{
	/// <summary>
	/// Method logic layer for Doc data
	/// </summary>
	public partial class DocLogic : StandAloneLogic, IDocLogic
	{
		/// <summary>
		/// Each dataset must carry at least one Docs row, and row 0 is treated as the primary doc.
		/// Throws ArgumentException for an empty dataset, a non-positive ID with no resolvable
		/// reference, a doc missing from the cache, or an unsupported doc type. Throws
		/// LogicException for locked items, rule-protected field changes and missing update rights.
		/// Datasets are processed strictly in array order, and the first throw ends the loop.
		/// </summary>
		protected List<Doc> UpdateDocs(CDocDataSet[] cds)
		{
			CommonSessionInfo session = CommonSessionInfo.GetThreadSession();
			// The archive step runs only when archiving is enabled and an archive database name is
			// configured that is not blank.
			bool archiveEnabled = SettingsModal.Modal.GetServerSettings("ArchiveEnabled", false);
			if (archiveEnabled)
			{
				var archiveDatabase = SettingsModal.Modal.GetServerSettings("ArchiveDatabaseName", "");
				if (!string.IsNullOrWhiteSpace(archiveDatabase))
				{
					var idsToMoveToMainDB = new List<long>();
					// Collects the primary DocIDs whose folder ID is 101. The IsFolderIDNull check
					// comes first because reading a null typed-dataset column throws.
					cds.ToList().ForEach(i =>
					{
						if (!i.PrimaryDoc.IsFolderIDNull() && i.PrimaryDoc.FolderID == 101)
						{
							idsToMoveToMainDB.Add(i.PrimaryDoc.DocID);
						}
					});
					if (idsToMoveToMainDB.Count > 0)
					{
						// Called once for the whole batch, before any dataset is loaded or
						// updated.
						ArchiveLogic.Modal.MoveToMainDB(idsToMoveToMainDB);
					}
				}
			}
			TaskLogic taskLogic = (TaskLogic)GlobalSettings.Logic.TaskLogic;
			DecisionLogic decisionLogic = (DecisionLogic)GlobalSettings.Logic.DecisionLogic;
			MeetingLogic meetingLogic = (MeetingLogic)GlobalSettings.Logic.MeetingLogic;
			StandAloneLogic saLogic = (StandAloneLogic)GlobalSettings.Logic.StandAloneLogic;
			// Set only in the meeting branch and never reset inside the loop. Once a meeting has
			// been processed, every later dataset in the same batch also goes through
			// SetChildrenOrdinal.
			bool needsSorting = false;
			// Holds the parents of each doc as cached before the update. They are compared by
			// timestamp after the loop to decide which cached parents to evict.
			List<Doc> oldParents = new List<Doc>(); // doc objects with old content
			// Filled at index i with the resolved entity ID, so the final reload follows the order
			// of cds.
			long[] ids = new long[cds.Length];
			// Ensures the user's UTC offset is written at most once per batch, taken from the
			// first dataset that carries an offset.
			bool timeZoneSet = false;
			// One stopwatch is reused for two measurements per dataset: the exit-point hooks, then
			// the update work. Reset between them keeps the two apart.
			Stopwatch sw = new Stopwatch();
			IList<IExitPointModule<IEntityEvents>> itemCollection = ExitPointsManager.Instance.LoadModules<IEntityEvents>();

			ExitPointContext context = CreateExitPointContext();
			// Sums the hook time of all datasets in milliseconds. It is reported once after the
			// loop.
			long exitPointTiming = 0;
			for (int i = 0; i < cds.Length; i++)
			{
				sw.Start();
				foreach (var module in itemCollection)
				{
					IExitPointResult<DataSet> result;
					try
					{
						// The dataset is passed by ref, so a module may replace cds[i], and
						// everything below reads the replaced dataset. A module that throws is
						// reported and skipped, and the remaining modules still run.
						result = module.Instance.BeforeItemEvent(context, ItemEvent.Update, ref cds[i]);
					}
					catch (Exception exp)
					{
						HadleExitPointError(module, exp);
						continue;
					}
					HandleExitPointResult(module, ItemEvent.Update, result);
				}
				// To stop the timer
				sw.Stop();
				// ElapsedMilliseconds is a whole number, so each dataset contributes its truncated
				// hook time.
				exitPointTiming = exitPointTiming + sw.ElapsedMilliseconds;

				sw.Reset();
				sw.Start();

				if (!timeZoneSet)
				{
					// TimeSpan.MinValue is the signal that this dataset carries no offset, so the
					// next dataset is tried.
					TimeSpan utcOffset = cds[i].GetUtcOffset();
					if (utcOffset != TimeSpan.MinValue)
					{
						PrincipalLogic.WriteUtcOffset(session.UserID, utcOffset);
						timeZoneSet = true;
					}
				}

				// Checked after the hooks, so a module that empties the dataset also triggers this
				// exception.
				if (cds[i].Docs == null || cds[i].Docs.Rows.Count == 0)
				{
					throw new ArgumentException("updateDocs recieved a dataset with no data");
				}

				// Any split setting other than None marks the dataset for splitting. The default
				// bookmark can be replaced from the custom template further down.
				bool splitDoc = cds[i].SplitToRecipients != SplitItem.None;
				string splitBookmark = "[ab_to]";

				CDocDataSet.DocsRow docData = (CDocDataSet.DocsRow)cds[i].Docs.Rows[0];
				long currentId = 0;
				// A reference is resolved only when the row has no positive DocID. For example,
				// DocID 0 with a reference that resolves to 57 gives currentId 57. A positive
				// DocID leaves currentId at 0 until the fallback below assigns the row's DocID.
				if (docData.DocID <= 0 && !docData.IsReferenceNull()
					&& !string.IsNullOrEmpty(docData.Reference))
				{
					EntityIDDataSet resolvedIds = DocIDsByReferences(new string[] { docData.Reference });
					if (resolvedIds != null && resolvedIds.IDS.Count > 0)
					{
						currentId = resolvedIds.IDS[0].EntityID;
					}
				}
				// This throws when neither a positive DocID nor a resolvable reference is present.
				if (currentId <= 0 && (docData.DocID <= 0))
				{
					throw new ArgumentException("updateDocs expected a positive doc ID. Found " +
						docData.DocID);
				}
				if (currentId == 0)
				{
					currentId = docData.DocID;
				}

				Doc doc = DocCache.GetDoc(currentId);
				if (doc == null)
				{
					throw new ArgumentException(String.Format(
					  "Could not load doc id {0} from the cache.", currentId));
				}
				// Captured before any change, so the timestamps in oldParents reflect the state
				// before this update.
				oldParents.AddRange(doc.ParentDocs);

				DocDataSet oldData = (DocDataSet)doc.Data;
				ids[i] = doc.EntityID;

				FullTemplate customTemp = null;
				// The template is fetched using a system principal item and the system principal
				// ID rather than the caller's identity.
				if (doc.CustomTemplateID > 0)
				{
					PrincipalItem principal = new PrincipalItem { PrincipalID = (long)SystemPrincipalsEnum.SYSTEM, Role = UserRoleEnum.SYSTEM.ToString() };
					customTemp = TemplateModal.Modal.GetTemplate(principal, (long)SystemPrincipalsEnum.SYSTEM, doc.CustomTemplateID, false);
					if (customTemp != null && !string.IsNullOrEmpty(customTemp.LockItemAtStatus))
					{
						// LockItemAtStatus holds comma-separated status numbers, and empty entries
						// are dropped. The incoming status is compared, not the stored one. For
						// example, "3,5" with an incoming status of 5 throws.
						var locks = customTemp.LockItemAtStatus.Split(',').Where(p => !string.IsNullOrEmpty(p)).ToList();
						if (locks.Contains(((int)cds[i].PrimaryDoc.Status).ToString()))
						{
							throw new LogicException(string.Format("The item {0} is locked for editing.", currentId), ServerErrorCodes.LogicError);
						}
					}
					// The template's bookmark is used only when the template enables splitting and
					// the dataset actually requests a split. It may be null or empty, which the
					// task branch checks before use.
					if (customTemp != null && customTemp.SplitToRecipients && splitDoc)
					{
						splitBookmark = customTemp.SplitBookmark;
					}
				}
				// Validated custom field values are computed for every dataset. They feed the rule
				// checks below and are passed to each type's details setter.
				CustomFieldStruct[] customFields = GetCustomFieldsDetailsAfterValidations(cds[i], customTemp);

				#region "Check field permissions on server
				// Field edit rules are evaluated only for templated docs whose template defines
				// rules.
				if (doc.CustomTemplateID > 0 && customTemp != null && customTemp.Rules != null && customTemp.Rules.Count > 0)
				{
					// The stored doc is converted to a client item, so that the rule's affected
					// users are checked against the current state rather than the incoming one.
					CDocDataSet clientDataset = DataUtil.ConvertToClientDocDataSet(doc);
					Item oldItem = CDocDataSetConverter.ToItem(clientDataset, false, false);
					foreach (ConditionBase condition in customTemp.Rules)
					{
						Rule rule = (Rule)condition;
						// Only rules with RuleID 2 whose When text contains "Edit" apply. Every
						// check below throws only when the value changed and affectedUsers is
						// false.
						if (rule != null
							&& rule.RuleID == 2
							&& rule.When.Contains("Edit"))
						{
							bool affectedUsers = default(bool);
							// A NOT rule inverts the result. Users matched by such a rule become
							// the ones who may not change the field.
							affectedUsers = RulesHelper.Instance.CheckRuleAffectedUsers(session.AccountID, rule.AffectedUsers, oldItem);
							if (condition.Not == "NOT")
							{
								affectedUsers = !affectedUsers;
							}
							long customFieldId;
							// A numeric AffectedField names a custom field ID. Any other text
							// names a built-in field in the switch below.
							if (long.TryParse(rule.AffectedField, out customFieldId))
							{
								Field customField = customTemp.Fields.Where(x => x.FieldID == customFieldId).FirstOrDefault();
								CustomFieldStruct newCustomField = customFields.Where(x => x.FieldID == customFieldId).FirstOrDefault();
								DocCustomField currentCustomField = doc.DocCustomFieldForUserAndField(0, customFieldId);
								// Custom fields are compared only when both an incoming value and
								// a stored value exist. The stored value is taken for principal 0.
								if (newCustomField != null
									&& currentCustomField != null)
								{
									switch (customField.DataType)
									{
										case (int)TemplateFieldDataTypeEnum.MIXED:
										case (int)TemplateFieldDataTypeEnum.INTEGER:
											// For INTEGER and MIXED fields, a change is blocked
											// only when the new value's text is among the rule's
											// Values. Any other change is allowed.
											if (newCustomField.IntValue != currentCustomField.IntValue
												&& rule.Values.Contains(newCustomField.IntValue.ToString())
												&& !affectedUsers)
											{
												throw new LogicException(Strings.NoPermissionValueChange, ServerErrorCodes.LogicError);
											}
											break;
										case (int)TemplateFieldDataTypeEnum.MULTIPLELIST:
											// List values are compared as comma-separated sets.
											// Only added entries are checked, so removals are
											// always allowed. For example, old "a,b" and new "b,c"
											// check only "c".
											string[] newValues = newCustomField.StringValue == null ? new string[] { } : newCustomField.StringValue.Split(',');
											string[] oldValues = currentCustomField.StringValue == null ? new string[] { } : currentCustomField.StringValue.Split(',');
											IEnumerable<string> addedVauels = newValues.Where(x => !oldValues.Contains(x));
											foreach (var value in addedVauels)
											{
												if (rule.Values.Contains(value)
													&& !affectedUsers)
												{
													throw new LogicException(Strings.NoPermissionValueChange, ServerErrorCodes.LogicError);
												}
											}
											break;
										case (int)TemplateFieldDataTypeEnum.DATE:
											// For DATE and DECIMAL fields, any change is blocked,
											// regardless of the rule's Values.
											if (newCustomField.DateValue != currentCustomField.DateValue
												&& !affectedUsers)
											{
												throw new LogicException(Strings.NoPermissionValueChange, ServerErrorCodes.LogicError);
											}
											break;
										case (int)TemplateFieldDataTypeEnum.DECIMAL:
											if (newCustomField.FloatValue != currentCustomField.FloatValue
												&& !affectedUsers)
											{
												throw new LogicException(Strings.NoPermissionValueChange, ServerErrorCodes.LogicError);
											}
											break;
										case (int)TemplateFieldDataTypeEnum.TEXTLIST:
										case (int)TemplateFieldDataTypeEnum.STRING:
											// Null and empty strings count as equal, so changing
											// null to "" is not treated as a change.
											if (!(string.IsNullOrEmpty(newCustomField.StringValue)
												&& string.IsNullOrEmpty(currentCustomField.StringValue))
												&& (newCustomField.StringValue != currentCustomField.StringValue)
												&& !affectedUsers)
											{
												throw new LogicException(Strings.NoPermissionValueChange, ServerErrorCodes.LogicError);
											}
											break;
									}
								}
							}
							else
							{
								switch (rule.AffectedField)
								{
									case "Subject":
										if (doc.Subject != docData.Subject && !affectedUsers)
										{
											throw new LogicException(Strings.NoPermissionValueChange, ServerErrorCodes.LogicError);
										}
										break;
									case "Description":
										if (doc.DescriptionText != docData.DescriptionText && !affectedUsers)
										{
											throw new LogicException(Strings.NoPermissionValueChange, ServerErrorCodes.LogicError);
										}
										break;
									case "TO":
										// Recipients are compared as sets in both directions, so
										// order does not matter. For example, {1,2} against {2,1}
										// passes, while {1,2} against {1,3} throws.
										long[] recipients = GetPrivilegedUsers(cds[i], DocRightsEnum.TO);
										if (!affectedUsers)
										{
											if (doc.Recipients.Except(recipients).Count() > 0 || recipients.Except(doc.Recipients).Count() > 0)
											{
												throw new LogicException(Strings.NoPermissionValueChange, ServerErrorCodes.LogicError);
											}
										}
										break;
									case "CC":
										long[] viewers = GetPrivilegedUsers(cds[i], DocRightsEnum.CC);
										if (!affectedUsers)
										{
											if (doc.Viewers.Except(viewers).Count() > 0 || viewers.Except(doc.Viewers).Count() > 0)
											{
												throw new LogicException(Strings.NoPermissionValueChange, ServerErrorCodes.LogicError);
											}
										}
										break;
									case "StartDate":
										if (doc.StartDate != docData.StartDate && !affectedUsers)
										{
											throw new LogicException(Strings.NoPermissionValueChange, ServerErrorCodes.LogicError);
										}
										break;
									case "DueDate":
										// DueDate exists only on tasks. For other doc types this
										// rule case does nothing.
										if (docData.DocType == (int)DocTypeEnum.TASK)
										{
											Task task = (Task)doc;
											if (task.DueDate != docData.DueDate && !affectedUsers)
											{
												throw new LogicException(Strings.NoPermissionValueChange, ServerErrorCodes.LogicError);
											}
										}
										break;
									case "CreatedOn":
										if (doc.CreatedOn != docData.CreatedOn && !affectedUsers)
										{
											throw new LogicException(Strings.NoPermissionValueChange, ServerErrorCodes.LogicError);
										}
										break;
								}
							}
						}
					}
				}
				#endregion
				// Selects the caller's rows in the incoming Rights table. The flag reflects a
				// Manage right present in the submitted data, not the stored one.
				CDocDataSet.RightsRow[] userRights = (CDocDataSet.RightsRow[])cds[i].Rights.Select(cds[i].Rights.PrincipalIDColumn.ColumnName + "=" + session.AccountID);
				bool UserHaveManageR = false;
				if (userRights != null && userRights.Length > 0)
				{
					foreach (var right in userRights)
					{
						if (right.Right == (int)DocRightsEnum.Manage)
						{
							UserHaveManageR = true;
						}
					}
				}
				// This is the Manage right already stored on the doc, as opposed to the submitted
				// one above.
				bool userHasStoredManageRight = doc.DocUsers(DocRightsEnum.Manage).Contains(session.AccountID);
				// The gate applies to callers with no right on the doc and no stored Manage right.
				// It fires when the doc row or the custom fields changed, or when nothing besides
				// them is dirty. A change that only touches activities, attachments or subitems
				// passes without this check.
				if (cds[i].HasChanges() && !doc.HasAnyRight && !userHasStoredManageRight
					&& ((!AreActivitiesDirty(cds[i]) && !AreAttachmentsDirty(cds[i]) && !AreSubitemsDirty(cds[i]))
						|| docData.RowState == DataRowState.Modified
						|| cds[i].CustomFields.GetChanges() != null))
				{
					// Process managers of the doc's template bypass the gate. For tasks and
					// meetings the operation access check runs first, and after it the method
					// throws ErrorDocNoPermissionUpdate.
					if (doc.CustomTemplateID == 0 || !DashboardModal.Modal.IsProcessManager(session.AccountID, doc.CustomTemplateID))
					{
						switch ((DocTypeEnum)cds[i].PrimaryDoc.DocType)
						{
							case DocTypeEnum.TASK:
								CheckAccess(session.AccountID, OperationCode.EditTask);
								break;
							case DocTypeEnum.MEETING:
								CheckAccess(session.AccountID, OperationCode.EditMeeting);
								break;
						}
						throw new LogicException(Messages.Errors.ErrorDocNoPermissionUpdate, ServerErrorCodes.AuthFailed);
					}
				}

				// Users referenced by custom fields are added to the Users table before
				// ResolveUsers runs, so they are resolved along with the rest.
				AddNewCustomFieldUsersToUserTable(ref cds[i]);
				DataUtil.ResolveUsers((DataSet)cds[i], cds[i].Users, cds[i].Users.PrincipalIDColumn, cds[i].Users.EmailColumn, cds[i].Users.PrincipalNameColumn);
				ResolveDisabledClones(cds[i]);

				if (cds[i].Docs != null)
				{
					for (int j = 0; j < cds[i].Docs.Count; j++)
					{
						// HTML in every Docs row is decoded before the details comparison, so the
						// decoded form is what is compared with the stored description.
						Log.ServerLog.Debug("Decode html, before: " + cds[i].Docs[j].DescriptionHTML);
						cds[i].Docs[j].DescriptionHTML = HtmlHelper.DecodeHtml(cds[i].Docs[j].DescriptionHTML);
						Log.ServerLog.Debug("Decode html, after: " + cds[i].Docs[j].DescriptionHTML);
					}
				}

				// Deleted users are checked only when the doc row, the rights or the custom fields
				// actually changed.
				DataTable rightChangeSet = cds[i].Rights.GetChanges();
				DataTable customFieldChangeSet = cds[i].CustomFields.GetChanges();
				if (docData.RowState == DataRowState.Modified
					|| (rightChangeSet != null && rightChangeSet.Rows != null && rightChangeSet.Rows.Count > 0)
					|| (customFieldChangeSet != null && customFieldChangeSet.Rows != null && customFieldChangeSet.Rows.Count > 0))
				{
					CheckDeletedUsers(doc, cds[i]);
				}
				// The switch uses the stored doc type, not the type sent by the client.
				switch (doc.DocType)
				{
					case DocTypeEnum.DECISION:
						{
							DecisionDetails dd = new DecisionDetails();
							// Recipients and viewers are always compared. The remaining fields are
							// compared only when the doc row itself is modified. The DetailMask
							// bits tested afterwards record which fields were set.
							dd.SetIfDirty(DecisionDetailsValidFields.Recipients, doc.Recipients, GetPrivilegedUsers(cds[i], DocRightsEnum.TO));
							dd.SetIfDirty(DecisionDetailsValidFields.Viewers, ((Decision)doc).Viewers, GetPrivilegedUsers(cds[i], DocRightsEnum.CC));
							if (docData.RowState == DataRowState.Modified)
							{
								dd.SetIfDirty(DecisionDetailsValidFields.AnticipatedDate, ((Decision)doc).DecidedOn, docData.DecidedOn);
								dd.SetIfDirty(DecisionDetailsValidFields.DueDate, doc.StartDate, docData.StartDate);
								dd.SetIfDirty(DecisionDetailsValidFields.FromUser, ((Decision)doc).DecidedBy, docData.DecidedBy);
								dd.SetIfDirty(DecisionDetailsValidFields.DelegatePrivacy, doc.DelegatePrivacy, (DelegatePrivacyFlags)docData.DelegatePrivacy);
								dd.SetIfDirty(DecisionDetailsValidFields.HtmlBody, doc.DescriptionHtml, docData.DescriptionHTML);
								dd.SetIfDirty(DecisionDetailsValidFields.Body, doc.DescriptionText, docData.DescriptionText);
								dd.SetIfDirty(DecisionDetailsValidFields.Priority, doc.Priority, (PriorityEnum)docData.Priority);
								dd.SetIfDirty(DecisionDetailsValidFields.Reference, doc.Reference, docData.Reference);
								dd.SetIfDirty(DecisionDetailsValidFields.Subject, doc.Subject, docData.Subject);
							}
							// The timestamp is validated only when the subject or body changed.
							// Concurrent edits to other fields are not rejected here.
							if ((dd.DetailMask & (DecisionDetailsValidFields.Subject | DecisionDetailsValidFields.HtmlBody | DecisionDetailsValidFields.Body)) != 0)
							{ //if Subject or Description is changed we need to validate timestamp
								ValidateTimestampForUpdate(doc, docData.TStamp);
							}
							decisionLogic.SetDecisionDetails(doc.EntityID, dd, customFields);
							break;
						}
					case DocTypeEnum.MEETING:
						{
							MeetingDetails md = new MeetingDetails();
							md.SetIfDirty(MeetingDetailsValidFields.Viewers, doc.Viewers, GetPrivilegedUsers(cds[i], DocRightsEnum.CC));
							// Attendees come from TO rights and invitees from Required rights,
							// each compared with the stored users of that right.
							md.SetIfDirty(MeetingDetailsValidFields.Attendees, doc.DocUsers(DocRightsEnum.TO), GetPrivilegedUsers(cds[i], DocRightsEnum.TO));
							md.SetIfDirty(MeetingDetailsValidFields.Invitees, doc.DocUsers(DocRightsEnum.Required), GetPrivilegedUsers(cds[i], DocRightsEnum.Required));

							// The organiser (From) can change only while the meeting is a draft.
							if (doc.IsDraft)
							{
								md.SetIfDirty(MeetingDetailsValidFields.From, doc.From, docData.FromUser);
							}
							if (docData.RowState == DataRowState.Modified)
							{
								md.SetIfDirty(MeetingDetailsValidFields.Agenda, ((Meeting)doc).Agenda, docData.Agenda);
								md.SetIfDirty(MeetingDetailsValidFields.EndDate, ((Meeting)doc).EndDate, docData.EndDate);
								md.SetIfDirty(MeetingDetailsValidFields.StartDate, doc.StartDate, docData.StartDate);
								md.SetIfDirty(MeetingDetailsValidFields.DelegatePrivacy, doc.DelegatePrivacy, (DelegatePrivacyFlags)docData.DelegatePrivacy);
								md.SetIfDirty(MeetingDetailsValidFields.Flags, doc.Flags, Validator.GetDocFlags(docData));
								// Mail option keys are applied only for clients at or above
								// versionSupportsMailOptionsKeys.
								if (session.ClientVersion >= versionSupportsMailOptionsKeys)
								{
									md.SetIfDirty(MeetingDetailsValidFields.MailOptionKeys, doc.MailOptionKey, docData.MailOptionKey);
								}
								md.SetIfDirty(MeetingDetailsValidFields.MinutedBy, ((Meeting)doc).MinutedBy, docData.MinutedBy);
								md.SetIfDirty(MeetingDetailsValidFields.Reference, doc.Reference, docData.Reference);
								md.SetIfDirty(MeetingDetailsValidFields.Scratchpad, ((Meeting)doc).Scratchpad, docData.ScratchPad);
								md.SetIfDirty(MeetingDetailsValidFields.Subject, doc.Subject, docData.Subject);
								md.SetIfDirty(MeetingDetailsValidFields.HtmlBody, doc.DescriptionHtml, docData.DescriptionHTML);
								md.SetIfDirty(MeetingDetailsValidFields.Body, doc.DescriptionText, docData.DescriptionText);
							}

							if ((md.DetailMask & (MeetingDetailsValidFields.Subject | MeetingDetailsValidFields.HtmlBody | MeetingDetailsValidFields.Body)) != 0)
							{ //if Subject or Description is changed we need to validate timestamp
								ValidateTimestampForUpdate(doc, docData.TStamp);
							}

							meetingLogic.SetMeetingDetails(doc.EntityID, md, customFields);
							needsSorting = true;
							break;
						}
					case DocTypeEnum.TASK:
						{
							// If the caller is not yet a principal on the task but submitted a
							// Manage right, they are added as a manager. This happens only when
							// the doc grants them some right or they are a process manager of the
							// template.
							DocPrincipal dp = doc.DocPrincipalForUser(session.AccountID);

							if (dp == null && UserHaveManageR
								&& (doc.HasAnyRight || (doc.CustomTemplateID > 0 && DashboardModal.Modal.IsProcessManager(session.AccountID, doc.CustomTemplateID))))
							{
								AddUsers(doc.EntityID, new long[] { session.AccountID }, DocRightsEnum.Manage, UserHaveManageR);
							}
							TaskDetails td = new TaskDetails();

							long[] recipients = GetPrivilegedUsers(cds[i], DocRightsEnum.TO);

							// A split using the default bookmark (compared case-insensitively) on
							// a non-draft task sends the parent only to its FromUser. For example,
							// the bookmark "[AB_TO]" with status Active makes recipients = {
							// FromUser }.
							if (splitDoc && cds[i].PrimaryDoc.Status != (int)TaskStatusEnum.Draft && !string.IsNullOrEmpty(splitBookmark) && splitBookmark.ToLower() == "[ab_to]")
							{
								recipients = new[] { docData.FromUser };
							}
							td.SetIfDirty(TaskDetailsValidFields.Recipients, doc.Recipients, recipients);
							td.SetIfDirty(TaskDetailsValidFields.Viewers, doc.Viewers, GetPrivilegedUsers(cds[i], DocRightsEnum.CC));

							if (docData.RowState == DataRowState.Modified)
							{
								td.SetIfDirty(TaskDetailsValidFields.DueDate, ((Task)doc).DueDate, docData.DueDate);
								td.SetIfDirty(TaskDetailsValidFields.StartDate, doc.StartDate, docData.StartDate);
								td.SetIfDirty(TaskDetailsValidFields.DelegatePrivacy, doc.DelegatePrivacy, (DelegatePrivacyFlags)docData.DelegatePrivacy);
								td.SetIfDirty(TaskDetailsValidFields.HtmlBody, doc.DescriptionHtml, docData.DescriptionHTML);
								td.SetIfDirty(TaskDetailsValidFields.Body, doc.DescriptionText, docData.DescriptionText);
								td.SetIfDirty(TaskDetailsValidFields.Flags, doc.Flags, Validator.GetDocFlags(docData));
								td.SetIfDirty(TaskDetailsValidFields.FromUser, doc.From, docData.FromUser);
								if (!docData.IsHideFromAncestorsNull())
								{
									td.SetIfDirty(TaskDetailsValidFields.HideFromAncestors, doc.HideFromAncestors, docData.HideFromAncestors);
								}
								if (!docData.IsHideFromParentRecipientsNull())
								{
									td.SetIfDirty(TaskDetailsValidFields.HideFromParentRecipients, doc.HideFromParentRecipient, docData.HideFromParentRecipients);
								}
								if (session.ClientVersion >= versionSupportsMailOptionsKeys)
								{
									td.SetIfDirty(TaskDetailsValidFields.Send, doc.MailOptionKey, (SendMailEnum)docData.MailOptionKey);
								}
								td.SetIfDirty(TaskDetailsValidFields.Priority, doc.Priority, (PriorityEnum)docData.Priority);
								td.SetIfDirty(TaskDetailsValidFields.Reference, doc.Reference, docData.Reference);
								td.SetIfDirty(TaskDetailsValidFields.Subject, doc.Subject, docData.Subject);
								// Null reminder columns map to Entity.NULL_DATE, so clearing a
								// reminder compares as a change.
								DateTime newInitRem = (docData.IsInitiatorReminderNull()) ? Entity.NULL_DATE : docData.InitiatorReminder;
								// do not update initiatorReminder if updating as a recipient and not the initiator
								if (dp != null && !cds[i].GetInitiatorReminderUpdateFlag())
								{
									td.SetIfDirty(TaskDetailsValidFields.InitiatorReminder, doc.InitiatorReminderUtc, newInitRem);
								}
								DateTime newUserRem = (docData.IsUserReminderNull()) ? Entity.NULL_DATE : docData.UserReminder;
								// do not update recipientReminder if updating as the initiator
								if (!cds[i].GetRecipientReminderUpdateFlag())
								{
									td.SetIfDirty(TaskDetailsValidFields.RecipientReminder, doc.RecipientReminderUtc, newUserRem);
								}



								DateTime scheduledTo;
								string sheduledReference;
								// If the scheduling columns cannot be read, the values fall back
								// to NULL_DATE and an empty reference, and an error is logged
								// instead of failing the update.
								try
								{
									scheduledTo = (docData.IsScheduledToNull()) ? Entity.NULL_DATE : docData.ScheduledTo;
									sheduledReference = (docData.IsCalendarReferenceNull()) ? string.Empty : docData.CalendarReference;
								}
								catch (Exception)
								{
									scheduledTo = Entity.NULL_DATE;
									sheduledReference = string.Empty;
									Log.GetLog().Error("Failed to set scheduled date for new task " + td.Subject);
								}
								// The scheduling fields are written when the date or the reference
								// differs from the stored one, or when the ScheduledTo bit is
								// already set in the mask.
								if ((scheduledTo != doc.ScheduledToUtc)
									|| (sheduledReference != doc.CalendarReference)
								    || (((td.DetailMask & TaskDetailsValidFields.ScheduledTo) & TaskDetailsValidFields.ScheduledTo) == TaskDetailsValidFields.ScheduledTo))
								{
									td.ScheduledTo = scheduledTo;
									td.CalendarReference = sheduledReference;
									td.DetailMask |= TaskDetailsValidFields.ScheduledTo;
								}



							}



							// The split setting is stored as a doc property only when it differs
							// from the one currently on the doc.
							if (cds[i].SplitToRecipients != doc.GetSplitItem())
							{
								SetDocProperty(doc.EntityID, "SplitItem", "SplitItem", ((int)cds[i].SplitToRecipients).ToString());
							}

							// Splitting and the parent status update run before SetTaskDetails, so
							// the details below are applied after the split copies exist.
							if (splitDoc && cds[i].PrimaryDoc.Status != (int)TaskStatusEnum.Draft)
							{
								splitTaskToRecipients(session.AccountID, doc.EntityID, cds[i], splitBookmark, false);

								EntityIDDataSet data = new EntityIDDataSet();
								data.IDS.AddIDSRow(doc.EntityID, 0);
								UpdateParentStatus(data, true);
							}

							// When no task field changed, only the custom field values are
							// written, and only for templated tasks that have at least one.
							if (td.DetailMask == TaskDetailsValidFields.None)
							{
								if (doc.CustomTemplateID > 0)
								{
									Task internalDoc = (Task)doc;
									CustomFieldStruct[] customFieldInfo = customFields;
									if (customFieldInfo != null && customFieldInfo.Length > 0)
									{
										SetCustomFieldValues(doc.EntityID, customFieldInfo, false, true, true, 0);
									}
								}
							}
							else
							{
								if ((td.DetailMask & (TaskDetailsValidFields.Subject | TaskDetailsValidFields.HtmlBody | TaskDetailsValidFields.Body)) != 0)
								{ //if Subject or Description is changed we need to validate timestamp
									ValidateTimestampForUpdate(doc, docData.TStamp);
								}

								//Task's status has changed and the subject and body have been changed simultaneously
								if ((cds[i].PrimaryDoc.Status == (int)TaskStatusEnum.Retraction) && ((td.DetailMask & (TaskDetailsValidFields.DueDate | TaskDetailsValidFields.StartDate | TaskDetailsValidFields.Recipients | TaskDetailsValidFields.Viewers | TaskDetailsValidFields.Subject | TaskDetailsValidFields.HtmlBody | TaskDetailsValidFields.Body)) != 0))
								{
									throw new LogicException(string.Format(Messages.Errors.ErrorTaskCannotUpdate, cds[i].PrimaryDoc.Subject, ""), ServerErrorCodes.AuthFailed);
								}
								// A draft task with a meeting parent or a quick-doc parent is
								// passed to SetTaskDetails as a process-designer task.
								bool isProcessDesigner = doc.DocType == DocTypeEnum.TASK && doc.IsDraft && doc.ParentDocs.Exists(x => x.DocType == DocTypeEnum.MEETING || x.IsQuickDoc());
								taskLogic.SetTaskDetails(doc.EntityID, td, customFields, isProcessDesigner, true);
							}
							break;
						}
					// Only decisions, meetings and tasks can be updated. Any other stored type
					// throws after the earlier checks have run.
					default:
						throw new ArgumentException("Unexpected DocType: " + doc.DocType);
				}

				// Process new parents
				UpdateDocs_ProcessParentDocs(cds[i], doc, DataRowState.Deleted);
				// Process new children
				UpdateDocs_ProcessChildDocs(cds[i], doc, DataRowState.Deleted);
				// Process new parents
				UpdateDocs_ProcessParentDocs(cds[i], doc, DataRowState.Modified);
				// Process new children
				UpdateDocs_ProcessChildDocs(cds[i], doc, DataRowState.Modified);
				// Process new parents
				UpdateDocs_ProcessParentDocs(cds[i], doc, DataRowState.Added);
				// Process new children
				UpdateDocs_ProcessChildDocs(cds[i], doc, DataRowState.Added);

				// By this point parent and child links have been processed in deleted, modified,
				// then added order, so the ordinals are set on the final child set.
				if (needsSorting)
				{
					SetChildrenOrdinal(session, cds[i].PrimaryDoc.DocID, cds[i]);
				}

				// Process activities
				ArrayList dtArray = new ArrayList();
				// Added rows are sent with ID 0. Deleted rows call RejectChanges first, because a
				// deleted row's values cannot be read, and only positive IDs are sent for
				// deletion. Modified rows are sent as updates.
				foreach (CDocDataSet.ActivitiesRow activityRow in ((CDocDataSet.ActivitiesDataTable)cds[i].Activities).Rows)
				{
					switch (activityRow.RowState)
					{
						case DataRowState.Added:
							dtArray.Add(new ActivityBatchItem(0, doc.EntityID, activityRow.Description, activityRow.RichDescription, ActivityBatchAction.ADD));
							break;
						case DataRowState.Deleted:
							activityRow.RejectChanges();
							if (activityRow.ActivityID > 0)
							{
								dtArray.Add(new ActivityBatchItem(activityRow.ActivityID, doc.EntityID, null, null, ActivityBatchAction.DEL));
							}
							break;
						case DataRowState.Modified:
							dtArray.Add(new ActivityBatchItem(activityRow.ActivityID, doc.EntityID, activityRow.Description, activityRow.RichDescription, ActivityBatchAction.UPD));
							break;
					}
				}
				if (dtArray.Count > 0)
				{
					// All activity changes for the dataset go in one batch call. The returned
					// activities are passed on with a flag marking meetings.
					ActivityBatchItem[] dt = new ActivityBatchItem[dtArray.Count];
					dtArray.CopyTo(dt);
					List<Activity> newActivities = GlobalSettings.Logic.StandAloneLogic.ActivityBatchUpdate(dt);
					notifyArchiveditems(newActivities, doc.DocType == DocTypeEnum.MEETING ? true : false);
				}

				// Process attachments
				List<string> attachmentNames = new List<string>();
				// Names of the attachments that are not deleted are collected, for the description
				// copy at the end.
				foreach (CDocDataSet.AttachmentsRow attachmentRow in ((CDocDataSet.AttachmentsDataTable)cds[i].Attachments).Rows)
				{
					if (attachmentRow.RowState != DataRowState.Deleted)
					{
						attachmentNames.Add(attachmentRow.Name);
					}
					switch (attachmentRow.RowState)
					{
						case DataRowState.Added:
							AttachmentTypeEnum type = (AttachmentTypeEnum)attachmentRow.AttachType;
							// An added row that already has a positive ID is copied from an
							// existing attachment instead of being created from data.
							if (attachmentRow.AttachID > 0)
							{
								//This is coming here due to from web add comment with existing item
								InternalLogic.Instance.CopyAttachment(attachmentRow.AttachID, doc.EntityID, attachmentRow.Name, attachmentRow.IsNotesNull() ? null : attachmentRow.Notes, attachmentRow.IsDisplayTextNull() ? null : attachmentRow.DisplayText, !(type == AttachmentTypeEnum.Message));
							}
							else
							{
								// newId keeps the client's placeholder ID. Permission rows that
								// use it are remapped to the stored ID, so
								// UpdateAttachmentsPermissions below sees real IDs.
								long newId = attachmentRow.AttachID;
								long docAttId = GlobalSettings.Logic.DocLogic.AddAttachment(doc.EntityID, attachmentRow.Name, type, attachmentRow.IsNotesNull() ? null : attachmentRow.Notes, attachmentRow.IsBinaryDataNull() ? null : attachmentRow.BinaryData, attachmentRow.IsDisplayTextNull() ? null : attachmentRow.DisplayText, !(type == AttachmentTypeEnum.Message), doc.Reference, 0);
								attachmentRow.AttachID = docAttId;
								foreach (CDocDataSet.AttachmentPermissionsRow attachmentPermissionsRow in cds[i].AttachmentPermissions)
								{
									if (attachmentPermissionsRow.AttachID == newId)
									{
										attachmentPermissionsRow.AttachID = docAttId;
									}
								}
							}
							break;
						case DataRowState.Deleted:
							// RejectChanges restores the row so its ID can be read. A missing
							// attachment is only logged as a warning, and any other LogicException
							// is rethrown.
							attachmentRow.RejectChanges();
							if (attachmentRow.AttachID > 0)
							{
								try
								{
									GlobalSettings.Logic.DocLogic.DeleteAttachment(attachmentRow.AttachID);
								}
								catch (LogicException ex)
								{
									if (ex.ErrorCode == ServerErrorCodes.DocAttachmentIDDoesNotExist)
									{
										Log.ServerLog.Warn("An attempt to delete an attachment that does not exist was made.", ex);
									}
									else
									{
										throw;
									}
								}
							}
							break;
						case DataRowState.Modified:
							GlobalSettings.Logic.DocLogic.UpdateAttachment(attachmentRow.AttachID, attachmentRow.Name, attachmentRow.IsNotesNull() ? null : attachmentRow.Notes, attachmentRow.IsBinaryDataNull() ? null : attachmentRow.BinaryData, attachmentRow.IsDisplayTextNull() ? null : attachmentRow.DisplayText, (AttachmentTypeEnum)attachmentRow.AttachType);
							break;
					}
				}

#region Attachments Permissions

				// Runs after the attachment loop, because new attachments only get their stored
				// IDs there.
				UpdateAttachmentsPermissions(cds[i]);

#endregion

				// Uses the incoming primary description HTML and the collected attachment names,
				// after all attachment changes are in place.
				CopyDescriptionToAttachment(doc.CustomTemplateID, doc.EntityID, cds[i].PrimaryDoc.DescriptionHTML, attachmentNames);

				sw.Stop();
				ServerDebug.Log(DebugFlags.Documents, "Updating of item #{0} took {1} ms.", cds[i].PrimaryDoc.DocID, sw.ElapsedMilliseconds);
				sw.Reset();
			}

			// Reports the hook time summed across all datasets, under the Update event.
			StandAloneLogic.TraceExitPointTiming(itemCollection, ItemEvent.Update, exitPointTiming);

			// Reloads all updated docs in the same order as cds, and this list is what the method
			// returns.
			List<Doc> newDocs = DocCache.GetDocs(ids, true);
			List<long> flushedParents = new List<long>();
			// A parent is evicted only if it also appears in oldParents with the same timestamp.
			// For example, parent 10 with timestamp A both before and after is evicted, while a
			// parent 11 that was newly linked is not.
			foreach (Doc newDoc in newDocs)
			{
				foreach (Doc newParent in newDoc.ParentDocs)
				{
					// keep track of the processed parent ids
					if (!flushedParents.Contains(newParent.EntityID))
					{
						Doc oldParent = oldParents.Find(x => x.EntityID == newParent.EntityID); //find the old parent
						if (oldParent != null && newParent.Timestamp == oldParent.Timestamp) //if parent has not changed
						{ //this parent needs to be refreshed, cache of it will be flushed out
							flushedParents.Add(newParent.EntityID);
						}
					}
				}
			}
			// The pre-update parent snapshots are no longer needed once eviction is decided.
			oldParents.Clear();

			if (flushedParents.Count > 0)
			{
				// All unchanged parents are removed from the account cache in a single call.
				DocCache.Wrapper.AccountCache.Remove(flushedParents.ToArray());
			}

			return newDocs;
		}
	}



}
