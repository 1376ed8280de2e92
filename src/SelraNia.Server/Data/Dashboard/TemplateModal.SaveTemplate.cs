/*
 * Saves templates and checks them on the way. The dataset entry point resolves the TaskTo/TaskCC
 * recipients, runs pre-add or pre-edit exit points and converts the dataset to a FullTemplate.
 * When editing, it then copies settings from the stored template. The principal's rights pick the
 * path: create rights call the FullTemplate SaveTemplateInner, update-only rights on an existing
 * template save just lookup and link values, and anything else throws. The result is reloaded and
 * returned as a dataset. Private helpers rebuild the preview and notification attachments, test
 * name uniqueness and validate workflows.
 */
using SelraNia.Common.ClientDataSets;
using SelraNia.Common.Entities;
using SelraNia.Common.ExitPoints;
using SelraNia.Common.Helpers;
using SelraNia.Common.JobScheduler;
using SelraNia.Common.Logging;
using SelraNia.Common.Types;
using SelraNia.Server.Common;
using SelraNia.Shared.Web.Common.Converters;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Templates;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using NPoco;
using NPoco.Linq;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security;
using Field = SelraNia.Shared.Web.Common.Entities.Templates.Field;

namespace SelraNia.Server.Data.Dashboard
{
    public partial class TemplateModal : BaseModal
    {
        #region Private funcitons

        /// <summary>
        /// Converts the template to a dataset, passes it through the loaded IEntityEvents listeners
        /// and converts it back with the pre-listener template as the second argument. It then
        /// restores the five properties captured beforehand, so neither the listeners nor the round
        /// trip can change them. With no listeners the template is left untouched; the return value
        /// is true on every path.
        /// </summary>
        private bool RunExitPoint(long delegateID, ref FullTemplate template, EntityEvent itemEvent)
        {
            var loadedListeners = ExitPointsManager.Instance.LoadModules<IEntityEvents>();
            if (loadedListeners.Count > 0)
            {
                var subType = template.SubTypes;
                var existingSubType = template.ExistingSubTypes;
                var approvalProcess = template.ApprovalProcess;
                var approvalProcessJSON = template.ApprovalProcessJSON;
                var disableSubItemsNotifications = template.DisableSubItemsNotifications;

                CTemplateDataset templateDS = FullTemplateTOTemplateDatasetConverter.ToTemplateDataset(template, delegateID);
                templateDS = RunExitPoint(delegateID, templateDS, itemEvent, loadedListeners);
                template = TemplateDatasetToFullTemplateConverter.ToFullTemplate(templateDS, template);

                template.SubTypes = subType;
                template.ExistingSubTypes = existingSubType;
                template.ApprovalProcess = approvalProcess;
                template.ApprovalProcessJSON = approvalProcessJSON;
                template.DisableSubItemsNotifications = disableSubItemsNotifications;
            }
            return true;
        }
        #endregion

        #region Public API

        /// <summary>
        /// Saves the template.
        /// </summary>
        /// <param name="accountID">The account ID.</param>
        /// <param name="ds">The ds.</param>
        /// <returns></returns>
        public CTemplateDataset SaveTemplate(long accountID, CTemplateDataset ds)
        {
            // A null dataset or an empty Template table is returned as is, with no exit point,
            // permission check or save.
            if (ds != null && ds.Template != null && ds.Template.Count > 0)
            {
                ds = TemplateModal.Modal.SaveTemplateInner(accountID, ds);
            }
            return ds;
        }

        public CTemplateDataset SaveTemplateInner(long delegateID, CTemplateDataset templateDataset)
        {
            // ResolveUsers gets the recipients by position and they are read back by position, so
            // TaskTo must stay at index 0 and TaskCC at index 1.
            List<string> notifications = new List<string>();
            notifications.Clear();
            notifications.Add(templateDataset.Template[0].TaskTo);
            notifications.Add(templateDataset.Template[0].TaskCC);
            DataUtil.ResolveUsers(templateDataset, templateDataset.Principals, templateDataset.Principals.PrincipalIDColumn, templateDataset.Principals.EmailColumn, templateDataset.Principals.PrincipalNameColumn, notifications);
            templateDataset.Template[0].TaskTo = notifications[0];
            templateDataset.Template[0].TaskCC = notifications[1];

            // The ID is read before the exit point runs, so the event choice and the
            // stored-template load use the incoming ID; for example 0 gives PreAdd and 42 gives
            // PreEdit.
            long TemplateID = templateDataset.Template[0].TemplateID;
            EntityEvent evnt = TemplateID < 1 ? EntityEvent.PreAdd : EntityEvent.PreEdit;
            FullTemplate oldTemplate = null;
            RunExitPoint(delegateID, ref templateDataset, evnt);
            if (TemplateID > 0)
            {
                // oldTemplate stays null for new templates, so the merge below is skipped for
                // them.
                oldTemplate = GetTemplate(delegateID, TemplateID, false);
            }

            FullTemplate template = TemplateDatasetToFullTemplateConverter.ToFullTemplate(templateDataset, oldTemplate);
            if (template.TemplateID > 0)
            {
                // For an existing stored template, these properties take their stored values
                // whatever the dataset held.
                if (oldTemplate != null)
                {
                    template.SubTypes = oldTemplate.SubTypes;
                    template.ExistingSubTypes = oldTemplate.ExistingSubTypes;
                    template.ApprovalProcess = oldTemplate.ApprovalProcess;
                    template.ApprovalProcessJSON = oldTemplate.ApprovalProcessJSON;
                    template.RulesJSON = oldTemplate.RulesJSON;
                    template.DefaultSubItemsRecipient = oldTemplate.DefaultSubItemsRecipient;
                    template.ClientFlagsJSON = oldTemplate.ClientFlagsJSON;
                    template.ClientFlags = oldTemplate.ClientFlags;
                    template.FieldsLabels = oldTemplate.FieldsLabels;
                    template.TemplateSystemFields = oldTemplate.TemplateSystemFields;
                    template.Duration = oldTemplate.Duration;
                    // Set values from old template to changed template.
                    foreach (var fieldRelation in template.FieldRelations)
                    {
                        // Relations are matched to stored ones by FieldID; relations with no
                        // stored match keep their incoming values.
                        FieldsRelation oldFieldRelation = oldTemplate.FieldRelations.FirstOrDefault(f => f.FieldID == fieldRelation.FieldID);
                        if (oldFieldRelation != null)
                        {
                            fieldRelation.IsTracked = oldFieldRelation.IsTracked;
                            // IsKey can be cleared but not set here: incoming 1 with stored 0
                            // gives 0, and incoming 0 with stored 1 stays 0.
                            fieldRelation.IsKey = fieldRelation.IsKey > 0 ? oldFieldRelation.IsKey : fieldRelation.IsKey;
                            fieldRelation.TemplateExtra = oldFieldRelation.TemplateExtra;
                            fieldRelation.IsCalculator = oldFieldRelation.IsCalculator;
                            fieldRelation.Formula = oldFieldRelation.Formula;
                        }
                    }

                    foreach (var field in template.Fields)
                    {
                        // Fields are matched by FieldID, and Extra is kept from the incoming field
                        // only for DateTime fields; every other type takes the stored Extra.
                        Field oldField = oldTemplate.Fields.FirstOrDefault(f => f.FieldID == field.FieldID);
                        if (oldField != null)
                        {
                            field.ForceComment = oldField.ForceComment;
                            field.Extra = field.DataType != (int)FieldDataTypeEnum.DateTime ? oldField.Extra : field.Extra;
                        }
                    }
                }
                else
                {
                    // Reached when the ID is positive but no stored template came back; flags
                    // start empty and Duration follows the global DateTime setting.
                    template.ClientFlags = new ClientFlags();
                    template.Duration = DashboardModal.Modal.UseDateTime() ? (int)TemplateDurationEnum.DateTime : (int)TemplateDurationEnum.Date;
                }
            }
            PrincipalItem principal = DashboardModal.Modal.GetPrincipal(delegateID, false, false);
            // Create rights are tested first, so they cover both new and existing templates.
            if (principal.CreateType)
            {
                template = TemplateModal.Modal.SaveTemplateInner(delegateID, template);
            }
            else if (principal.UpdateType && template.TemplateID > 0)
            {
                // This path needs update rights and an existing ID; a new template saved with
                // update-only rights falls through to the exception.
                var temp = Modal.GetTemplate(delegateID, template.TemplateID, false);
                Dictionary<long, Field> fieldsDic = new Dictionary<long, Field>();
                temp.Fields.ForEach(i => { fieldsDic[i.FieldID] = i; });
                template.Fields.ForEach(i =>
                {
                    FieldDataTypeEnum dataType = (FieldDataTypeEnum)i.DataType;
                    // Only Lookup and Link fields have their values saved; no other template
                    // change is written on this path.
                    if (dataType == FieldDataTypeEnum.Lookup || dataType == FieldDataTypeEnum.Link)
                    {
                        Modal.SaveFieldLookupValues(delegateID, i, template.TemplateID, null, null);
                    }
                });
            }
            else
            {
                // The denial is logged with the principal ID and role before the SecurityException
                // reaches the caller.
                Log.ServerLog.Debug("SaveTemplate PrincipalID: " + delegateID + ", Role: " + principal.Role + " don't have permission to edit templates");
                throw new SecurityException("You don't have permission to edit templates");
            }

            // Reloads by the ID the template carries after the save step, so the returned dataset
            // shows stored data, not the in-memory merge.
            template = Modal.GetTemplate(delegateID, template.TemplateID, false);
            templateDataset = FullTemplateTOTemplateDatasetConverter.ToTemplateDataset(template, delegateID);
            return templateDataset;
        }

        /// <summary>
        /// Splits preview and notification attachments into four lists by type and by whether Url
        /// equals "he-IL"; any other Url, null included, goes to the en-US list. Other attachment
        /// types are ignored. Stored rows of both kinds are deleted first and each non-empty list
        /// is then re-added with its kind and locale label, so the stored set is replaced rather
        /// than extended.
        /// </summary>
        private void AddSpecialFiles(long delegateID, FullTemplate fullTemplate)
        {
            List<TemplateAttachment> attacments = fullTemplate.TemplateAttachments;
            List<TemplateAttachment> notificationH = new List<TemplateAttachment>();
            List<TemplateAttachment> notificationE = new List<TemplateAttachment>();
            List<TemplateAttachment> previewH = new List<TemplateAttachment>();
            List<TemplateAttachment> previewE = new List<TemplateAttachment>();
            long templateID = fullTemplate.TemplateID;
            attacments.Where(X => X.AttachType == AttachmentTypeEnum.PreviewAttachment || X.AttachType == AttachmentTypeEnum.NotificationAttachment).ToList().ForEach(i =>
            {
                if (i.AttachType == AttachmentTypeEnum.PreviewAttachment)
                {
                    if (i.Url == "he-IL")
                    {
                        previewH.Add(i);
                    }
                    else
                    {
                        previewE.Add(i);
                    }
                }
                if (i.AttachType == AttachmentTypeEnum.NotificationAttachment)
                {
                    if (i.Url == "he-IL")
                    {
                        notificationH.Add(i);
                    }
                    else
                    {
                        notificationE.Add(i);
                    }
                }
            });

            if (fullTemplate != null)
            {
                var db = GetDB(false);
                // When every list is empty, the template is left with no preview or notification
                // attachments.
                db.DeleteWhere<ABPreviewAttachment>("TemplateID = @TemplateID", new { TemplateID = templateID });
                db.DeleteWhere<ABNotificationAttachment>("TemplateID = @TemplateID", new { TemplateID = templateID });
            }
            if (fullTemplate != null)
            {
                if (notificationH.Count > 0) Modal.AddAttachmentsInner(delegateID, fullTemplate.TemplateID, notificationH, "notification", "he-IL");
                if (notificationE.Count > 0) Modal.AddAttachmentsInner(delegateID, fullTemplate.TemplateID, notificationE, "notification", "en-US");
                if (previewH.Count > 0) Modal.AddAttachmentsInner(delegateID, fullTemplate.TemplateID, previewH, "preview", "he-IL");
                if (previewE.Count > 0) Modal.AddAttachmentsInner(delegateID, fullTemplate.TemplateID, previewE, "preview", "en-US");
            }
        }

        /// <summary>
        /// Passes the template to the FullTemplate SaveTemplateInner and returns what it returns.
        /// </summary>
        public FullTemplate SaveTemplate(long delegateID, FullTemplate template)
        {
            EntityEvent evnt = template.TemplateID < 1 ? EntityEvent.PreAdd : EntityEvent.PreEdit;
            template = SaveTemplateInner(delegateID, template);
            return template;
        }


        private bool IsTemplateExists(FullTemplate template)
        {
            var db = GetDB(false);
            // Rows with the template's own ID are excluded, so an existing template can be saved
            // again under its current name. A new template with ID 0 is checked against every
            // template with a nonzero ID.
            List<ABTemplate> list = db.FetchWhere<ABTemplate>(i => i.Name == template.Name && i.TemplateID != template.TemplateID);
            return list.Count > 0;
        }

        private void ValidateWorkflow(FullTemplate template)
        {
            // A WfField of zero or less means the template has no workflow, and nothing is
            // checked.
            if (template.Workflow.WfField <= 0)
            {
                return;
            }
            //validate steps
            var dublicateSteps =
                  (from x in template.Workflow.Steps
                   group x by x.ValueId
                      into g
                   where g.Count() > 1
                   select g).FirstOrDefault();
            // Steps are grouped by ValueId and any group of two or more fails; for example
            // ValueIds 3, 5, 3 give a group 3 of count 2 and throw.
            if (dublicateSteps != null)
            {
                Log.ServerLog.Debug("duplicate StepId In workflow template: " + template.TemplateID);
                throw new LogicException(SelraNia.Server.Common.Resources.Strings.ErrorDuplicateStepIdInWorkflow, ServerErrorCodes.DataIntegrityException);
            }
            //validate field
            var WfField = template.Fields.FirstOrDefault(x => x.FieldID == template.Workflow.WfField);
            // The workflow field must be one of the template's own fields, matched by FieldID.
            if (WfField == null && template.Workflow.WfField != -1 && template.Workflow.WfField != 0)
            {
                Log.ServerLog.Debug("workflow Field not in Fields  template: " + template.TemplateID);
                throw new LogicException(SelraNia.Server.Common.Resources.Strings.ErrorWorkflowFieldNotInFields, ServerErrorCodes.DataIntegrityException);
            }
            //validate steps lookup ids
           var missingStepIds =   template.Workflow.Steps.Where(p => !WfField.LookupValues.Any(p2 => p2.ID == p.ValueId));
            // Every step's ValueId must match the ID of one of that field's lookup values, or the
            // save is rejected.
            if (missingStepIds.Count() > 0)
            {
                Log.ServerLog.Debug("workflow stepId Not In LookupValues template: " + template.TemplateID);
                throw new LogicException(SelraNia.Server.Common.Resources.Strings.ErrorIdsWorkflowNotInfieldLookupValues, ServerErrorCodes.DataIntegrityException);
            }
            // A workflow with a field but no steps is rejected; this runs after the duplicate,
            // field and lookup checks.
            if (template.Workflow.WfField > 0 && template.Workflow.Steps.Count == 0)
            {
                Log.ServerLog.Debug("Missing steps in workflow template: " + template.TemplateID);
                throw new LogicException(SelraNia.Server.Common.Resources.Strings.ErrorMissingStepsInWorkflow, ServerErrorCodes.DataIntegrityException);
            }
            Log.ServerLog.Debug("ValidateWorkflow on save template: "+ template.TemplateID);
        }
        #endregion


    }
}
