/*
 * Saves a template definition and its related rows. The code first checks edit permission, name
 * uniqueness and the workflow. Inside one transaction it copies the template onto an ABTemplate
 * row, updating an existing row or inserting a new one. It then saves rights, custom tabs, fields
 * and subtypes, and commits. Attachments, special files, cache eviction and polling notifications
 * follow the commit. The caller gets the template reloaded from storage, and cached copies of
 * other templates that share its non-private fields are evicted.
 */
using SelraNia.Common.Logging;
using SelraNia.Common.Types;
using SelraNia.Server.Common.Resources;
using SelraNia.Server.Logic;
using SelraNia.Shared.Resources.Messages;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Base;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Entities.Templates;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using SelraNia.Shared.Web.Common.Helpers;
using Microsoft.AspNet.SignalR.Client;
using NPoco;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;
using System.Security;
using System.Timers;
using System.Web;
using Newtonsoft.Json;
using fastJSON;
using SelraNia.Shared.Web.Resources;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Server.Common.StaticFields;
using Messages = SelraNia.Shared.Resources.Messages;

namespace SelraNia.Server.Data.Dashboard
{
	public partial class TemplateModal : BaseModal
	{
		/// <summary>
		/// The incoming template is changed along the way (CreatedBy, TemplateID, the rights
		/// lists), but the value returned is a fresh load through GetTemplate after the commit, not
		/// that object.
		/// </summary>
		private FullTemplate SaveTemplateInner(long delegateID, FullTemplate template)
		{
			Log.ServerLog.Debug("Entering SaveTemplateInner parameters are: delegateID: " + delegateID);
			// The template is serialized here, before CreatedBy or TemplateID are filled in, so
			// the feature-usage log records the template as it was received.
			var tmplJSON = template.ToJSON();
			PrincipalItem principal = PrincipalInfo.GetPrincipal(inTransaction: false);
			var hasPermission = CanEdit(delegateID, template.TemplateID);
			if (!hasPermission)
			{
				throw new SecurityException("You don't have permission to edit this template");
			}
			if (StaticFields.DashboardStaticFields.LogServerResponse)
			{		
				Log.ServerLog.Debug("SaveTemplateInner template: " + tmplJSON);
			}
			var db = GetDB();
			// The permission and duplicate-name checks run before the transaction opens, so a
			// rejected save writes nothing.
			if (IsTemplateExists(template))
			{
				throw new LogicException(string.Format(Messages.Errors.TemplateExist, template.Name), ServerErrorCodes.AlreadyExist);
			}

			ValidateWorkflow(template);
			// A TemplateID of zero or below means a new template; the branch at the entity load
			// uses the matching "> 0" test for an existing one.
			var isNew = template.TemplateID < 1;
			if (isNew)
			{
				template.CreatedBy = delegateID;
				template.CreatedByName = DashboardModal.Modal.GetPrincipal(delegateID).PrincipalName;
			}
			using (var scope = db.GetTransaction())
			{
				ABTemplate entity = null;
				if (template.TemplateID > 0)
				{
					entity = db.SingleOrDefaultById<ABTemplate>(template.TemplateID);
				}
				else
				{
					entity = (new ABTemplate()
					{
						TStamp = 0,
						CreatedOn = DateTime.Now,
						CreatedBy = delegateID,
						OwnerID = delegateID
					});
				}
				// The snapshot is taken before any property is assigned, so Snapshotter.Update can
				// compare the changed entity against its loaded values.
				var entityChanges = Snapshotter.StartSnapshot(db, entity);
				entity.Name = template.Name;
				entity.Description = template.Description;
				entity.DocType = template.DocType;
				// A new row starts at 0 and is stored as 1; an existing row with TStamp 5 becomes
				// 6.
				entity.TStamp = ++entity.TStamp;
				entity.IsRightToLeft = false;
				entity.Disabled = !template.Active;
				entity.HasDueDate = template.HasDueDate;
				entity.HasDescription = template.HasDescription;
				entity.AllowReject = template.AllowReject;
				entity.AllowSkipPendingApproval = template.AllowSkipPendingApproval;
				entity.AllowForward = template.AllowForward;
				entity.AllowModifyCCList = template.AllowModifyCCList;
				entity.AllowModifyDate = SelraNia.Shared.Web.Common.Helpers.JSONHelper.ToJSONReadOnly(template.AllowModifyDate);
				entity.RequireResponseOnComplete = template.RequireResponseOnComplete;
				entity.IsParentItem = template.IsParentItem;
				// A field ID of 0 is stored as NULL, so for example SubItemsFieldID 0 becomes null
				// and 42 stays 42.
				entity.SubItemsFieldID = template.SubItemsFieldID == 0 ? (long?)null : template.SubItemsFieldID;
				entity.IsCorrespondence = template.IsCorrespondence;
				entity.IsRecurrent = template.IsRecurrent;
				entity.RecurrenceSubTypeID = template.RecurrenceSubTypeID;
				entity.StateMachineID = template.StateMachineID == 0 ? (long?)null : template.StateMachineID;
				entity.ExitPoints = template.ExitPoints;
				entity.SelfTask = template.SelfTask == true ? template.SelfTask : false;
				entity.ApprovalProcess = template.ApprovalProcess.ToJSONReadOnly();
				entity.DefaultSubItemsRecipient = template.DefaultSubItemsRecipient;
				entity.AutoInsertion = template.AutoInsertion.ToJSONReadOnly();
				entity.DisableSubItemsNotifications = template.DisableSubItemsNotifications;
				entity.Rules = template.Rules.ToJSON();
				entity.IsQuickDoc = template.IsQuickDoc;
				entity.SplitToRecipients = template.SplitToRecipients;
				entity.SplitBookmark = template.SplitBookmark;
				entity.ViewOrder = template.ViewOrder;
				entity.AddRecipientsFromSubItems = template.AddRecipientsFromSubItems;
				entity.CloseToAllRecipients = template.CloseToAllRecipients;
				entity.ClientFlags = template.ClientFlags.ToJSONReadOnly();
				entity.Duration = template.Duration;
				entity.OpenInEditMode = template.OpenInEditMode;
				entity.TemplateType = template.TemplateType;
				// A workflow is stored only when it has at least one step; a missing workflow,
				// missing steps or an empty step list all give NULL.
				entity.Workflow = template.Workflow != null && template.Workflow.Steps != null && template.Workflow.Steps.Count != 0 ? template.Workflow.ToJSON() : null;
				entity.LockItemAtStatus = template.LockItemAtStatus;
				// Each role is compared by its enum name against the principal's Role string.
				List<UserRoleEnum?> allowedRoles = new List<UserRoleEnum?>
				{
					UserRoleEnum.ActionEventViewer,
					UserRoleEnum.PrincipalViewer,
					UserRoleEnum.Editor,
					UserRoleEnum.Admin
				};
				Func<long, bool> validateProcessManagers = principalID =>
				{
					var pri = DashboardModal.Modal.GetPrincipal(principalID, getUser: true);
					return allowedRoles.Find(r => r.ToString() == pri.Role) != null;
				};
				// The value is a comma-separated ID list, and empty entries are dropped, so "3,,7"
				// gives [3, 7]. A non-numeric entry makes long.Parse throw.
				var processManagerIDs = template.ProcessManagers != null ? template.ProcessManagers.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries).Select(long.Parse).ToList() : new List<long>();
				// A manager is rejected when their role is not in allowedRoles or when
				// TemplateRights holds no entry for them. All rejected IDs are listed together in
				// the error.
				var processManagersWithoutValidRole = processManagerIDs.Where(i => !validateProcessManagers(i) || (template.TemplateRights.Find(tri => tri.PrincipalID == i) == null)).ToList();
				if (processManagersWithoutValidRole.Count > 0)
				{
					throw new LogicException(string.Format(SelraNia.Server.Common.Resources.Strings.InvalidProcessManagers, string.Join(", ", processManagersWithoutValidRole)), ServerErrorCodes.NullObject);
				}

				// Duplicates are removed only when storing, so "3,3,7" is saved as "3,7".
				entity.ProcessManagers = string.Join(",", processManagerIDs.Distinct());
				entity.LinearProgress = template.LinearProgress ? template.LinearProgress : false;

			// This check runs after all assignments but before the update or insert, so the
			// conflicting combination never reaches the database.
			if (entity.LinearProgress)
			{
				if (entity.IsQuickDoc.Value)
				{
					throw new LogicException(SelraNia.Server.Common.Resources.Strings.CantSelectLinearProgressAndQuickDoc, ServerErrorCodes.NullObject);
				}
			}

			if (template.TemplateID > 0)
			{
					Snapshotter.Update(db, entity, entityChanges);
					FeatureLogic.Instance.LogFeatureUsage(FeatureCode.EditTemplate, entity.TemplateID, tmplJSON);
				}
				else
				{
					db.Insert(entity);
					// The insert fills entity.TemplateID. Copying it back lets the rights, fields
					// and subtypes saved next use the new ID.
					template.TemplateID = entity.TemplateID;
					FeatureLogic.Instance.LogFeatureUsage(FeatureCode.AddTemplate, entity.TemplateID, tmplJSON);
				}
				List<PrincipalItem> usersWithTemplateRights = SaveTemplateRights(delegateID, template, db);
				SaveCustomTabs(delegateID, template, db);
				// The same dictionary is passed to both SaveTemplateFields and SaveSubTypes.
				var originalFieldCustomIDs = new Dictionary<long, long>();
				SaveTemplateFields(delegateID, template, db, originalFieldCustomIDs);
				SaveSubTypes(delegateID, template, db, originalFieldCustomIDs);
				// Completing the scope commits. The steps after it run outside the transaction, so
				// a failure there does not roll back the rows already saved.
				scope.Complete();
				SaveTemplateAttachments(delegateID, template, db);
				AddSpecialFiles(delegateID, template);
				RemoveTemplateFromCache(delegateID, template.TemplateID, principal);
				AddToPollingQueue(template.TemplateID, usersWithTemplateRights, DistributionEntityTypeEnum.Template, DistributionEventTypeEnum.Edit);

				AddToPollingQueueForTemplatesWithTheSameFields(template, usersWithTemplateRights);
			}

			// The template is reloaded so that the IDs and values generated during the save are
			// returned.
			template = GetTemplate(delegateID, template.TemplateID);
			RemoveCacheTemplatesEfectedGlobalFields(template);
			Log.ServerLog.Debug("Exiting SaveTemplateInner parameters are: delegateID: " + delegateID + ", templateID: " + template.TemplateID);
			return template;
		}

		/// <summary>
		/// The list caches for this user are cleared first, then the cached FullTemplate entry for
		/// the template.
		/// </summary>
		private void RemoveTemplateFromCache(long delegateID, long templateID, PrincipalItem principal)
		{
			ClearCache(principal, delegateID);
			EntityBaseCache<FullTemplate>.RemoveItems(templateID);
		}

		/// <summary>
		/// Two TemplatesFields keys are evicted per principal, one ungrouped (-1) and one keyed by
		/// the grid group field. This covers the delegate, the principal if different, each
		/// principal in DelegatesOf, and principal 1.
		/// </summary>
		public void ClearCache(PrincipalItem principal, long delegateID)
		{
			var key = GetTemplatesCacheKey(delegateID, -1, -1);
			EntityBaseCache<TemplatesFields>.RemoveItems(key);
			key = GetTemplatesCacheKey(delegateID, GridLogic.Modal.GroupFieldID(), -1);
			EntityBaseCache<TemplatesFields>.RemoveItems(key);
			if (delegateID != principal.PrincipalID)
			{
				key = GetTemplatesCacheKey(principal.PrincipalID, -1, -1);
				EntityBaseCache<TemplatesFields>.RemoveItems(key);
				key = GetTemplatesCacheKey(principal.PrincipalID, GridLogic.Modal.GroupFieldID(), -1);
				EntityBaseCache<TemplatesFields>.RemoveItems(key);
			}

			if (principal.IsNotNull())
			{
				principal.DelegatesOf.ForEach(i =>
				{
					key = GetTemplatesCacheKey(i.ID, -1, -1);
					EntityBaseCache<TemplatesFields>.RemoveItems(key);
					key = GetTemplatesCacheKey(i.ID, GridLogic.Modal.GroupFieldID(), -1);
					EntityBaseCache<TemplatesFields>.RemoveItems(key);
				});
			}

			key = GetTemplatesCacheKey(1, -1, -1);
			EntityBaseCache<TemplatesFields>.RemoveItems(key);
		}

		/// <summary>
		/// Templates that use any of this template's non-private fields are found, and their cached
		/// FullTemplate entries are evicted. The count check avoids building an empty IN list.
		/// </summary>
		private void RemoveCacheTemplatesEfectedGlobalFields(FullTemplate template)
		{
			List<long> fieldIDs = template.Fields.Where(f => f.IsPrivate == false).Select(f => f.FieldID).ToList();
			if (fieldIDs.Count > 0)
			{
				var db = GetDB();
				// The field IDs are joined into the IN list, so fields 10 and 12 give "in
				// (10,12)"; the template itself is excluded.
				var templIDs = db.Fetch<long>(@"
select TemplateID 
from ABTemplateFields 
where FieldID in (" + string.Join(",", fieldIDs) + ") and TemplateID <> @TemplateID" + @"
group by TemplateID
					", new { TemplateID = template.TemplateID });
				foreach (var tid in templIDs)
				{
					EntityBaseCache<FullTemplate>.RemoveItems(tid);
				}
			}
		}

		private List<PrincipalItem> SaveTemplateRights(long delegateID, FullTemplate template, Database db)
		{
			Log.ServerLog.Debug("Entering SaveTemplateRights delegateID: " + delegateID + " TemplateID:" + template.TemplateID);
			// The creator's incoming right is always removed. So the creatorRights check below
			// always finds nothing, and the creator ends with exactly one right with AccessRight
			// 1.
			template.TemplateRights.RemoveAll(i => i.PrincipalID == template.CreatedBy);
			template.TemplateRights.ForEach(i => { i.TemplateID = template.TemplateID; });
			template.TemplateRights.ForEach(i =>
			{
				// For a newly added principal, any existing field rights are replaced with one
				// entry per template field, each carrying the principal's template AccessRight.
				if (i.IsNew)
				{
					template.FieldsRights.RemoveAll(fr => fr.PrincipalID == i.PrincipalID);
					template.Fields.ForEach(f =>
					{
						template.FieldsRights.Add(new FieldRight()
						{
							FieldID = f.FieldID,
							PrincipalID = i.PrincipalID,
							AccessRight = i.AccessRight
						});
					});
				}
			});
			var creatorRights = template.TemplateRights.Where(i => i.PrincipalID == template.CreatedBy && i.TemplateID == template.TemplateID);
			if (creatorRights == null || creatorRights.Count() == 0)
			{
				template.TemplateRights.Add(new TemplateRight()
				{
					TemplateID = template.TemplateID,
					PrincipalID = template.CreatedBy,
					PrincipalName = template.CreatedByName,
					AccessRight = 1
				});
			}
			// Rights and favorites are rewritten by deleting all rows for the template and
			// bulk-inserting the current lists.
			var sql = @"
			DELETE FROM ABTemplateRights WHERE TemplateID = @TemplateID
			DELETE FROM ABTemplateFavorite WHERE TemplateID = @TemplateID
			";
			db.Execute(sql, new { TemplateID = template.TemplateID });
			db.InsertBulk(template.TemplateRights);
			// Favorites are created for the group members of every principal that holds a template
			// right.
			var members = WebModal.Modal.GetGroupMembers(template.TemplateRights.Select(i => i.PrincipalID).ToList());
			List<ABTemplateFavorite> templateFavorites = members.ConvertAll(i => new ABTemplateFavorite() { TemplateID = template.TemplateID, PrincipalID = i });
			//template all users must be in favorites
			List<PrincipalItem> usersWithTemplateRights = GetUsersWithTemplateRights(template, db);
			var templateFavoritesDic = new Dictionary<long, long>();
			templateFavorites.ForEach(i => templateFavoritesDic[i.PrincipalID] = i.PrincipalID);
			// When principal 1 holds AccessRight 2 or 8, every user with template rights is also
			// added to the favorites. The dictionary keeps each principal from being added twice.
			if (template.TemplateRights.Exists(i => i.TemplateID == template.TemplateID && i.PrincipalID == 1 && (i.AccessRight == 2 || i.AccessRight == 8)))
			{
				usersWithTemplateRights.ForEach(i =>
				{
					if (!templateFavoritesDic.ContainsKey(i.PrincipalID))
					{
						templateFavoritesDic[i.PrincipalID] = i.PrincipalID;
						templateFavorites.Add(new ABTemplateFavorite { TemplateID = template.TemplateID, PrincipalID = i.PrincipalID });
					}
				});
				Log.ServerLog.Debug("SaveTemplateRights AddTemplateToFavoritesAllUsers for global type");
			}

			db.InsertBulk(templateFavorites);

			Log.ServerLog.Debug("Exiting SaveTemplateRights");
			AddPermissionToSubTypes(template, db, delegateID);
			// The caller uses this user list to queue polling notifications for the edited
			// template.
			return usersWithTemplateRights;
		}
	}
}
