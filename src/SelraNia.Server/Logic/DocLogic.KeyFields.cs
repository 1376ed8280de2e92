/*
 * Server-side document logic that fills, stamps and links custom fields, sub-documents and
 * activities. Thin public entry points log and hand key-field, numerator-bookmark and
 * calendar-reference lookups to DocCommands. The private helpers read a document from DocCache,
 * change values in the CustomFieldStruct array from GetCustomFieldValues and write it back with
 * SetCustomFieldValues. Many of them swap the thread's CommonSessionInfo to a session built for
 * the document's From user and then put the caller's session back. Other helpers turn a
 * CDocDataSet into TaskDetails, link child rows to their parent and record the matching
 * activities.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using SelraNia.Common.Config;
using SelraNia.Common.Entities;
using SelraNia.Common.Entities.Objects;
using SelraNia.Common.Helpers;
using SelraNia.Common.Logging;
using SelraNia.Common.Types;
using SelraNia.Common.Validation.Document;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Templates;
using SelraNia.Shared.Web.Common.Helpers;
using SelraNia.Common.DataSets;
using SelraNia.Common.ClientDataSets;
using SelraNia.Server.Data;
using SelraNia.Common.Validation;
using SelraNia.Common.API;
using Template = SelraNia.Common.Entities.Template;
using CalendarReferenceItem = SelraNia.Common.Entities.Objects.Appointment.CalendarReferenceItem;
using User = SelraNia.Common.Entities.User;
using Field = SelraNia.Common.Entities.Field;

namespace SelraNia.Server.Logic
{
    public partial class DocLogic : StandAloneLogic, IDocLogic
    {
        private string GetStringValue(CDocDataSet.CustomFieldsRow row)
        {
            // For every data type except Users the stored string is returned unchanged.
            string val = row.StringValue;
            if (row.FieldDataType == (int)FieldDataTypeEnum.Users)
            {
                // A Users value is a comma list in which each entry may be an entity ID or an
                // email. Any non-numeric, non-empty entry is looked up as an email and replaced by
                // the principal's EntityID. Entries that are empty, already numeric or not found
                // stay as they are, so the result keeps the same number of entries.
                string[] ids = row.StringValue.Split(',');
                for (int i = 0; i < ids.Length; i++)
                {
                    long id;
                    if (!string.IsNullOrEmpty(ids[i]) && !long.TryParse(ids[i], out id))
                    {
                        var rec = GlobalSettings.Logic.PrincipalLogic.PrincipalByEmail(ids[i], false);
                        if (rec != null)
                        {
                            ids[i] = rec.EntityID.ToString();
                        }
                    }
                }
                // Joining on the same separator keeps the entry order. For example, an ID followed
                // by an email that resolves gives back two IDs in the same positions.
                val = string.Join(",", ids);
            }

            return val;
        }
        private object GetNullableBoolValue(TriStateBool val)
        {
            // TriStateBool.Null maps to null and True maps to true. Every other value, including
            // any added later to the enum, falls through to false.
            switch (val)
            {
                case TriStateBool.Null: return null;
                case TriStateBool.True: return true;
            }
            return false;
        }

        #region ABFTree Methods

        public List<LimitedDoc> GetDocsByKeyField(long accountID, long docID, long typeID, long fieldID, string value, long lastXDays)
        {
            Log.ServerLog.Debug(string.Format("Entered GetDocsByKeyField accountID: {0}, docID: {1}, fieldID: {2}, value: {3}, lastXDays: {4}", accountID, docID, fieldID, value, lastXDays));
            // Only logs the arguments and forwards them; any filtering by type, field, value or
            // day window happens in DocCommands. typeID is passed on but is not written to the log
            // line.
            return DocCommands.GetDocsByKeyField(accountID, docID, typeID, fieldID, value, lastXDays);
        }

        #endregion ABFTree Methods

        #region Calendar Document Reference Methods
        public List<CalendarReferenceItem> GetDocsByCalendarReference(long accountID, string calendarReference)
        {
            Log.ServerLog.Debug(string.Format("Entered GetDocsByCalendarReference accountID: {0}, calendarReference: {1}", accountID, calendarReference));
            return DocCommands.GetDocsByCalendarReference(accountID, calendarReference);
        }
        public List<CalendarReferenceItem> GetDocsCalendarReferenceByUserID(long accountID)
        {
            Log.ServerLog.Debug(string.Format("Entered GetDocsCalendarReferenceByUserID accountID: {0}", accountID));
            return DocCommands.GetDocsCalendarReferenceByUserID(accountID);
        }

        #endregion Calendar Document Reference Methods

        #region Key Fields
        #region Populate
        public static List<CustomFieldExStruct> GetDocsByKeyFields(long taskID, TaskDetails details)
        {
            Log.ServerLog.Debug(string.Format("Entered GetDocsByKeyFields task ID: {0}", taskID));
            // Static, so it can run without a DocLogic instance; the result depends only on the
            // task ID and details handed to DocCommands.
            return DocCommands.GetDocsByKeyFields(taskID, details);
        }

        #region Numerator
        public void FixNumeratorParentDocIDBookmark(long delegateID, long parentID, long childID, long childTemplateID)
        {
            Log.GetLog().Debug("Entering FixNumeratorParentDocIDBookmark, delegateID: " + delegateID + " parentID: " + parentID + " childID: " + childID + " childTemplateID: " + childTemplateID);
            // Zero or a negative template ID means there is no child template, so no numerator
            // bookmark is touched.
            if (childTemplateID > 0)
            {
                FullTemplate template = TemplateModal.Modal.GetTemplate(delegateID, childTemplateID);
                if (template != null)
                {
                    // Each numerator field of the child's template gets its bookmark pointed at
                    // the parent. A failure on one field is logged and the loop goes on with the
                    // next, so one bad field does not stop the others.
                    foreach (var field in template.Numerators)
                    {
                        try
                        {
                            DocCommands.UpdateNumeratorParentDocIDBookmark(field.FieldID, childID, parentID);
                        }
                        catch (Exception) { Log.GetLog().Error("Error updating numerator parentDocID bookmark fieldID " + field.FieldID); }
                    }
                }
            }
            Log.GetLog().Debug("Exiting FixNumeratorParentDocIDBookmark");
        }

        #endregion Numerator


        /// <summary>
        /// Moves future recipients onto the document's recipient list one at a time: each call adds
        /// at most one new recipient and consumes the entries up to and including it.
        /// </summary>
        private void SetFutureRecipient(long docID)
        {
            Log.GetLog().Debug(string.Format("Entering SetFutureRecipient, docID: {0}", docID));
            Doc doc = DocCache.GetDoc(docID);
            if (doc.CustomTemplateID > 0)
            {                
                // The field that holds the pending recipient list comes from server settings, with
                // -1 when the setting is missing.
                long futureRecipentsFieldID = GlobalSettings.ServerSettings["SelraNia.Server"].AsLong("FutureRecipientsFieldID", -1);                
                bool bUpdated = false;
                // old is the caller's session; every path below that switches to local is meant to
                // set old back afterwards.
                CommonSessionInfo old = CommonSessionInfo.GetThreadSession();
                CommonSessionInfo local = new CommonSessionInfo(doc.From, 0, true);
                CustomFieldStruct[] customFields = GetCustomFieldValues(doc);
                if (doc.DocCustomFields != null && customFields != null)
                {
                    // Slot 0 holds the future-recipients field once it is rewritten and slot 1
                    // holds the department field if the document has one. Both are later saved
                    // together.
                    CustomFieldStruct[] updatedCustomFieldValues = new CustomFieldStruct[2];
                    long departmentFieldID = DashboardModal.Modal.DepartmentFieldID();
                    for (int i = 0; i < customFields.Length; i++)
                    {                        
                        if (customFields[i].FieldID == departmentFieldID)
                        {
                            updatedCustomFieldValues[1] = customFields[i];
                        }

                        if (customFields[i].FieldID == futureRecipentsFieldID)
                        {
                            // The stored value is read from the document's shared (user 0) custom
                            // field, not from the customFields array entry, and the rewritten list
                            // is then written into the array entry.
                            DocCustomField futureRecipientsCustomField = doc.DocCustomFieldForUserAndField(0, futureRecipentsFieldID);
                            if (futureRecipientsCustomField != null)
                            {
                                string futureRecipientsStringValue = futureRecipientsCustomField.StringValue;
                                if (!string.IsNullOrEmpty(futureRecipientsStringValue))
                                {
                                    bUpdated = true;
                                    List<string> futureRecipients = futureRecipientsStringValue.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries).ToList();
                                    if (futureRecipients.Count > 0)
                                    {
                                        int x = 0;
                                        // Entries that are not numbers, that are already
                                        // recipients, or whose add throws a LogicException are
                                        // skipped by moving x on. The first entry that is added
                                        // successfully stops the loop with x still pointing at it.
                                        while (x < futureRecipients.Count)
                                        {
                                            long longvalue = -1;
                                            if (long.TryParse(futureRecipients[x], out longvalue))
                                            {
                                                try
                                                {                                                                                                       
                                                    Log.GetLog().Debug(string.Format("Trying to add user {0} to doc {1}", longvalue, docID));
                                                    if (doc.DocUsers(DocRightsEnum.Recipient).Contains(longvalue))
                                                    {
                                                        Log.GetLog().Debug("User " + longvalue + " already exists in doc's recipient");
                                                        x++;
                                                    }
                                                    else
                                                    {                                                                                                                 
                                                        // AddUsers runs under the document sender's session
                                                        // and the caller's session is set back straight
                                                        // after.
                                                        CommonSessionInfo.SetThreadSession(local);
                                                        AddUsers(docID, new long[1] { longvalue }, DocRightsEnum.Recipient, true, true, true);
                                                        CommonSessionInfo.SetThreadSession(old);
                                                        break;
                                                    }
                                                }
                                                catch (LogicException ex)
                                                {
                                                    Log.GetLog().Error(string.Format("Logic Error While adding user {0} to doc {1}", longvalue, docID), ex);
                                                    x++;
                                                    CommonSessionInfo.SetThreadSession(old);                                                    
                                                }
                                            }
                                            else x++;
                                        }

                                        // Drops every entry up to and including index x. For
                                        // example, with "5,7,9" where 5 is already a recipient and
                                        // 7 is added, x is 1, so "9" remains. If 9 were the one
                                        // added, x is 2 and 3 < 3 fails, leaving an empty string.
                                        // If no entry was added, x equals Count and the field is
                                        // also emptied.
                                        if (x + 1 < futureRecipients.Count)
                                        {
                                            futureRecipients.RemoveRange(0, x + 1);
                                            customFields[i].StringValue = string.Join(",", futureRecipients);
                                        }
                                        else customFields[i].StringValue = string.Empty;
                                        updatedCustomFieldValues[0] = customFields[i];                                  
                                    }
                                }
                            }
                        }
                    }

                    // bUpdated is set as soon as a non-empty future-recipients value is found,
                    // even if no user was added, so the consumed list is still saved.
                    if (bUpdated)
                    {
                        try
                        {
                            Log.GetLog().Debug(string.Format("updating doc {0}", docID));
                            CommonSessionInfo.SetThreadSession(local);
                            #region Update DepartmentCustomField if needed 
                            // When the document has a department field,
                            // UpdateDepartmentFieldCustomField runs first against the freshly read
                            // entity's recipients, including any user just added. Then both slots
                            // are saved in one call.
                            if (updatedCustomFieldValues[1] != null)
                            {
                                FullTemplate template = TemplateModal.Modal.GetCachedTemplate(local.AccountID, doc.CustomTemplateID);
                                Doc docEntity = GetValidEntity(docID);
                                UpdateDepartmentFieldCustomField(docID, local.AccountID, departmentFieldID, template, updatedCustomFieldValues[1], customFields, 0, docEntity.DocUsers(DocRightsEnum.Recipient), null, doc);
                                SetCustomFieldValues(docID, updatedCustomFieldValues);
                            }
                            #endregion Update DepartmentCustomField if needed 
                            #region Update FutureRecipients
                            else 
                            {
                                // With no department field, only the rewritten future-recipients
                                // value is saved.
                                CustomFieldStruct[] futureRecipientsCustomFields = new CustomFieldStruct[1];
                                futureRecipientsCustomFields[0] = updatedCustomFieldValues[0];
                                SetCustomFieldValues(docID, futureRecipientsCustomFields);
                            }
                            #endregion Update FutureRecipient
                            CommonSessionInfo.SetThreadSession(old);
                        }
                        catch (Exception ex)
                        {
                            Log.GetLog().Error(string.Format("updating doc {0} failed!", docID), ex);
                            CommonSessionInfo.SetThreadSession(old);
                        }
                    }
                }
            }
            Log.GetLog().Debug("Exiting SetFutureRecipient");
        }

        /// <summary>
        /// Stamps the current local time into each approval document's approval-date field, as
        /// configured by its template.
        /// </summary>
        private void SetApprovalProcessDate(List<long> docIDs)
        {
            Log.GetLog().Debug(string.Format("Entering SetApprovalProcessDate, docIDs: {0}", string.Join(",", docIDs)));
            // The caller's session is captured once and set back only after all documents are
            // processed. Each qualifying document switches the thread to a session for its own
            // From user.
            CommonSessionInfo old = CommonSessionInfo.GetThreadSession();
            foreach (long docID in docIDs)
            {
                bool bUpdated = false;
                Doc doc = DocCache.GetDoc(docID);
                // Documents that are missing, not of the Approval type, or without a custom
                // template are skipped without changing the session.
                if (doc != null && doc.DocType == DocTypeEnum.Approval && doc.CustomTemplateID > 0)
                {
                    CommonSessionInfo local = new CommonSessionInfo(doc.From, 0, true);
                    CustomFieldStruct[] customFields = null;
                    try
                    {
                        CommonSessionInfo.SetThreadSession(local);
                    }
                    catch (Exception ex)
                    {
                        Log.GetLog().Error(string.Format("SetApprovalProcessDate set Session failed!", docID), ex);
                        CommonSessionInfo.SetThreadSession(old);
                    }
                    FullTemplate template = TemplateModal.Modal.GetTemplate(doc.From, doc.CustomTemplateID);
                    // The template must allow an approval process; its ApprovalDateFieldID says
                    // which custom field gets the date.
                    if (template != null && template.ApprovalProcess != null && template.ApprovalProcess.ApprovalProcessAllowed)
                    {
                        long ApprovalDateFieldID = template.ApprovalProcess.ApprovalDateFieldID;
                        customFields = GetCustomFieldValues(doc);
                        if (customFields != null)
                        {
                            // Only the first entry with that field ID is stamped. The whole array
                            // is then saved, so the document's other field values are written back
                            // as they were read.
                            for (int i = 0; i < customFields.Length; i++)
                            {
                                if (customFields[i].FieldID == ApprovalDateFieldID)
                                {
                                    bUpdated = true;
                                    customFields[i].DateValue = DateTime.Now;
                                    break;
                                }
                            }
                        }
                        if (bUpdated)
                        {
                            try
                            {
                                Log.GetLog().Debug(string.Format("updating doc {0}", docID));
                                SetCustomFieldValues(docID, customFields);
                            }
                            catch (Exception ex)
                            {
                                Log.GetLog().Error(string.Format("updating doc {0} failed!", docID), ex);
                            }
                        }
                    }
                }
            }
            CommonSessionInfo.SetThreadSession(old);
            Log.GetLog().Debug("Exiting SetApprovalProcessDate");
        }

        /// <summary>
        /// Same stamping pattern as SetApprovalProcessDate, but for every listed document, and the
        /// field ID comes from server settings (default -1) rather than from a template.
        /// </summary>
        private void SetLastCompletionDate(List<long> docIDs)
        {
            Log.GetLog().Debug(string.Format("Entering SetLastCompletionDate, docIDs: {0}", string.Join(",", docIDs)));
            long lastCompletionDateField = GlobalSettings.ServerSettings["SelraNia.Server"].AsLong("LastCompletionDateFieldID", -1);
            foreach (long docID in docIDs)
            {
                bool bUpdated = false;
                Doc doc = DocCache.GetDoc(docID);
                // Here the session is captured and set back per document, around the read and
                // around the write separately.
                CommonSessionInfo old = CommonSessionInfo.GetThreadSession();
                CommonSessionInfo local = new CommonSessionInfo(doc.From, 0, true);
                CustomFieldStruct[] customFields = null;
                try
                {
                    CommonSessionInfo.SetThreadSession(local);
                    customFields = GetCustomFieldValues(doc);
                    CommonSessionInfo.SetThreadSession(old);
                }
                catch (Exception ex)
                {
                    Log.GetLog().Error(string.Format("SetLastCompletionDate failed!", docID), ex);
                    CommonSessionInfo.SetThreadSession(old);
                }
                // If reading the values failed, customFields stays null and the document is
                // skipped.
                if (customFields != null)
                {
                    for (int i = 0; i < customFields.Length; i++)
                    {
                        if (customFields[i].FieldID == lastCompletionDateField)
                        {
                            bUpdated = true;
                            customFields[i].DateValue = DateTime.Now;
                            break;
                        }
                    }
                }
                if (bUpdated)
                {
                    try
                    {
                        Log.GetLog().Debug(string.Format("updating doc {0}", docID));
                        CommonSessionInfo.SetThreadSession(local);
                        SetCustomFieldValues(docID, customFields);
                        CommonSessionInfo.SetThreadSession(old);
                    }
                    catch (Exception ex)
                    {
                        Log.GetLog().Error(string.Format("updating doc {0} failed!", docID), ex);
                        CommonSessionInfo.SetThreadSession(old);
                    }
                }
            }
            Log.GetLog().Debug("Exiting SetLastCompletionDate");
        }
        #endregion Populate
        #endregion Key Fields

        /// <summary>
        /// Turns the first Docs row of the data set into TaskDetails and replaces null columns with
        /// defaults. The out flag reports whether any parent row matches the DocType filter below.
        /// </summary>
        private TaskDetails CreateTaskDetailsFromDS(CDocDataSet ds, out bool skipOriginatorChangeCheck)
        {
            TaskDetails res = new TaskDetails();

            // Row 0 is the document being saved; CreateSubdocs also treats the rows after it as
            // children.
            CDocDataSet.DocsRow doc = ds.Docs[0];

            res.CcRecipients = GetPrivilegedUsers(ds, DocRightsEnum.CC);

            res.DatePlannedComplete = doc.IsDueDateNull() ? Entity.NULL_DATE : doc.DueDate;
            res.DateStart = doc.IsStartDateNull() ? Entity.NULL_DATE : doc.StartDate;
            res.DelegatePrivacy = (DelegatePrivacyFlags)(doc.IsDelegatePrivacyNull() ? 0 : doc.DelegatePrivacy);
            res.DescriptionHtml = doc.IsDescriptionHTMLNull() ? null : HtmlHelper.DecodeHtml(doc.DescriptionHTML);
            res.DescriptionText = doc.IsDescriptionTextNull() ? null : doc.DescriptionText;
            res.DocParentIDs = GetDocParentIDs(ds);
            res.Flags = Validator.GetDocFlags(doc);
            // A null folder falls back to folder 100.
            res.FolderID = doc.IsFolderIDNull() ? 100 : doc.FolderID;
            // From is 0 when the sender is unset or is the current session's account. A non-zero
            // value is kept only for a different sender.
            res.From = doc.IsFromUserNull() || doc.FromUser == CommonSessionInfo.GetThreadSession().AccountID ? 0 : doc.FromUser;
            res.HideFromAncestors = !doc.IsHideFromAncestorsNull() && doc.HideFromAncestors;
            res.HideFromParentRecipient = !doc.IsHideFromParentRecipientsNull() && doc.HideFromParentRecipients;
            res.MailOptionsKeys = doc.IsMailOptionKeyNull() ? SendMailEnum.Keys : (SendMailEnum)ds.PrimaryDoc.MailOptionKey;
            // The three notify flags default to true when their column is null and otherwise take
            // the stored value.
            res.NotifyClosed = doc.IsNotifyClosedNull() || doc.NotifyClosed;
            res.NotifyClosedByOtherRecipient = doc.IsNotifyClosedByRecipientsNull() || doc.NotifyClosedByRecipients;
            res.NotifyModified = doc.IsNotifyModifiedNull() || doc.NotifyModified;
            res.NotifyTypes = doc.IsNotifyTypesNull() ? null : doc.NotifyTypes;
            res.Priority = doc.IsPriorityNull() ? PriorityEnum.Normal : (PriorityEnum)doc.Priority;
            res.Reference = doc.IsReferenceNull() ? null : doc.Reference;
            // A null status also counts as a draft.
            res.SaveAsDraft = doc.IsStatusNull() || doc.Status == (int)DocStatusEnum.NotPublished;
            res.Subject = doc.IsSubjectNull() ? null : doc.Subject;
            res.TemplateID = doc.IsCustomTemplateIDNull() ? 0 : doc.CustomTemplateID;
            // Drafts, and data sets split per document, get every user with Recipient rights.
            // Otherwise the only recipient is the row's FromUser.
            res.ToRecipients = res.SaveAsDraft || ds.SplitToRecipients == SplitItem.Document ? GetPrivilegedUsers(ds, DocRightsEnum.Recipient) : new long[] { doc.FromUser };
            // Both reminder dates are turned to UTC; null columns become Entity.NULL_DATE.
            res.ReminderForMe = doc.IsInitiatorReminderNull() ? Entity.NULL_DATE : doc.InitiatorReminder.ToUniversalTime();
            res.ReminderForRecipients = doc.IsUserReminderNull() ? Entity.NULL_DATE : doc.UserReminder.ToUniversalTime();
            res.ParentReferences = GetDocParentReferences(ds);
            // Reading the schedule columns can throw. In that case both values are reset to their
            // empty defaults and the task is still built, with only an error logged.
            try
            {
                res.ScheduledTo = doc.IsScheduledToNull() ? Entity.NULL_DATE : doc.ScheduledTo.ToUniversalTime();
                res.CalendarReference = doc.IsCalendarReferenceNull() ? string.Empty : doc.CalendarReference;
            }
            catch (Exception)
            {
                res.ScheduledTo = Entity.NULL_DATE;
                res.CalendarReference = string.Empty;
                Log.GetLog().Error("Failed to set scheduled date for new task " + res.Subject);
            }

            // skipOriginatorChangeCheck is true when at least one parent row has DocType 2 in the
            // filter expression.
            DataRow[] approvalParents = ds.DocParents.Select("DocType=2");
            skipOriginatorChangeCheck = approvalParents.Length > 0;
            return res;
        }

        /// <summary>
        /// Adds one custom-field record to the document for each enabled field the template marks
        /// for Creator or Common use.
        /// </summary>
        protected void AddCreatorCustomFields(Template template, long docID, long creatorID)
        {
            foreach (TemplateField field in template.Fields)
            {
                if (field.Enabled &&
                    (field.Usage == FieldUsageEnum.Creator || field.Usage == FieldUsageEnum.Common))
                {
                    Field fieldEntity = FieldCache.GetField(field.FieldID);

                    // Fields whose Extra text starts with "ABSeperator" get no record.
                    if (fieldEntity.Extra.StartsWith("ABSeperator")) continue;

                    // Inside this branch Usage is always Creator or Common, so the ternary yields
                    // 0 and creatorID is not used.
                    long userID = field.Usage == FieldUsageEnum.Creator || field.Usage == FieldUsageEnum.Common ? 0 : creatorID;

                    DocCommands.AddCustomField(userID, fieldEntity, docID,template);
                }
            }
        }

        /// <summary>
        /// For each recipient, adds the template's enabled Verifier and Recepient fields that the
        /// document does not already hold for that user, after applying the template default.
        /// </summary>
        protected void AddRecipientsCustomFields(Template template, long docID, long[] recipientIDs)
        {
            // The document is read once before the loops, so the existence check sees the fields
            // present at that moment.
            Doc doc = DocCache.GetDoc(docID);
            foreach (long recipientID in recipientIDs)
            {
                foreach (TemplateField field in template.Fields)
                {
                    Field fieldEntity = FieldCache.GetField(field.FieldID);

                    if (field.Enabled && (field.Usage == FieldUsageEnum.Verifier || field.Usage == FieldUsageEnum.Recepient))
                    {
                        if (doc.DocCustomFieldForUserAndField(recipientID, fieldEntity.EntityID) == null)
                        {
                            // The Field object from FieldCache is changed in place before it is
                            // passed to AddCustomField.
                            SetFieldDefaultValue(template, fieldEntity);
                            DocCommands.AddCustomField(recipientID, fieldEntity, doc.EntityID, template);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Applies the first template default whose FieldID is -1 and whose CustomFieldID equals
        /// this field's entity ID, then stops.
        /// </summary>
        private static void SetFieldDefaultValue(Template template, Field field)
        {
            long longValue;
            float floatValue;

            foreach (TemplateFieldDefaults defaults in template.FieldsDefaults)
            {
                if (defaults.FieldID != -1 || defaults.CustomFieldID != field.EntityID)
                    continue;

                // Each data type writes its default under its own property group. YesNo and Float
                // are written only if the text parses as a long or float, and the method returns
                // even when parsing fails. Types with no case here get no default.
                switch (field.DataType)
                {
                    case FieldDataTypeEnum.Text:
                        field.SetProperty("AB_Text", "AB_Text_DefaultValue", defaults.Value);
                        break;
                    case FieldDataTypeEnum.Users:
                        field.SetProperty("AB_User", "AB_Text_DefaultValue", defaults.Value);
                        break;
                    case FieldDataTypeEnum.YesNo:
                        if (long.TryParse(defaults.Value, out longValue))
                            field.SetProperty("AB_Bool", "AB_Bool_DefaultValue", longValue);
                        break;
                    case FieldDataTypeEnum.Float:
                        if (float.TryParse(defaults.Value, out floatValue))
                            field.SetProperty("AB_Numeric", "AB_Numeric_DefaultValue", floatValue);
                        break;
                    case FieldDataTypeEnum.Date:
                        field.SetProperty("AB_Date", "AB_Date_DefaultValue", defaults.Value);
                        break;
                    case FieldDataTypeEnum.MultiLookup:
                        field.SetProperty("AB_MultiLookup", "AB_Text_DefaultValue", defaults.Value);
                        break;
                }
                return;
            }
        }

        /// <summary>
        /// Links the data set's child rows (index 1 onward) to the document in row 0. A data set
        /// with only the parent row does nothing.
        /// </summary>
        void CreateSubdocs(CDocDataSet ds, bool addParentActivity, bool addChildActivity)
        {
            if (ds == null || ds.Docs.Count <= 1)
                return;

            long parentID = ds.Docs[0].DocID;
            // A negative ID marks a document that has no stored ID in this data set, so the parent
            // is looked up by its Reference. If that finds nothing, the negative ID is passed on.
            if (parentID < 0)
            {
                EntityIDDataSet result = DocIDsByReferences(new string[] { ds.Docs[0].Reference });
                if (result != null && result.IDS.Count > 0)
                    parentID = result.IDS[0].EntityID;
            }

            List<string> references = new List<string>();
            for (int i = 1; i < ds.Docs.Count; i++)
            {
                CDocDataSet.DocsRow child = ds.Docs[i];
                // Deleted rows are skipped before any column is read; reading the current value of
                // a deleted DataRow throws.
                if (child.RowState == DataRowState.Deleted)
                    continue;
                // Children with negative IDs are collected by Reference, skipping empty references
                // and duplicates, so each is resolved once. Children with positive IDs are
                // attached at once, and an ID of 0 is ignored.
                if (child.DocID < 0)
                {
                    if (!string.IsNullOrEmpty(child.Reference) && !references.Contains(child.Reference))
                        references.Add(child.Reference);
                }
                else
                    if (child.DocID > 0)
                        AddToParent(parentID, child.DocID, true, false, addParentActivity, true, true);
            }

            if (references.Count > 0)
            {
                // Children found by reference are attached with the caller's addChildActivity flag
                // and false as the last argument, whereas directly attached children always pass
                // true for both.
                EntityIDDataSet childIDs = DocIDsByReferences(references.ToArray());
                for (int i = 0; i < childIDs.IDS.Count; i++)
                {
                    AddToParent(parentID, childIDs.IDS[i].EntityID, true, false, addParentActivity, addChildActivity, false);
                }
            }
        }

        /// <summary>
        /// Reverses GetStringValue: each numeric entry whose principal is found becomes that
        /// principal's PrincipalName. Non-numeric or unknown entries are kept as they are.
        /// </summary>
        string ConvertIDsToEmails(string csv)
        {
            string[] parts = csv.Split(',');

            long id;
            for (int i = 0; i < parts.Length; i++)
            {
                if (long.TryParse(parts[i], out id))
                {
                    Principal p = PrincipalCache.GetPrincipal(id);
                    if (p != null)
                        parts[i] = p.PrincipalName;
                }
            }

            return string.Join(",", parts);
        }

        /// <summary>
        /// Convenience overload that records both the parent and the child activity.
        /// </summary>
        public void AddSubitemActivity(Doc parent, Doc child, bool remove)
        {
            AddSubitemActivity(parent, child, remove, true, true);
        }

        public void AddSubitemActivity(Doc parent, Doc child, bool remove, bool addParentActivity, bool addChildActivity)
        {
            long parentActivityID, childActivityID;
            AddSubitemActivity(parent, child, remove, addParentActivity, addChildActivity, out parentActivityID, out childActivityID);
        }

        /// <summary>
        /// Convenience overload that records both activities and also returns their IDs.
        /// </summary>
        void AddSubitemActivity(Doc parent, Doc child, bool remove, out long parentActivityID, out long childActivityID)
        {
            AddSubitemActivity(parent, child, remove, true, true, out parentActivityID, out childActivityID);
        }

        /// <summary>
        /// Records the "added to" or "removed from" activity pair for a parent and child link. Both
        /// the activity type and the params XML point at the other document.
        /// </summary>
        void AddSubitemActivity(Doc parent, Doc child, bool remove, bool addParentActivity, bool addChildActivity, out long parentActivityID, out long childActivityID)
        {
            CommonSessionInfo session = CommonSessionInfo.GetThreadSession();
            ActivityTypeEnum parentActivityType, childActivityType;
            string parentActivityParams = "", childActivityParams = "";

            // Only Discussion, SurveyReceipt and Approval children have activity types. Any other
            // type maps to NoActivity, so nothing is recorded.
            switch (child.DocType)
            {
                case DocTypeEnum.Discussion:
                    parentActivityType = remove ? ActivityTypeEnum.RemoveDiscussionFromTask : ActivityTypeEnum.AddDiscussionToTask;
                    childActivityType = remove ? ActivityTypeEnum.SubTaskRemovedFromDiscussion : ActivityTypeEnum.SubTaskAddedToDiscussion;
                    break;
                case DocTypeEnum.SurveyReceipt:
                    parentActivityType = remove ? ActivityTypeEnum.RemoveSurveyReceiptFromTask : ActivityTypeEnum.AddSurveyReceiptToTask;
                    childActivityType = remove ? ActivityTypeEnum.SubTaskRemovedFromSurveyReceipt : ActivityTypeEnum.SubTaskAddedToSurveyReceipt;
                    break;
                case DocTypeEnum.Approval:
                    parentActivityType = remove ? ActivityTypeEnum.RemoveApprovalFromTask : ActivityTypeEnum.AddApprovalToTask;
                    childActivityType = remove ? ActivityTypeEnum.SubTaskRemovedFromApproval : ActivityTypeEnum.SubTaskAddedToApproval;
                    break;
                default:
                    parentActivityType = ActivityTypeEnum.NoActivity;
                    childActivityType = ActivityTypeEnum.NoActivity;
                    break;
            }

            // Both IDs stay 0 whenever the matching activity is not recorded, so callers can tell
            // which ones were added.
            parentActivityID = 0;
            childActivityID = 0;
            // A side is logged only if its flag is set and that document is not a draft. With a
            // draft child, the parent can still get its activity while the child gets none.
            if (addParentActivity && !parent.IsDraft && parentActivityType != ActivityTypeEnum.NoActivity)
            {
                parentActivityParams = Activity.CreateParamsXML(session.AccountID, parentActivityType, child.EntityID);
                parentActivityID = StandAloneCommands.AddActivity(parent.EntityID, session.AccountID, session.UserID, parentActivityType, string.Empty, string.Empty, parentActivityParams);
            }
            if (addChildActivity && !child.IsDraft && childActivityType != ActivityTypeEnum.NoActivity)
            {
                childActivityParams = Activity.CreateParamsXML(session.AccountID, childActivityType, parent.EntityID);
                childActivityID = StandAloneCommands.AddActivity(child.EntityID, session.AccountID, session.UserID, childActivityType, string.Empty, string.Empty, childActivityParams);
            }
        }

        /// <summary>
        /// Rewrites references to disabled clone users in the data set so that they point at the
        /// principal found by the clone's email with the clone suffix removed.
        /// </summary>
        void ResolveDisabledClones(CDocDataSet ds)
        {
            try
            {
                // Constraints are turned off because the replacement ID may not exist in the Users
                // table. With constraints on, a child key with no matching parent row would throw.
                // They are not turned back on here.
                ds.EnforceConstraints = false;
                if (ds == null || ds.Users.Count == 0)
                    return;

                foreach (CDocDataSet.UsersRow row in ds.Users)
                {
                    User u = PrincipalCache.GetPrincipal(row.PrincipalID) as User;
                    if (u == null || u.UserType != UserTypesEnum.CloneDisabled)
                        continue;

                    string email = u.EmailPrimary;
                    string suffix = UserLogic.GetCloneEmailSuffix(u.EntityID);
                    // Only a primary email that ends with this user's clone suffix is handled; the
                    // part before the suffix is used for the lookup.
                    if (!email.EndsWith(suffix))
                        continue;

                    email = email.Substring(0, email.Length - suffix.Length);
                    EntityIDDataSet result = PrincipalCommands.PrincipalsByEmail(email);
                    // If the stripped email matches several principals, the first ID returned is
                    // used.
                    if (result == null || result.IDS.Count <= 0)
                        continue;

                    // Every relation whose parent is Users is followed, and its first child column
                    // is rewritten wherever it holds the clone's ID.
                    foreach (DataRelation rel in ds.Relations)
                    {
                        if (rel.ParentTable != ds.Users)
                            continue;

                        DataRow[] rows = rel.ChildTable.Select(string.Format("{0}={1}", rel.ChildColumns[0].ColumnName, u.EntityID));
                        foreach (DataRow childRow in rows)
                            childRow[rel.ChildColumns[0]] = result.IDS[0].EntityID;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.ServerLog.Error("ResolveDisabledClones Error", ex);
            }
        }

        bool AreActivitiesDirty(CDocDataSet ds)
        {
            // A null data set counts as not dirty; otherwise the Activities table decides.
            if (ds == null)
                return false;
            return IsTableDirty(ds.Activities);
        }

        bool AreAttachmentsDirty(CDocDataSet ds)
        {
            // A null data set counts as not dirty; otherwise the Attachments table decides.
            if (ds == null)
                return false;
            return IsTableDirty(ds.Attachments);
        }

    }
}
