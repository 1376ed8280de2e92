/*
 * Publishes documents, and applies a client's custom field values to one document, checking who
 * may edit each field and recording what changed. Publishing logs a published activity for each
 * non-folder document and queues a Publish distribution for every document in the set.
 * SetCustomFieldValues first narrows the template's enabled fields to those the caller may edit.
 * It sorts the submitted values into ones to save, read-only ones kept only for tracking, IDs
 * needing a stored row, and disabled ones, and throws on disabled or missing required fields. It
 * then compares each value with its stored row by data type, builds parallel caption, old-value
 * and new-value lists for the activity XML, saves through DocCommands, writes track-change records
 * for tracked fields, and returns a freshly loaded document.
 */
using SelraNia.Common.Config;
using SelraNia.Common.DataSets;
using SelraNia.Common.Entities;
using SelraNia.Common.Helpers;
using SelraNia.Common.Logging;
using SelraNia.Common.Types;
using SelraNia.Server.Data;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace SelraNia.Server.Logic
{
    partial class DocLogic
    {
        /// <summary>
        /// Walks every row of the ID data set. Each non-folder document gets a published activity,
        /// and every document, folders included, gets an Open Publish distribution.
        /// </summary>
        protected void PublishDocDistribution(EntityIDDataSet publishDocs)
        {
            // The thread session supplies the account and user IDs written into each activity.
            var session = CommonSessionInfo.GetThreadSession();
            // The distribution collection is fetched once from the connection context and then
            // filled inside the loop.
            DistributionCollection distributions = ConnectionContext.GetDistributionCollection();
            for (int index = 0; index < publishDocs.IDS.Rows.Count; index++)
            {
                long docID = publishDocs.IDS[index].EntityID;
                Doc doc = DocCache.GetDoc(docID, false);
                // Folders skip the activity step but still fall through to the distribution below.
                if (doc.DocType != DocTypeEnum.Folder)
                {
                    ActivityTypeEnum activityType;
                    // Task and Project map to their own published activity types; any other
                    // non-folder type is logged as Unknown.
                    switch (doc.DocType)
                    {
                        case DocTypeEnum.Task:
                            activityType = ActivityTypeEnum.TaskPublished;
                            break;
                        case DocTypeEnum.Folder:
                            activityType = ActivityTypeEnum.FolderPublished;
                            break;
                        case DocTypeEnum.Project:
                            activityType = ActivityTypeEnum.ProjectPublished;
                            break;
                        default:
                            activityType = ActivityTypeEnum.Unknown;
                            break;
                    }
                    // The three trailing parameters are passed as empty strings, so the activity
                    // carries no extra text.
                    StandAloneCommands.AddActivity(docID, session.AccountID, session.UserID, activityType, string.Empty, string.Empty, string.Empty);
                }
                // This sits outside the type check, so it runs for every row regardless of
                // document type.
                distributions.Add(docID, DistributionEventTypeEnum.Publish, StatusEnum.Open);
            }
        }

        /// <summary>
        /// 
        /// 
        /// בפונקציה המרכזית הזו יישומי ה "אראטא" :
        /// 1. מאפשרים ומוודאים שאין שקושרים ועורכים שדות שלא אמורים לקשור ולעדכן
        /// 2. רושמים במסלול הביקורת מה השתנה
        /// 
        /// 
        /// </summary>
        /// <param name="updateReadOnlyFields">True to enable update to read-only fields (e.g. system fields such as status)</param>
        /// <param name="addActivity">Add linked activity for document and field change</param>
        /// <param name="enforceRequiredFields">If true, application throws an error when it identifies required fields that only paused properties missing for them</param>
        /// <param name="authorizedUser">Added for dispatcher properties, null - any one can set call this method, avoid check permissions.
        ///     Not null - user that already was checked for task editing premissions. Ignore permissions for only
        ///     paused properties and add activity with external user if needed
        /// </param>
        public Doc SetCustomFieldValues(long docID, CustomFieldStruct[] customFields, long[] docParentIDs, bool isNew, out HashSet<long> customFieldsToCheckAffectedCalcField, bool updateReadOnlyFields = false, bool addActivity = true, bool enforceRequiredFields = true, long? authorizedUser = 0, bool handleCalculatedFields = true, bool updateGlobalFieldData = true)
        {
            // The out parameter is assigned up front so that the early null return further down
            // leaves it definitely assigned.
            customFieldsToCheckAffectedCalcField = null;

            var session = CommonSessionInfo.GetThreadSession();
            long lastCompletionDateFieldId = GlobalSettings.ServerSettings["SelraNia.Server"].AsLong("LastCompletionDateFieldID", -1);
            // Read-only fields whose IDs are in this list are kept for change tracking even when
            // updateReadOnlyFields is false. It holds only the department field ID.
            List<long> fieldsIDsToUpdateToo = new List<long>() { DashboardModal.Modal.DepartmentFieldID() };
            // Log lines written inside this block carry the session text as wrapper text. Disposal
            // removes it when the method returns or throws.
            using (Log.GetLog().AddWrapperText(session.ToString()))
            {
                try
                {
                    // fldCaption gets one caption per field recorded as changed. It stays
                    // index-aligned with oldValsUnsorted, newValsJS and captionFieldIDs, which
                    // together feed the activity XML and the track-change loop.
                    var customDataJS = new { fldCaption = new ArrayList() };

                    Doc doc = (Doc)GetValidEntity(docID);

                    // Decides whether date comparisons and activity date strings include the time
                    // of day or only the date.
                    bool useDateTime = DashboardModal.Modal.UseDateTime(doc.CustomTemplateID);

                    var docTemp = TemplateCache.GetTemplate(doc.CustomTemplateID);
                    // Without a template there are no field definitions to check against, so the
                    // method stops with a template retrieval error.
                    if (docTemp == null)
                    {
                        throw new LogicException(string.Format(SelraNia.Shared.Resources.Messages.Errors.ErrorTemplateNotExist, doc.CustomTemplateID), ServerErrorCodes.ErrorRetrievingTemplateData);
                    }

                    // Template fields the caller's role allows them to edit; the second loop below
                    // walks only these.
                    ArrayList templateFieldsAllowedToEdit = new ArrayList();
                    // Submitted values that go on to change detection and saving. Each entry is
                    // added at most once.
                    ArrayList cfValsTemp = new ArrayList();
                    // Submitted read-only values that are not saved but are still passed along for
                    // change tracking.
                    ArrayList customFieldsValuesForStrackChanges = new ArrayList();
                    // IDs of required fields with no stored value, plus IDs of submitted fields
                    // that have no stored row yet. The whole list is handed to DocCommands as
                    // tFldIDs.
                    ArrayList fieldsIDsRequiredAndNotExist = new ArrayList();
                    // IDs of disabled fields that the client sent and that have no stored row; any
                    // entry here aborts the call.
                    ArrayList fieldsIDsDisabled = new ArrayList();


                    
                    // Only enabled template fields are considered. The owner, a dispatcher account
                    // or a positive authorizedUser may edit both responsible-user fields. A
                    // recipient or viewer may edit ResponsibleUser2, and a recipient may edit the
                    // Recipient and RecipientResponse fields. Any other field is editable only if
                    // it is a DateTime field with a non-empty Extra.
                    foreach (TemplateField tFld in docTemp.Fields)
                    {
                        if (tFld.Enabled)
                        {
                            //09/03/2016, tk 24009. added condition for usages 1-2
                            if ((doc.IsOwner
                                || SelraNia.Server.AdminConsole.AdminModal.UsersLogic.IsUserDispatcherRights(session.AccountID)
                                || (authorizedUser != null && authorizedUser > 0)) //has permissions as dispatcher
                                && (tFld.Usage == FieldUsageEnum.ResponsibleUser1
                                || tFld.Usage == FieldUsageEnum.ResponsibleUser2))
                                templateFieldsAllowedToEdit.Add(tFld);
                            else if (doc.IsRecipientOrViewer && tFld.Usage == FieldUsageEnum.ResponsibleUser2)
                                templateFieldsAllowedToEdit.Add(tFld);
                            else if (doc.IsRecipient && (tFld.Usage == FieldUsageEnum.Recipient || tFld.Usage == FieldUsageEnum.RecipientResponse))
                                templateFieldsAllowedToEdit.Add(tFld);
                            else
                            {
                                // Fields that fail every role check fall through to this data-type
                                // test.
                                Field fieldTemp = FieldCache.GetField(tFld.FieldID);
                                //adding the task personal custom fields.
                                if (fieldTemp.DataType == FieldDataTypeEnum.DateTime && !string.IsNullOrEmpty(fieldTemp.Extra))
                                    templateFieldsAllowedToEdit.Add(tFld);
                            }
                        }
                    };

                    // With nothing editable the method returns null without saving. Otherwise the
                    // caller must be owner, recipient or viewer, or a dispatcher, or else
                    // authorizedUser must be positive. For example, a plain viewer-less non-owner
                    // with the default authorizedUser of 0 gets DocNoPermission.
                    if (templateFieldsAllowedToEdit.Count > 0)
                    {
                        if (!(doc.IsOwner || doc.IsRecipientOrViewer || SelraNia.Server.AdminConsole.AdminModal.UsersLogic.IsUserDispatcherRights(session.AccountID)) &&
                            (authorizedUser == null || authorizedUser <= 0))
                            throw new LogicException(SelraNia.Shared.Resources.Messages.Errors.ErrorDocNoPermissionUpdate, ServerErrorCodes.DocNoPermission);
                    }
                    else
                        return null;

                    // The index is declared outside the loop and reused by the change-detection
                    // loop further down.
                    int index = 0;
                    for (index = 0; index < templateFieldsAllowedToEdit.Count; ++index)
                    {
                        TemplateField tFld = (TemplateField)templateFieldsAllowedToEdit[index];
                        // The value the client submitted for this field. Null means the field was
                        // not sent.
                        CustomFieldStruct cfOld = GetFieldFromArrayStructByID(tFld.FieldID, docID, customFields);

                        Field fld = FieldCache.GetField(tFld.FieldID);
                        // Responsible-user fields are stored under account 0, so they are shared.
                        // Other fields are stored per account: account 1 when authorizedUser is 1,
                        // otherwise the session account. For example, session account 42 editing a
                        // Recipient field looks up the row for 42, while ResponsibleUser1 looks up
                        // account 0.
                        long fieldCreatedByAccountId = tFld.Usage != FieldUsageEnum.ResponsibleUser2 && tFld.Usage != FieldUsageEnum.ResponsibleUser1 ? (authorizedUser == 1 ? 1 : session.AccountID) : 0;
                        // The stored row for this field and account. Null means the document has
                        // no value for it yet.
                        DocCustomField docCstFld = doc.DocCustomFieldForUserAndField(fieldCreatedByAccountId, tFld.FieldID);

                        // Read-only values are never saved. They are kept for tracking only when
                        // read-only updates are enabled or the field is in fieldsIDsToUpdateToo;
                        // otherwise they are dropped silently.
                        if ((cfOld != null) && (fld.IsReadOnly))
                        {
                            if (updateReadOnlyFields || fieldsIDsToUpdateToo.Contains(fld.EntityID))
                            {
                                customFieldsValuesForStrackChanges.Add(cfOld);
                                if (docCstFld == null)   //On creation (doc create), we should add system fields to the docCustomField table, for holding activity related information
                                    fieldsIDsRequiredAndNotExist.Add(cfOld.FieldID);
                            }
                        }
                        else if ((cfOld != null) && (!tFld.Enabled))
                        {
                            //if the fields in the template not enabled (for domination) We do not save the data from the client
                            if (docCstFld != null)
                            {
                                if (cfOld != null)
                                {
                                    // The same struct instance can be reached again, so Contains
                                    // keeps cfValsTemp free of duplicates.
                                    if (!cfValsTemp.Contains(cfOld))
                                        cfValsTemp.Add(cfOld);
                                }
                            }
                            else
                                fieldsIDsDisabled.Add(tFld.FieldID);
                        }
                        else
                        {
                            // The required check applies only when global field data is being
                            // updated and the caller is authorizedUser 1 or above or holds the
                            // Owner right on the document.
                            if (updateGlobalFieldData && (authorizedUser >= 1 || doc.HasRight(session.AccountID, DocRightsEnum.Owner)))
                            {
                                // Applies to a required, non-recipient field that the client did
                                // not send.
                                if ((tFld.Required) &&
                                    (tFld.Usage != FieldUsageEnum.Recipient) &&
                                    (tFld.Usage != FieldUsageEnum.RecipientResponse) &&
                                    (!IsFieldInCustomField(tFld.FieldID, customFields)) /*It is not readonly fields. If it is wasn't man to put that value in the client to update*/)
                                {
                                    // A missing row or a stored null value counts as missing. The
                                    // field is then listed and skipped, so it is neither saved nor
                                    // compared.
                                    if (docCstFld == null || docCstFld.IsNullValue)
                                    {
                                        fieldsIDsRequiredAndNotExist.Add(tFld.FieldID);
                                        continue;
                                    }
                                }
                            }

                            // Every other submitted value is queued for comparison and saving.
                            // Fields not sent by the client are left untouched.
                            if (cfOld != null)
                            {
                                if (!cfValsTemp.Contains(cfOld))
                                    cfValsTemp.Add(cfOld);

                                //create a dcf in memory for undo and trace changes purposes
                                if (docCstFld == null)
                                    fieldsIDsRequiredAndNotExist.Add(cfOld.FieldID);
                            }
                        }
                    }

                    // strFlds collects field names separated by commas. The Substring call drops
                    // the trailing comma, so "Due,Owner," becomes "Due,Owner" in the message.
                    string strFlds = "";
                    //check if some disabled field was sent to server - not allow this situation
                    if (fieldsIDsDisabled.Count != 0)
                    {
                        foreach (long fID in fieldsIDsDisabled)
                        {
                            strFlds += FieldCache.GetField(fID).Name + ",";
                        }

                        // The call is rejected if any disabled field with no stored value was
                        // submitted. This happens before anything is written.
                        throw new LogicException(string.Format(SelraNia.Shared.Resources.Messages.Errors.ErrorDocFieldEditDisabled, strFlds.Substring(0, strFlds.Length - 1)), ServerErrorCodes.DocFieldEditDisabled);
                    }

                    // check for missing required fields and throwing an error in the ABApp for the user
                    if (updateGlobalFieldData && fieldsIDsRequiredAndNotExist.Count != 0 && enforceRequiredFields)
                    {
                        foreach (long fID in fieldsIDsRequiredAndNotExist)
                        {
                            strFlds += FieldCache.GetField(fID).Name + ",";
                        }
                        throw new LogicException(string.Format(SelraNia.Shared.Resources.Messages.Validations.ErrorDocMissingRequiredField, strFlds.Substring(0, strFlds.Length - 1)), ServerErrorCodes.FieldIsRequired);
                    }

                    //Fields to track changes
                    SelraNia.Shared.Web.Common.Entities.Templates.FullTemplate fullTemplate = TemplateModal.Modal.GetCachedTemplate(session.AccountID, docTemp.EntityID, false);

                    ArrayList oldValsUnsorted = new ArrayList();
                    ArrayList oldValsForJs = new ArrayList();
                    ArrayList newValsJS = new ArrayList();
                    List<long> captionFieldIDs = new List<long>();

                    // Each value starts as Unchanged and is flipped only when it is recorded as a
                    // change, or in the Extra "1" case below. A continue leaves the field
                    // Unchanged with nothing added to the parallel lists.
                    for (index = 0; index < cfValsTemp.Count; ++index)
                    {
                        CustomFieldStruct cf = (CustomFieldStruct)cfValsTemp[index];
                        cf.Unchanged = true;

                        TemplateField tf = docTemp.TemplateFieldByID(cf.FieldID);
                        Field fld = FieldCache.GetField(cf.FieldID);
                        // Same account rule as in the permission loop, so the same stored row is
                        // compared against.
                        long createdByAccount = tf.Usage != FieldUsageEnum.ResponsibleUser2 && tf.Usage != FieldUsageEnum.ResponsibleUser1 ? (authorizedUser == 1 ? 1 : session.AccountID) : 0;
                        long _fieldFiltersSourceID = 0;
                        DocCustomField docCstFld = doc.DocCustomFieldForUserAndField(createdByAccount, fld.EntityID);

                        // When the stored and submitted PropertiesJSON differ according to
                        // IsChangeElaborate, the equality shortcuts below are bypassed. The field
                        // is then recorded as changed even if its value is equal.
                        bool forceUpdateCalcField = IsChangeElaborate(cf.PropertiesJSON, docCstFld?.PropertiesJSON);

                        switch (fld.DataType)
                        {
                            // Text fields: with no stored row, an empty submission is skipped.
                            // With a stored row, the new text goes through FixHtml, and equality
                            // accepts either the raw or the FixHtml'd stored text.
                            case FieldDataTypeEnum.CommentJustification:
                            case FieldDataTypeEnum.MultiLineString:
                                if (docCstFld == null)
                                {
                                    if (string.IsNullOrEmpty(cf.StringValue))
                                        continue;

                                    oldValsUnsorted.Add(string.Empty);
                                }
                                else
                                {
                                    if (!string.IsNullOrEmpty(cf.StringValue))
                                        cf.StringValue = FixHtml(cf.StringValue);

                                    string docCstFld_StringValue = string.IsNullOrEmpty(docCstFld.StringValue) ? "" : docCstFld.StringValue;
                                    bool isValuesEquals = docCstFld_StringValue.Equals(cf.StringValue) || (FixHtml(docCstFld_StringValue).Equals(cf.StringValue));

                                    if (!forceUpdateCalcField)
                                    {
                                        // An equal value is skipped unless Extra is "1". A null
                                        // submission over an empty stored value is also skipped.
                                        if ((isValuesEquals && fld.Extra != "1") ||
                                            (cf.StringValue == null && docCstFld_StringValue.Length == 0))
                                            continue;
                                        else
                                        {
                                            // If the value is equal, Extra is "1" and an
                                            // ExtraValue came in, the field is marked changed for
                                            // saving but is kept out of the activity lists.
                                            if (isValuesEquals && fld.Extra == "1" && cf.ExtraValue != null)//data by m.o fields
                                            {
                                                cf.Unchanged = false;
                                                continue;
                                            }
                                        }
                                    }
                                    // Index-aligned with the new value, caption and field ID added
                                    // just below.
                                    oldValsUnsorted.Add(docCstFld_StringValue);
                                }
                                newValsJS.Add(cf.StringValue);
                                customDataJS.fldCaption.Add(Activity.CreateFieldCaption(fld));
                                captionFieldIDs.Add(cf.FieldID);
                                cf.Unchanged = false;
                                break;

                            // Multi-lookup values are comma-separated IDs. A trailing comma is
                            // trimmed, so "5,7," becomes "5" and "7". Each ID must pass
                            // IsLookUpValueIsEnabled, with the stored string given as context.
                            case FieldDataTypeEnum.MultiLookup:
                                var fldGet = TemplateModal.Modal.GetField(cf.FieldID, null);
                                if (docCstFld == null)
                                {
                                    if (string.IsNullOrEmpty(cf.StringValue))
                                        continue;

                                    oldValsUnsorted.Add(DocHelper.TranslateMultiLookupValue(FieldCache.GetField(cf.FieldID), string.Empty));
                                }
                                else
                                {
                                    // A matching string or a null submission is skipped unless the
                                    // PropertiesJSON shortcut forces it.
                                    if ((docCstFld.StringValue.Equals(cf.StringValue) || cf.StringValue == null) && !forceUpdateCalcField)
                                        continue;

                                    if (!string.IsNullOrEmpty(cf.StringValue))
                                    {
                                        string multiLookUpValuesString = cf.StringValue;
                                        if (multiLookUpValuesString.EndsWith(","))
                                            multiLookUpValuesString = multiLookUpValuesString.Substring(0, multiLookUpValuesString.Length - 1);

                                        string[] multiLookupValues = multiLookUpValuesString.Split(',');

                                        if (multiLookupValues != null && multiLookupValues.Length > 0)
                                        {
                                            foreach (var value in multiLookupValues)
                                            {
                                                // long.Parse throws FormatException on an empty or
                                                // non-numeric item such as the middle of "5,,7". The
                                                // general catch below logs it. A disabled ID throws
                                                // a LogicException naming the filter source ID and
                                                // the value.
                                                if (!IsLookUpValueIsEnabled(fldGet, long.Parse(value), out _fieldFiltersSourceID, new string[] { docCstFld.StringValue }))
                                                {
                                                    throw new LogicException(string.Format(SelraNia.Shared.Resources.Messages.Errors.ErrorDocLookupDisabled, _fieldFiltersSourceID) + " " + value, ServerErrorCodes.SingleLookupFilterValueIsInvalid);
                                                }
                                            }
                                        }
                                    }


                                    // Old and new values are turned into display text for the
                                    // activity rather than kept as raw ID strings.
                                    oldValsUnsorted.Add(GetMultiLookupValuesForActivity(fldGet, docCstFld.FieldID, docCstFld.StringValue));
                                }
                                newValsJS.Add(GetMultiLookupValuesForActivity(fldGet, cf.FieldID, cf.StringValue));
                                customDataJS.fldCaption.Add(Activity.CreateFieldCaption(fld));
                                captionFieldIDs.Add(cf.FieldID);
                                cf.Unchanged = false;
                                break;

                            // Unless Extra is "1", a User field takes one ID only. "12,15" splits
                            // into two parts and throws. A null value yields a null length, so the
                            // comparison is false and nothing is thrown.
                            case FieldDataTypeEnum.User:
                                if (FieldCache.GetField(cf.FieldID).Extra != "1") //different from MO user field
                                {//single user selection
                                    if (cf.StringValue?.Split(',').Length > 1)
                                        throw new LogicException(SelraNia.Shared.Resources.Captions.ErrorMultiUserSelection, ServerErrorCodes.ErrorMultiUserSelection);
                                }

                                if (docCstFld == null)
                                {
                                    if (string.IsNullOrEmpty(cf.StringValue))
                                        continue;

                                    // The old side is the conversion of an empty string, so the
                                    // activity shows the field going from nothing to the new
                                    // users.
                                    oldValsUnsorted.Add(ConvertIDsToEmails(string.Empty));
                                }
                                else
                                {
                                    if ((docCstFld.StringValue.Equals(cf.StringValue) || cf.StringValue == null) && !forceUpdateCalcField)
                                        continue;

                                    oldValsUnsorted.Add(ConvertIDsToEmails(docCstFld.StringValue));
                                }
                                newValsJS.Add(ConvertIDsToEmails(cf.StringValue));
                                customDataJS.fldCaption.Add(Activity.CreateFieldCaption(fld));
                                captionFieldIDs.Add(cf.FieldID);
                                cf.Unchanged = false;
                                break;

                            // IntValue 1 means True and any other value means False. With no
                            // stored row the field is always recorded, with an empty old value.
                            case FieldDataTypeEnum.Bool:
                                string newValForActivityBoolField = cf.IntValue == 1 ? bool.TrueString : bool.FalseString;

                                if (docCstFld == null)
                                {
                                    oldValsUnsorted.Add(string.Empty);
                                }
                                else
                                {
                                    // Skipped only when a non-null stored value prints the same as
                                    // the new one.
                                    if (!docCstFld.IsNullValue && docCstFld.BoolValue.ToString().Equals(newValForActivityBoolField) && !forceUpdateCalcField)
                                        continue;

                                    if (docCstFld.IsNullValue)
                                        oldValsUnsorted.Add("");
                                    else
                                        oldValsUnsorted.Add(docCstFld.BoolValue.ToString());
                                }
                                newValsJS.Add(newValForActivityBoolField);
                                customDataJS.fldCaption.Add(Activity.CreateFieldCaption(fld));
                                captionFieldIDs.Add(cf.FieldID);
                                cf.Unchanged = false;
                                break;

                            // long.MinValue in IntValue marks no selection. A stored 0 and a
                            // submitted long.MinValue are treated as equal.
                            case FieldDataTypeEnum.SingleLookup:
                                var flg = TemplateModal.Modal.GetField(cf.FieldID, null);

                                if (docCstFld == null)
                                {
                                    if (cf.IntValue == long.MinValue)
                                        continue;

                                    oldValsUnsorted.Add(DocHelper.TranslateLookupValue(FieldCache.GetField(cf.FieldID), 0));
                                }
                                else
                                {
                                    if (((docCstFld.IntValue == cf.IntValue) || ((docCstFld.IntValue == 0) && (cf.IntValue == long.MinValue))) && !forceUpdateCalcField)
                                        continue;

                                    //validation check if the new selected value is inside template filter and it is enabled
                                    if (cf.IntValue > 0 && cf.IntValue != long.MinValue)
                                    {
                                        if (!IsLookUpValueIsEnabled(flg, cf.IntValue, out _fieldFiltersSourceID))
                                        {
                                            throw new LogicException(string.Format(SelraNia.Shared.Resources.Messages.Errors.ErrorDocLookupDisabled, _fieldFiltersSourceID), ServerErrorCodes.SingleLookupFilterValueIsInvalid);
                                        }
                                    }

                                    oldValsUnsorted.Add(GetLookupValuesForActivity(flg, docCstFld.FieldID, docCstFld.IntValue));
                                }

                                newValsJS.Add(GetLookupValuesForActivity(flg, cf.FieldID, cf.IntValue));
                                customDataJS.fldCaption.Add(Activity.CreateFieldCaption(fld));
                                captionFieldIDs.Add(cf.FieldID);
                                cf.Unchanged = false;
                                break;

                            // float.MinValue marks no value. With a stored row, a float.MinValue
                            // submission is always skipped, and otherwise the two floats are
                            // compared by their string forms.
                            case FieldDataTypeEnum.Decimal:
                                if (docCstFld == null)
                                {
                                    if (cf.FloatValue == float.MinValue)
                                        continue;

                                    oldValsUnsorted.Add(string.Empty);
                                }
                                else
                                {
                                    if (((docCstFld.FloatValue.ToString().Equals(cf.FloatValue.ToString()) && !docCstFld.IsNullValue) ||
                                        (cf.FloatValue == float.MinValue)) && !forceUpdateCalcField)
                                        continue;

                                    oldValsUnsorted.Add(docCstFld.FloatValue.ToString());
                                }
                                newValsJS.Add(cf.FloatValue.ToString());
                                customDataJS.fldCaption.Add(Activity.CreateFieldCaption(fld));
                                captionFieldIDs.Add(cf.FieldID);
                                cf.Unchanged = false;
                                break;

                            // A null date with no stored row is skipped. The "g" format compares
                            // to the minute. Without useDateTime only the date parts are compared,
                            // so 10:00 and 15:30 on the same day count as unchanged.
                            case FieldDataTypeEnum.DateTime:

                                if (docCstFld == null)
                                {
                                    if (Entity.IsNullDate(cf.DateValue))
                                        continue;

                                    oldValsUnsorted.Add(Activity.DateToString(Entity.NULL_DATE, !useDateTime));
                                }
                                else
                                {
                                    if (((docCstFld.DateValue.ToString("g") == cf.DateValue.ToString("g")) ||
                                        (!useDateTime && docCstFld.DateValue.Date == cf.DateValue.Date)) && !forceUpdateCalcField)
                                        continue;

                                    oldValsUnsorted.Add(Activity.DateToString(docCstFld.DateValue, !useDateTime));
                                }
                                newValsJS.Add(Activity.DateToString(cf.DateValue, !useDateTime));
                                customDataJS.fldCaption.Add(Activity.CreateFieldCaption(fld));
                                captionFieldIDs.Add(cf.FieldID);
                                cf.Unchanged = false;
                                break;
                        }
                    }

                    // The activity XML is built only when at least one change was recorded. It is
                    // attributed to account 1 when authorizedUser is 1.
                    string confirmedValuesXml = "";
                    long accountIDForActivities = 0;
                    if (customDataJS.fldCaption.Count != 0)
                    {
                        accountIDForActivities = authorizedUser == 1 ? 1 : session.AccountID;
                        confirmedValuesXml = Activity.CreateParamsXMLFromArray(accountIDForActivities, ActivityTypeEnum.FieldValChange, customDataJS.fldCaption, oldValsUnsorted, newValsJS);
                    }

                    // The array is sized for the values to save plus the tracked read-only ones.
                    // The AddRange and CopyTo calls that follow fill it exactly.
                    CustomFieldStruct[] customFieldsOld = new CustomFieldStruct[cfValsTemp.Count + customFieldsValuesForStrackChanges.Count];
                    long[] tFldIDs = new long[fieldsIDsRequiredAndNotExist.Count];

                    cfValsTemp.AddRange(customFieldsValuesForStrackChanges);
                    cfValsTemp.CopyTo(customFieldsOld);
                    fieldsIDsRequiredAndNotExist.CopyTo(tFldIDs);

                    long TrID;
                    // The details timestamp is updated when tFldIDs is non-empty or when any value
                    // was marked changed in the loop below.
                    bool updateDocDetailsTimestamp = tFldIDs.Length != 0;
                    if (customDataJS.fldCaption.Count > 0 && doc.Status == StatusEnum.Frozen)
                    {
                        // Changes to a Frozen document are allowed here and only logged at debug
                        // level.
                        Log.ServerLog.DebugFormat("Updating frozen item {0} with fields {1}", doc.EntityID, string.Join(",", customDataJS.fldCaption.ToArray()));
                    }

                    if (!updateDocDetailsTimestamp)
                    {
                        foreach (CustomFieldStruct cfTemp in customFieldsOld)
                        {
                            if (!cfTemp.Unchanged)
                            {
                                updateDocDetailsTimestamp = true;
                                break;
                            }
                        }
                    }

                    if (updateDocDetailsTimestamp)
                        DocCommands.UpdateDetailsTimestamp(docID);

                    //This call contain all the logic of saving field values, updating the redundancy data in doc and segments, and
                    //updating the time stamp in the main doc header, marking the doc for full text indexation

                    CustomFieldStruct[] nonReadOnlyCustomFieldsOld = Array.FindAll(customFieldsOld, c => !FieldCache.GetField(c.FieldID).IsReadOnly);
                    // Read-only values are filtered out before this call, so they are never
                    // written. User and account become 1 when authorizedUser is 1.
                    DocCommands.SetCustomFieldValues(nonReadOnlyCustomFieldsOld, tFldIDs, docID, confirmedValuesXml, authorizedUser == 1 ? 1 : session.UserID, authorizedUser == 1 ? 1 : session.AccountID, out TrID, addActivity);
                    #region TrackChanges

                    // One record per tracked field; written in a single call at the end of the
                    // block.
                    List<ABTrackChange> trackChangeList = new List<ABTrackChange>();
                    if (fullTemplate != null)
                    {
                        // Indexes oldValsUnsorted and newValsJS. It advances only for fields that
                        // pass the read-only and department check.
                        int counterNewVals = 0;
                        HashSet<long> affectedCalcFields = new HashSet<long>();
                        //will hold the last fieldValue for all custom fields defined in the document's template
                        Dictionary<long, HashSet<long>> lastFieldValueConnectedByField = new Dictionary<long, HashSet<long>>();
                        // The department field is tracked even when it is read-only, and its
                        // values are rebuilt from the stored row rather than read from the lists.
                        long departmentFieldId = DashboardModal.Modal.DepartmentFieldID();
                        List<CustomFieldStruct> nonReadOnlyCfValsTempJava = nonReadOnlyCustomFieldsOld.ToList();
                        // Walks the recorded changes in the order they were captioned.
                        // captionFieldIDs gives the field ID at the same position.
                        for (int fldCapsIndex = 0; fldCapsIndex < customDataJS.fldCaption.Count; ++fldCapsIndex)
                        {
                            // Read-only values are absent from this list, so their captions yield
                            // null and are skipped.
                            CustomFieldStruct cf = nonReadOnlyCfValsTempJava.Find(cfTemp => cfTemp.FieldID == captionFieldIDs[fldCapsIndex]);

                            if (cf != null)
                            {
                                SelraNia.Common.Entities.DocCustomField doccustomfield = null;
                                SelraNia.Shared.Web.Common.Entities.Templates.Field field = fullTemplate.Fields.Find(fld => fld.FieldID == cf.FieldID);
                                // A field qualifies if it exists in the full template and is not
                                // read-only there, or if it is the department field.
                                if (field != null && ((!field.IsReadOnly && counterNewVals < oldValsUnsorted.Capacity && counterNewVals < newValsJS.Capacity) || field.FieldID == departmentFieldId))
                                {//if field is read only not valid for track changes
                                    SelraNia.Shared.Web.Common.Entities.Templates.FieldsRelation fieldsRelations = fullTemplate.FieldRelations.Find(fr => fr.FieldID == field.FieldID);
                                    // Only fields whose relation is marked IsTracked produce a
                                    // record; other qualifying fields still advance the counter.
                                    if (fieldsRelations != null && fieldsRelations.IsTracked)
                                    {
                                        ABTrackChange trackChangeObject = new ABTrackChange();
                                        SelraNia.Shared.Web.Common.Entities.Templates.FieldValue newValuesTrk = new SelraNia.Shared.Web.Common.Entities.Templates.FieldValue();
                                        object oldVal = null;
                                        object newVal = null;

                                        // Department values are re-derived as multi-lookup display
                                        // text from the stored row and the new string. When the
                                        // template field IsInfluencing, a FieldValue keyed by the
                                        // new string is also prepared.
                                        if (field.FieldID == departmentFieldId)
                                        {
                                            SelraNia.Common.Entities.TemplateField tempFieldToCheckAccountId = docTemp.TemplateFieldByID(cf.FieldID);
                                            long createdByDocCustomField = tempFieldToCheckAccountId.Usage != FieldUsageEnum.ResponsibleUser2 && tempFieldToCheckAccountId.Usage != FieldUsageEnum.ResponsibleUser1 ?
                                                (authorizedUser == 1 ? 1 : session.AccountID) : 0;
                                            doccustomfield = doc.DocCustomFieldForUserAndField(createdByDocCustomField, cf.FieldID);
                                            SelraNia.Shared.Web.Common.Entities.Templates.Field fieldForCheckDt = TemplateModal.Modal.GetField(cf.FieldID, null);
                                            if (doccustomfield == null)
                                            {
                                                oldVal = DocHelper.TranslateMultiLookupValue(FieldCache.GetField(cf.FieldID), string.Empty);
                                            }
                                            else
                                            {
                                                oldVal = GetMultiLookupValuesForActivity(fieldForCheckDt, doccustomfield.FieldID, doccustomfield.StringValue);
                                            }
                                            newVal = GetMultiLookupValuesForActivity(fieldForCheckDt, cf.FieldID, cf.StringValue);
                                            if (tempFieldToCheckAccountId.IsInfluencing)
                                            {
                                                newValuesTrk = new SelraNia.Shared.Web.Common.Entities.Templates.FieldValue()
                                                {
                                                    DocID = docID,
                                                    FieldID = field.FieldID,
                                                    IsManualCalc = false,
                                                    Key = cf.StringValue,
                                                    PrincipalID = 0,
                                                    Value = ""
                                                };
                                            }
                                        }
                                        else
                                        {
                                            // Other fields reuse the old and new display strings
                                            // captured during change detection.
                                            oldVal = oldValsUnsorted[counterNewVals];
                                            newVal = newValsJS[counterNewVals];
                                        }
                                        // Nulls become empty strings so that ToString below cannot
                                        // fail.
                                        if (oldVal == null)
                                            oldVal = string.Empty;
                                        if (newVal == null)
                                            newVal = string.Empty;
                                        SelraNia.Common.Entities.Field fieldTemp = FieldCache.GetField(cf.FieldID);
                                        string f = oldVal.ToString();
                                        // On a new document a Decimal whose previous value reads
                                        // "0" is recorded with an empty previous value instead.
                                        if (fieldTemp != null && fieldTemp.DataType == FieldDataTypeEnum.Decimal && isNew && f == "0")
                                            f = "";

                                        // Department changes are attributed to delegate 1 and
                                        // principal 1, and all others to the session. The
                                        // transaction ID ties the record to the current database
                                        // transaction.
                                        trackChangeObject = new ABTrackChange()
                                        {
                                            Date = DateTime.Now,
                                            DelegateID = field.FieldID == departmentFieldId ? 1 : session.AccountID,
                                            DocID = docID,
                                            FieldID = cf.FieldID,
                                            FieldName = fieldTemp.Name,
                                            prevValue = f,
                                            Value = newVal.ToString(),
                                            PrincipalID = field.FieldID == departmentFieldId ? 1 : session.UserID,
                                            ReasonFieldID = "",
                                            TransactionID = SelraNia.Server.Data.ConnectionContext.Current.TransactionID,
                                        };

                                        // The "D#" marker is stripped from both date strings, and
                                        // the FieldValue carries the new date in the JSONDate
                                        // format.
                                        if (field.DataType == (int)FieldDataTypeEnum.DateTime)
                                        {
                                            if (!string.IsNullOrEmpty(trackChangeObject.prevValue))
                                            {
                                                trackChangeObject.prevValue = trackChangeObject.prevValue.Replace("D#", "");
                                            }
                                            if (!string.IsNullOrEmpty(trackChangeObject.Value))
                                            {
                                                trackChangeObject.Value = trackChangeObject.Value.Replace("D#", "");
                                            }
                                            ((SelraNia.Shared.Web.Common.Entities.Templates.FieldValue)newValuesTrk).Value = cf.DateValue.ToString(SelraNia.Server.Common.Helpers.Config.JSONDate);
                                        }
                                        else if (field.DataType == (int)FieldDataTypeEnum.SingleLookup)
                                        {
                                            ((SelraNia.Shared.Web.Common.Entities.Templates.FieldValue)newValuesTrk).Key = cf.IntValue.ToString();
                                        }
                                        else if (field.DataType == (int)FieldDataTypeEnum.Decimal)
                                        {
                                            ((SelraNia.Shared.Web.Common.Entities.Templates.FieldValue)newValuesTrk).Value = cf.FloatValue.ToString();
                                        }
                                        else
                                        {
                                            ((SelraNia.Shared.Web.Common.Entities.Templates.FieldValue)newValuesTrk).Key = cf.StringValue;
                                        }

                                        // Lookup records also carry IDs: ValueID from the new key,
                                        // and PrevValueID from the stored row, using IntValue for
                                        // a single lookup and StringValue for a multi lookup.
                                        if (field.DataType == (int)FieldDataTypeEnum.SingleLookup || field.DataType == (int)FieldDataTypeEnum.MultiLookup)
                                        {
                                            trackChangeObject.ValueID = ((SelraNia.Shared.Web.Common.Entities.Templates.FieldValue)newValuesTrk).Key;
                                            SelraNia.Common.Entities.TemplateField tempFieldToLookUp = docTemp.TemplateFieldByID(cf.FieldID);
                                            long createdByAccountUpddate = tempFieldToLookUp.Usage != FieldUsageEnum.ResponsibleUser2 && tempFieldToLookUp.Usage != FieldUsageEnum.ResponsibleUser1 ?
                                                (authorizedUser == 1 ? 1 : session.AccountID) : 0;
                                            doccustomfield = doc.DocCustomFieldForUserAndField(createdByAccountUpddate, cf.FieldID);
                                            if (doccustomfield != null)
                                            {
                                                trackChangeObject.PrevValueID = (field.DataType == (int)FieldDataTypeEnum.SingleLookup) ? doccustomfield.IntValue.ToString() : doccustomfield.StringValue;
                                            }
                                        }

                                        trackChangeList.Add(trackChangeObject);
                                    }
                                    // Advanced for tracked and untracked qualifying fields alike,
                                    // keeping it in step with the next entry in the lists.
                                    counterNewVals++;
                                }
                                else
                                {
                                    Log.ServerLog.Debug("Track Changes skipped field " + cf.FieldID + " due to readonly field!!!");
                                }
                            }
                        }

                        // Called even when the list is empty.
                        UpdateTrackedChanges(trackChangeList);
                    }
                    #endregion TrackChanges

                    // Reloaded from the cache with the flag set to true. The updated event and the
                    // caller both receive this copy rather than the document read at the start.
                    Doc dbEntityCopy = DocCache.GetDoc(docID, true);
                    RaiseEntityUpdated(dbEntityCopy);

                    return dbEntityCopy;
                }
                catch (LogicException ex)
                {
                    //do nothing, we already logged it with the location
                    throw;
                }
                catch (Exception exc)
                {
                    // LogicExceptions pass through the catch above unlogged. Everything else,
                    // including parse errors, is logged here, and the bare throw that follows
                    // keeps the original stack trace.
                    Log.GetLog().Error("SetCustomFieldValues failed", exc);
                    throw;
                }
            }
        }
    }
}
