/*
 * Turns a submitted Item into a stored task or meeting document. Publish decodes and validates the
 * item, resolves recipients to real principals, and converts its field values into
 * CustomFieldStruct rows through a static table of per-type converters that the first constructor
 * call fills. It then either creates a new document (DocID below zero) or updates the stored one,
 * and queues a polling event in both cases. Key fields are checked for values already used by
 * other documents before anything is written. Other members build per-recipient copies of a task
 * from bookmark-driven recipient lists, and export an item's HTML preview and XML to a configured
 * folder.
 */
using SelraNia.Common.ClientDataSets;
using SelraNia.Common.Entities;
using Group = SelraNia.Common.Entities.Group;
using SelraNia.Common.Utilities;
using SelraNia.Common.Types;
using SelraNia.Common.Logging;
using SelraNia.Common.Config;
using SelraNia.Common.DocPreview;
using SelraNia.Server.Common;
using SelraNia.Server.Common.Helpers;
using SelraNia.Server.Common.CDocUtils;
using SelraNia.Server.Logic;
using static SelraNia.Server.AdminConsole.AdminModal;
using SelraNia.Server.Utilities;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Helpers;
using SelraNia.Shared.Web.Common.Entities.Base;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using SelraNia.Shared.Web.Common.Entities.Templates;
using SelraNia.Shared.Web.Common.Entities.Admin;
using SelraNia.Shared.Web.Resources;
using Aspose.Words;
using Aspose.Words.Saving;
using Aspose.Words.Layout;
using NPoco;
using System;
using System.IO;
using System.Linq;
using System.Data;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using User = SelraNia.Shared.Web.Common.Entities.Admin.User;
using Field = SelraNia.Shared.Web.Common.Entities.Templates.Field;
using Template = SelraNia.Shared.Web.Common.Entities.Templates.Template;
using Attachment = SelraNia.Shared.Web.Common.Entities.Attachment;
using Rule = SelraNia.Shared.Web.Common.Entities.Views.Rule;

namespace SelraNia.Server.Data.Dashboard.BusinessLogic
{
    /// <summary>
    /// business layer for task dashboard
    /// </summary>
    public class PublishItem
    {
        /// <summary>
        /// Signature shared by every per-type converter: the handler copies one submitted
        /// FieldValue into the CustomFieldStruct being built, reading the Field definition for
        /// flags such as Extra, while delegateID lets the USER handler create principals for names
        /// that are not IDs yet.
        /// </summary>
        public delegate void SetFieldValue(CustomFieldStruct customFieldStruct, Field field, FieldValue fieldValue, long delegateID);
                                                                                      
        /// <summary>
        /// Maps a field data type to its converter. It is static, so all instances share one table,
        /// and the first constructor call fills it. GetCustomFieldsDetails looks types up here, and
        /// a type with no entry has its raw Value copied to StringValue instead.
        /// </summary>
        public static Dictionary<FieldDataTypeEnum, SetFieldValue> SetFieldValueDic = new Dictionary<FieldDataTypeEnum, SetFieldValue>();
        /// <summary>
        /// Single loader shared by all instances; LoadPlugins calls it at most once per process
        /// through the IsPluginsLoaded flag.
        /// </summary>
        private static ServerPluginLoader _pluginLoader = new ServerPluginLoader();
        private const string defaultLanguage = "en-US";
        /// <summary>
        /// Second of the three formats SetFieldValueDATE tries, after the configured JSON date
        /// format.
        /// </summary>
        private const string defaultDateFormat = "dd/MM/yyyy";
        /// <summary>
        /// Set only after the loader returns, so if loading throws, the flag stays false and the
        /// next LoadPlugins call tries again.
        /// </summary>
        private static bool IsPluginsLoaded = false;

        public PublishItem()
        {
            // Locks on the shared dictionary so two first constructions running at once cannot
            // both see an empty table and add the same keys, which would make Dictionary.Add
            // throw. The Count check makes the fill, and the plugin load inside it, happen once.
            lock (SetFieldValueDic)
            {
                if (SetFieldValueDic.Count == 0)
                {
                    SetFieldValueDic.Add(FieldDataTypeEnum.BOOL, SetFieldValueBOOL);
                    SetFieldValueDic.Add(FieldDataTypeEnum.DATE, SetFieldValueDATE);
                    SetFieldValueDic.Add(FieldDataTypeEnum.FLOAT, SetFieldValueFLOAT);
                    SetFieldValueDic.Add(FieldDataTypeEnum.TEXT, SetFieldValueTEXT);
                    SetFieldValueDic.Add(FieldDataTypeEnum.LOOKUP, SetFieldValueLOOKUP);
                    SetFieldValueDic.Add(FieldDataTypeEnum.MULTILOOKUP, SetFieldValueMULTILOOKUP);
                    SetFieldValueDic.Add(FieldDataTypeEnum.USER, SetFieldValueUSER);
                    SetFieldValueDic.Add(FieldDataTypeEnum.ATTACHMENT, SetFieldValueAttachment);

                    LoadPlugins();
                }
            }
        }


        /// <summary>
        /// Public and static so plugins can be loaded without building an instance; it has no lock
        /// of its own, and the constructor calls it while holding the dictionary lock.
        /// </summary>
        public static void LoadPlugins()
        {
            if (!IsPluginsLoaded)
            {
                _pluginLoader.LoadPlugins();
                IsPluginsLoaded = true;
            }
        }

        /// <summary>
        /// Saves a submitted item as a task or meeting. A DocID below zero means a new document:
        /// parents are brought back from the archive, the document is created and a create event is
        /// queued. Otherwise the stored item is loaded, permission rules may put stored values back
        /// in place of submitted ones, the document is updated and an update event is queued.
        /// createPDF comes back true only for meetings when the CreateItemPDFAfterPublish server
        /// setting is on. For created items, the returned item carries the new DocID and Reference.
        /// </summary>
        public Item Publish(long delegateID, Item item, TemplatesFields templatesFields, bool ignoreDelegationPermissions, bool forceDueDate, out bool createPDF, bool allowSubjectChangeByRecipient = false, bool copyAttachmentsFromParent = false, bool enforceRequiredFields = true, bool createRetroactiveRecurrentItem = false, HashSet<long> subItemsNewList = null)
        {
            // Decode HTML for Rich text fields
            item.DecodeHtml(templatesFields.Fields);

            createPDF = false;
            // A negative template ID is stored as 0, so every later Template.ID > 0 test treats
            // the item as having no template.
            if (item.Template.ID < 0)
            {
                item.Template.ID = 0;
            }

            // Recipients are resolved before validation. TO and CC entries without a cached
            // principal are created as users from their Name, so the recipient check and the ID
            // arrays built later use real principal IDs.
            CreateUsersIfNotExsits(item, delegateID);

            // Throws a LogicException when required-field rules fail or TO is empty; apart from
            // the users created above, nothing has been written at this point.
            RunValidations(item, delegateID);            

            PrincipalLogic.WriteUtcOffset(delegateID, item.CurrentUtcOffset);

            // Must run before GetCustomFieldsDetails, because it rewrites the rich-text Key and
            // Value strings that the conversion below copies into the custom field structs.
            item = UpdateItemDetails(delegateID, item);
            
            // Get Custom Fields Details
            CustomFieldStruct[] customFieldsDetails = GetCustomFieldsDetails(delegateID, item, templatesFields);
            
            // A DocID below zero takes the create path; any other value is treated as an existing
            // document to update.
            if (item.DocID < 0)
            {
                // Parents are moved out of the archive first, since CreateItem links the new
                // document to them.
                if (item.ParentItems != null && item.ParentItems.Count > 0)
                    Archive.ArchiveLogic.Modal.MoveToMainDB(string.Join(",", item.ParentItems.Select(x => x.DocID)));

                // Sets item.DocID and item.Reference from the created document, which the polling
                // queue entry below relies on.
                CreateItem(delegateID, item, templatesFields, customFieldsDetails, copyAttachmentsFromParent, enforceRequiredFields, createRetroactiveRecurrentItem, ignoreDelegationPermissions);
                                               
                // The queued entry needs a sender; when none was submitted, the publishing
                // delegate is used with an empty name.
                if (item.From == null || item.From.ID <= 0)
                    item.From = new IDNameItem(delegateID, "");


                // Queued only after the document exists, so the entry carries the new DocID.
                WebModal.Modal.AddToPollingQueue(item, FeatureCode.TaskDashboard, DistributionEntityTypeEnum.Document, DistributionEventTypeEnum.Create);
            }
            else
            {
                // Only the presence of an IsExternalForm context parameter counts, whatever its
                // value; when it is present, the stored item is read without delegation permission
                // checks.
                bool isExternalForms = HttpContextUtils.GetParameterFromContextParams<string>("IsExternalForm", null) != null;

                // Fresh copy from the store. It decides the permission rules below and is the
                // baseline that UpdateItem compares against, so only changed details are sent.
                Item oldItem = WebModal.Modal.GetItem(delegateID, item.DocID, true, -1, ignoreDelegationPermissions || isExternalForms);

                // An archived item is moved back to the main database before it is updated.
                bool archived = oldItem.GetProperty<bool>(ItemPropertiesEnum.Archived, false);
                if (archived)
                {
                    Archive.ArchiveLogic.Modal.MoveToMainDB(item.DocID);
                }

                // A caller who is not in the item's From, lacks dispatcher rights and is not
                // saving with admin rights cannot change TO, description or priority. The stored
                // values replace the submitted ones, so only other changes, such as custom fields,
                // status or attachments, get through.
                if (!oldItem.IsInFrom(delegateID))
                {
                    if (!UsersLogic.IsUserDispatcherRights(delegateID) && !WebModal.Modal.SaveItemWithAdminUserRight(item))
                    {
                        item.TO = oldItem.TO;
                        // Dates are reverted only when CanModifyDates refuses. forceDueDate keeps
                        // the submitted due date even then, while the start date is still
                        // reverted.
                        if (!WebModal.Modal.CanModifyDates(delegateID, item))
                        {
                            item.StartDate = oldItem.StartDate;
                            if (forceDueDate == false)
                                item.DueDate = oldItem.DueDate;
                        }
						// allowSubjectChangeByRecipient lets such a caller keep a changed subject;
						// otherwise the stored subject is restored.
						if (allowSubjectChangeByRecipient == false)
							item.Subject = oldItem.Subject;
                        item.Description = oldItem.Description;
                        item.Priority = oldItem.Priority;
                    }
                }

                // Writes the changed details, handles the move from draft to published, syncs
                // split and flow properties and saves attachments.
                UpdateItem(delegateID, item, oldItem, templatesFields, customFieldsDetails, createRetroactiveRecurrentItem, subItemsNewList);

                // The update never changes the sender, so From is taken from the stored item
                // before the update event is queued and the item is returned.
                item.From = oldItem.From;
                                                    
                WebModal.Modal.AddToPollingQueue(item, FeatureCode.TaskDashboardUpdate, DistributionEntityTypeEnum.Document, DistributionEventTypeEnum.Update);
            }
            
            // The setting defaults to false, so without it createPDF stays false for every
            // document type.
            bool createItemPDFAfterPublish = SettingsModal.Modal.GetServerSettings("CreateItemPDFAfterPublish", false);
            if (createItemPDFAfterPublish && item.DocType == (int)DocTypes.Meeting)
            {
                createPDF = true;
            }
            return item;
        }

        /// <summary>
        /// Loads the full template under the system principal with the Admin role rather than as
        /// the caller. It then recomputes the subject for new items only and refreshes ABC
        /// bookmarks in rich-text fields for both new and existing items. Items without a positive
        /// template ID, or whose template is not found, come back unchanged.
        /// </summary>
        private Item UpdateItemDetails(long delegateID, Item item)
        {
            FullTemplate fullTemplate = null;
            if (item.Template.ID > 0)
            {
                PrincipalItem principal = new PrincipalItem()
                {
                    PrincipalID = (long)PrincipalConstContainer.SYSTEM,
                    Role = UserRoleEnum.Admin.ToString(),
                };
                fullTemplate = TemplateModal.Modal.GetTemplate(principal, (long)PrincipalConstContainer.SYSTEM, item.Template.ID);
            }
            if (fullTemplate != null)
            {
                if (item.DocID < 0)
                {
                    item.Subject = ReplaceSubject(delegateID, item, fullTemplate);
                }
                UpdateRichTextABCBookmarks(item, fullTemplate);
            }
            return item;
        }

        /// <summary>
        /// For each rich-text field (TEXT with Extra "1"), finds tags of the form
        /// [abc_&lt;subItemDocID&gt;_&lt;name&gt;] in the field HTML and evaluates the matching
        /// [AB_&lt;name&gt;] bookmark against that sub item. The result is written as ##value##
        /// right after the tag, in both Key and Value. Any exception is logged, and the item keeps
        /// whatever was already replaced.
        /// </summary>
        private void UpdateRichTextABCBookmarks(Item item, FullTemplate template)
        {
            try
            {
                List<long> rtFieldIDs = template.Fields.Where(f => f.DataType == (int)FieldDataTypeEnum.TEXT && f.Extra == "1").Select(f => f.FieldID).ToList();
                foreach (long fieldID in rtFieldIDs)
                {
                    // Tags already handled in this field are skipped. One pass is enough because
                    // string.Replace below rewrites every occurrence of the tag.
                    HashSet<string> processedBookmarks = new HashSet<string>();
                    FieldValue fieldValue = item.FieldsValues.Find(fv => fv.FieldID == fieldID);
                    if (fieldValue == null)
                        continue;
                    // Key holds the HTML. When it is empty, it is filled from Value so the
                    // replacement below has a string to work on; a field with both empty is
                    // skipped.
                    string value = fieldValue.Key;
                    if (String.IsNullOrEmpty(value))
                    {
                        value = fieldValue.Value;
                        if (String.IsNullOrEmpty(value))
                            continue;
                        fieldValue.Key = fieldValue.Value;
                    }
                    // Lowercase tags are searched first; the uppercase and capitalised spellings
                    // are looked for only when no lowercase tag is found.
                    int index = value.IndexOf("[abc_");
                    if (index == -1)
                    {
                        index = value.IndexOf("[ABC_");
                    }
                    if (index == -1)
                    {
                        index = value.IndexOf("[Abc_");
                    }
                    while (index > -1)
                    {
                        string str = value.Substring(index);
                        // endTagIndex is the length of the tag including the closing bracket. For
                        // [abc_123_Due] it is 13, so subStr is the whole tag.
                        int endTagIndex = str.IndexOf("]") + 1;
                        string subStr = str.Substring(0, endTagIndex);
                        if (!processedBookmarks.Contains(subStr))
                        {
                            processedBookmarks.Add(subStr);
                            // Splitting "[abc_123_Due]" on underscores gives "[abc", "123" and
                            // "Due]". The last part keeps the closing bracket, so the bookmark
                            // built below is [AB_Due]. Tags with a different number of parts, such
                            // as ones whose name contains an underscore, are left alone.
                            string[] splited = subStr.Split('_');
                            if (splited.Length == 3)
                            {
                                // The middle part must be a number matching the DocID of one of
                                // the item's SubItems; otherwise the tag is left as is.
                                if (long.TryParse(splited[1], out long subItemDocID))
                                {
                                    Item subItem = item.SubItems.Find(s => s.DocID == subItemDocID);
                                    if (subItem != null)
                                    {
                                        string bookmark = "[AB_" + splited[2];
                                        string bookmarkValue = ItemNumeratorHelper.Instance.ReplaceBookmarkValues(bookmark, subItem);
                                        // An unchanged result means the helper did not resolve the
                                        // bookmark, and the field is not touched.
                                        if (bookmarkValue != bookmark)
                                        {
                                            string value1 = subStr;
                                            // Looks after the tag for a ##...## value written by
                                            // an earlier publish, so the old value is replaced
                                            // rather than a second one being added.
                                            int indexOfDoubleSigns = fieldValue.Key.IndexOf("##", index + endTagIndex);
                                            if (indexOfDoubleSigns > -1)
                                            {
                                                int indexOfDoubleSignsEnd = fieldValue.Key.IndexOf("##", indexOfDoubleSigns + 1);
                                                if (indexOfDoubleSignsEnd > -1 && indexOfDoubleSignsEnd - indexOfDoubleSigns > 0)
                                                {
                                                    string strWithSigns = fieldValue.Key.Substring(indexOfDoubleSigns, (indexOfDoubleSignsEnd + 2) - indexOfDoubleSigns); // ##08/01/1900##
                                                    value1 = subStr + " " + strWithSigns;
                                                }
                                            }
                                            // Example: Key "Due: [abc_123_Due] ##old##" with
                                            // value1 "[abc_123_Due] ##old##" becomes "Due:
                                            // [abc_123_Due] ##new##". Without an earlier value,
                                            // only the bare tag is matched and the value is added
                                            // after it. Key and Value receive the same string.
                                            bookmarkValue = fieldValue.Key.Replace(value1, subStr + " ##" + bookmarkValue + "##");
                                            fieldValue.Key = bookmarkValue;
                                            fieldValue.Value = bookmarkValue;
                                        }
                                    }
                                }
                            }
                        }
                        // Advances past the current tag using the same lowercase-first order as
                        // the first search. The loop ends when none of the three spellings occurs
                        // later in the snapshot held in value.
                        int tempIndex = index;
                        index = value.IndexOf("[abc_", tempIndex + 1);
                        if (index == -1)
                        {
                            index = value.IndexOf("[ABC_", tempIndex + 1);
                        }
                        if (index == -1)
                        {
                            index = value.IndexOf("[Abc_", tempIndex + 1);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.GetLog().Error("Error while updating richtext bookmarks. DocID: " + item.DocID, ex);
            }
        }

        /// <summary>
        /// Returns the subject to store for a new item. Only ChangeField rules on Subject whose
        /// When contains Create are considered, and the first one that fires starts the rewrite
        /// below. When no such rule fires, the submitted subject is returned as is.
        /// </summary>
        private string ReplaceSubject(long delegateID, Item item, FullTemplate template)
        {
            string subject = item.Subject;
            if (template.Rules != null && template.Rules.Count > 0)
            {
                List<Rule> subjectRules = new List<Rule>();
                foreach (Shared.Web.Common.Entities.Views.ConditionBase ruleBase in template.Rules)
                {
                    Rule rule = (Rule)ruleBase;
                    if (rule.RuleID == (int)RuleEnum.ChangeField && rule.AffectedField == "Subject" && rule.When.Contains("Create"))
                    {
                        subjectRules.Add(rule);

                    }
                }
                if (subjectRules.Count > 0)
                {
                    bool hideSubjectField = false;
                    foreach (Rule rule in subjectRules)
                    {
                        bool applied = RulesHelper.Instance.RuleApplies(rule, delegateID, item, template);
                        // not is true when the rule's Not text is empty. So a plain rule fires
                        // when it applies, and a rule with Not set fires when it does not apply.
                        bool not = String.IsNullOrEmpty(rule.Not);
                        if ((not && applied) || (!not && !applied))
                        {
                            hideSubjectField = true;
                            break;
                        }
                    }
                    if (hideSubjectField)
                    {
                        Log.GetLog().Debug("Entering ReplaceSubject, hide subject field exist in template. DocID: " + item.DocID + ", templateID: " + item.Template.ID + ", Subject: " + subject);
                        try
                        {
                            // An empty subject falls back to the template default named Subject
                            // with FieldID -1, so bookmarks in that default are filled in below.
                            if (String.IsNullOrEmpty(subject))
                            {
                                FieldDefaults subjectDefaultField = template.FieldDefaults.Find(s => s.Name == "Subject" && s.FieldID == -1);
                                if (subjectDefaultField != null)
                                {
                                    subject = subjectDefaultField.Value;
                                }
                            }
                            PrincipalItem principal = new PrincipalItem()
                            {
                                PrincipalID = (long)PrincipalConstContainer.SYSTEM,
                                Role = UserRoleEnum.Admin.ToString(),
                            };
                            Item parentItem = null;
                            // Only the first parent is loaded, under the system principal, so
                            // bookmarks in the subject can read parent values.
                            if (item.ParentItems != null && item.ParentItems.Count > 0)
                            {
                                parentItem = WebModal.Modal.GetItem(principal, (long)PrincipalConstContainer.SYSTEM, item.ParentItems[0].DocID, false, -1, false);
                            }
                            subject = ItemNumeratorHelper.Instance.ReplaceBookmarkValues(subject, item, parentItem);


                            // Tags are stripped after bookmark replacement, so HTML brought in by
                            // bookmark values does not end up in the plain subject.
                            subject = HtmlHelperAspose.HtmlStripTags(subject).Trim();
                            int maxChar = DashboardModal.Modal.GetSubjectMaxChars();
                            // Cuts to the configured maximum on a word boundary. With a limit of
                            // 12 and "Quarterly budget review", index 12 is 'd' and index 11 is
                            // 'u', so the text is cut to "Quarterly bu" and then back to the last
                            // space, giving "Quarterly". With a limit of 10, index 9 is a space,
                            // so "Quarterly " is kept without a further cut.
                            if (subject.Length > maxChar)
                            {
                                if (subject[maxChar] == ' ' || subject[maxChar - 1] == ' ')
                                {
                                    subject = subject.Substring(0, maxChar);
                                }
                                else
                                {
                                    subject = subject.Substring(0, maxChar);
                                    int lastSpaceIndex = subject.LastIndexOf(' ');
                                    subject = subject.Substring(0, lastSpaceIndex);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Errors are logged and the subject as far as it was computed is
                            // returned, so a failing bookmark or lookup does not stop the publish.
                            Log.GetLog().Error("Error in ReplaceSubject", ex);
                        }
                        Log.GetLog().Debug("Exiting ReplaceSubject, new Subject: " + subject);
                    }
                }
            }
            return subject;
        }

        /// <summary>
        /// Applies the template's required-field rules, with the template loaded under the system
        /// principal, then requires at least one TO recipient. LogicExceptions reach the caller as
        /// validation errors. Any other failure, such as a rules or template load error, is logged
        /// and publishing continues.
        /// </summary>
        private void RunValidations(Item item, long delegateID)
        {
            Log.GetLog().DebugFormat("Entering RunValidations DocID: {0}, delegateID:{1}", item.DocID, delegateID);
            try
            {
                if (item.Template.ID > 0)
                {
                    PrincipalItem principal = new PrincipalItem()
                    {
                        PrincipalID = (long)PrincipalConstContainer.SYSTEM,
                        Role = UserRoleEnum.Admin.ToString(),
                    };
                    FullTemplate fullTemplate = TemplateModal.Modal.GetTemplate(principal, (long)PrincipalConstContainer.SYSTEM, item.Template.ID);
                    RulesHelper.Instance.ApplyRequiredFieldsRules(delegateID, item, fullTemplate);
                }
                if (item.TO.Count == 0)
                {
                    throw new LogicException(Shared.Resources.Messages.Errors.ErrorTaskNoRecipients, ServerErrorCodes.FieldEmptyOrInvalid);
                }
            }
            catch (LogicException ex)
            {
                throw ex;
            }
            catch (Exception ex)
            {
                Log.GetLog().Error("GetCustomFieldsDetails - ApplyRequiredFieldsRules failed!!", ex);
            }
            Log.GetLog().Debug("Exiting RunValidations");
        }

        /// <summary>
        /// Creates the task or meeting document. When the UseTransaction setting is on, creation
        /// runs inside a "CreateDoc" transaction that is committed as soon as the document exists;
        /// otherwise the collected distribution events are sent at that point. Attachments, copies
        /// of parent attachments and parent links are saved after the commit.
        /// </summary>
        private Item CreateItem(long delegateID, Item item, TemplatesFields templatesFields, CustomFieldStruct[] customFieldsDetails, 
                                bool copyAttachmentsFromParent = false, bool enforceRequiredFields = true, 
                                bool createRetroactiveRecurrentItem = false, bool ignoreDelegationPermissions = false)
        {
            bool isMaze;
            
            DocLogic docLogic = (DocLogic)GlobalSettings.Logic.DocLogic;
            // Read from the SelraNia.Server settings section on every call; it decides both how
            // the connection is managed and how a failure is undone.
            bool useTransaction = GlobalSettings.ServerSettings["SelraNia.Server"].AsBool("UseTransaction");
            using (ConnectionContext connectionContext = ConnectionContext.Current)
            {
                try
                {
                    CommonSessionInfo sessionInfo = CommonSessionInfo.GetThreadSession();

                    if (useTransaction)
                    {
                        connectionContext.Open();
                        connectionContext.BeginTransaction("CreateDoc");
                    }

                    TaskLogic taskLogic = (TaskLogic)GlobalSettings.Logic.TaskLogic;
                    MeetingLogic meetingLogic = (MeetingLogic)GlobalSettings.Logic.MeetingLogic;
                    Doc doc = null;
                    try
                    {
                        HashSet<long> newSubDocList;
                        long[] parentIds = new long[] { };

                        // Parent IDs are taken out of the details before creation and linked later
                        // through AddToParent. A failing parent link is therefore only logged and
                        // does not undo the new document.
                        if (item.DocType == (int)DocTypes.Meeting)
                        {
                            MeetingDetails meetingDetails = CreateMeetingDetailsFromItemForNew(delegateID, item);
                            parentIds = meetingDetails.DocParentIDs;
                            meetingDetails.DocParentIDs = new long[] { };
                            doc = meetingLogic.CreateMeeting(meetingDetails, customFieldsDetails, out newSubDocList, enforceRequiredFields, parentIds);
                            // Only the Sequential value is stored as a Workflow property; any
                            // other Flow value leaves the property unset.
                            if (item.GetProperty(ItemPropertiesEnum.Flow, FlowType.None.ToString()) == FlowType.Sequential.ToString())
                            {
                                docLogic.SetDocProperty(doc.EntityID, "Workflow", "FlowType", ((int)FlowType.Sequential).ToString());
                            }

                            bool quickdoc = item.GetProperty(ItemPropertiesEnum.QuickDoc, false);
                            if (quickdoc)
                            {
                                docLogic.SetDocProperty(doc.EntityID, "Workflow", "IsQuickDoc", quickdoc.ToString());
                            }
                        }
                        else
                        {
                            // isMaze always comes back false from CreateTaskDetailsFromItemForNew,
                            // so CreateTask receives false here.
                            TaskDetails taskDetails = CreateTaskDetailsFromItemForNew(delegateID, item, out isMaze, templatesFields.Templates);
                            parentIds = taskDetails.DocParentIDs;
                            taskDetails.DocParentIDs = new long[] { };

                            doc = taskLogic.CreateTask(taskDetails, customFieldsDetails, isMaze, out newSubDocList, createRetroactiveRecurrentItem, parentIds, false, ignoreDelegationPermissions);

                            // Runs for tasks only; the meeting branch above has no such call on
                            // create.
                            docLogic.CopyDescriptionToAttachment(doc.CustomTemplateID, doc.EntityID, doc.DescriptionHtml, doc.Attachments.Select(a => a.Name).ToList());

                            // Only the WithoutFolders value is recognised; any other SplitItem
                            // text is treated as None, and nothing is stored.
                            string splitProperty = item.GetProperty(ItemPropertiesEnum.SplitItem, SplitItem.None.ToString());
                            SplitItem split = splitProperty == SplitItem.WithoutFolders.ToString() ? SplitItem.WithoutFolders : SplitItem.None;

                            if (split != SplitItem.None)
                            {
                                docLogic.SetDocProperty(doc.EntityID, "SplitItem", "SplitItem", ((int)split).ToString());
                            }
                        }
                                               
                        item.DocID = doc.EntityID;

                        item.Reference = doc.Reference;

                        // In transaction mode the commit makes the document permanent; without a
                        // transaction, the pending distribution events are sent at the same point
                        // instead.
                        if (useTransaction)
                            connectionContext.Commit();
                        else
                            ConnectionContext.GetDistributionCollection().Distribute();
                            

                        // Runs after the commit. In non-transaction mode, a failure from here on
                        // still reaches RollbackCreateItem, because doc is already set.
                        SaveAttachments(item, delegateID);

                        // Parent attachments are copied only when the caller asks for it, and only
                        // from the first parent.
                        if (copyAttachmentsFromParent)
                        {
                            if (item.ParentItems != null && item.ParentItems.Count > 0)
                            {
                                GlobalSettings.Logic.DocLogic.CopyAttachments(delegateID, item.ParentItems[0].DocID, doc.EntityID);
                            }
                        }

                        if (parentIds.Length > 0)
                        {
                            try
                            {
                                for (int i = 0; i < parentIds.Length; i++)
                                {
                                    taskLogic.AddToParent(parentIds[i], item.DocID, false, false, true);
                                }
                            }
                            catch (Exception ex)
                            {
                                Log.GetLog().Error("Error in Add to parent", ex);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.GetLog().Error("Exception occured within connection context.", ex);

                        // Without a transaction there is nothing for the database to roll back, so
                        // a document that was already created is passed to
                        // DocCommands.RollbackCreateItem before the exception is rethrown.
                        if (doc != null && doc.EntityID > 0 && !useTransaction)
                        {
                            DocCommands.RollbackCreateItem(doc.EntityID);
                        }

                        throw;
                    }
                }
                catch (LogicException)
                {
                    // LogicExceptions are rethrown unchanged. Other exceptions roll back a
                    // transaction that is still open first. When transactions are used, the
                    // connection is closed in finally either way.
                    throw;
                }
                catch (Exception ex)
                {
                    Log.GetLog().Error("Exception occured within connection context.", ex);

                    if (useTransaction && connectionContext != null && connectionContext.InTransaction)
                    {
                        connectionContext.Rollback();
                    }
                    throw;
                }
                finally
                {
                    if (useTransaction)
                    {
                        connectionContext.Close();
                    }
                }
            }
            return item;
        }

        /// <summary>
        /// Makes the stored attachments follow the submitted list. New entries (AttachID below 1)
        /// are added with their binary data and get their new ID written back; existing entries not
        /// yet bound to a document are bound to this one. The IDs of all submitted attachments,
        /// joined with commas, are then passed to DeleteAttachments with the item reference. For
        /// example, a new attachment that gets ID 501 plus a kept one with ID 42 give "501,42".
        /// With no attachments, the delete call is not made.
        /// </summary>
        private void SaveAttachments(Item item, long delegateID)
        {
            Log.GetLog().Debug("Entering SaveAttachments, item: " + item.DocID + ", delegateID: " + delegateID);
            if (item != null &&
                item.Attachments != null)
            {
                string attachIDs = "";
                string separator = "";
                foreach (Attachment attachment in item.Attachments)
                {
                    if (attachment.AttachID < 1)
                    {
                        attachment.AttachID = GlobalSettings.Logic.DocLogic.AddAttachment(item.DocID, attachment.Name, attachment.AttachType, null, attachment.BinaryData, attachment.DisplayText, false, item.Reference);
                    }
                    else if (attachment.DocID <= 0)
                    {
                        WebModal.Modal.UpdateAttachmentDocID(item.DocID, attachment.AttachID);
                    }

                    attachIDs += separator + attachment.AttachID;
                    separator = ",";
                }
                if (!String.IsNullOrEmpty(attachIDs))
                {
                    DocCommands.DeleteAttachments(item.Reference, item.DocID, attachIDs);
                }
            }
            Log.GetLog().Debug("Exiting SaveAttachments");
        }

        /// <summary>
        /// Builds both the task and the meeting change sets from the old and new items, then
        /// applies the one that matches DocType. After that it publishes a draft or pending
        /// document that moves to another status, syncs the split and flow properties, and saves
        /// attachments.
        /// </summary>
        private Item UpdateItem(long delegateID, Item item, Item oldItem, TemplatesFields templatesFields, CustomFieldStruct[] customFieldsDetails, bool createRetroactiveRecurrentItem = false, HashSet<long> subItemsNewList = null)
        {

            TaskDetails taskDetails = CreateTaskDetailsFromItemForExisting(delegateID, item, oldItem, templatesFields.Templates);
            MeetingDetails meetingDetails = CreateMeetingDetailsFromItemForExisting(delegateID, item, oldItem);
            TaskLogic taskLogic = (TaskLogic)GlobalSettings.Logic.TaskLogic;
            DocLogic docLogic = (DocLogic)GlobalSettings.Logic.DocLogic;
            MeetingLogic meetingLogic = (MeetingLogic)GlobalSettings.Logic.MeetingLogic;

            /////////////////////////////////////////////////////////////
            //Update detail                                            //
            /////////////////////////////////////////////////////////////
            Doc doc = null;

            if (item.DocType == (int)DocTypes.Meeting)
            {                
                doc = meetingLogic.SetMeetingDetails(item.DocID, meetingDetails, customFieldsDetails, true, true);                              
                if (oldItem.Status == (int)DocStatus.Draft || oldItem.Status == (int)DocStatus.Pending)
                {
                    if (item.GetProperty(ItemPropertiesEnum.Flow, FlowType.None.ToString()) == FlowType.Sequential.ToString())
                    {
                        docLogic.SetDocProperty(doc.EntityID, "Workflow", "FlowType", ((int)FlowType.Sequential).ToString());
                    }
                }
            }
            else
            {
                doc = taskLogic.SetTaskDetails(item.DocID, taskDetails, customFieldsDetails, false, true);                

                docLogic.CopyDescriptionToAttachment(doc.CustomTemplateID, doc.EntityID, doc.DescriptionHtml, doc.Attachments.Select(a => a.Name).ToList());


                // When the scheduled-item settings changed, the cached item is dropped and re-read
                // so later steps see the stored state. The submitted attachment list is put back
                // because SaveAttachments must work on what the client sent.
                if (WebModal.ScheduledItemsModal.UpdateScheduledItemIfneeded(doc, false, createRetroactiveRecurrentItem))
                {
                    EntityBaseCache<Item>.RemoveItem(item.DocID);
                    var submittedAttachments = item.Attachments;
                    item = WebModal.Modal.GetItem(delegateID, item.DocID, true, -1);
                    item.Attachments = submittedAttachments;
                }
            }

            // Publishing happens only on the move out of Draft or Pending into any other status.
            // Items that stay draft, or were already published, skip PublishDoc.
            if (oldItem.Status == (int)DocStatus.Draft || oldItem.Status == (int)DocStatus.Pending)
            {
                if (item.Status != (int)DocStatus.Draft && item.Status != (int)DocStatus.Pending)
                {
                    try
                    {
                        docLogic.PublishDoc(item.DocID, subItemsNewList);
                    }
                    catch (LogicException ex)
                    {
                        // A DocNotAccessible error gets the item caption in front of its message;
                        // the error code is kept.
                        if (ex.ErrorCode == ServerErrorCodes.DocNotAccessible)
                        {
                            ex = new LogicException(WebCaptions.Sys_Item + " " + ex.Message, ex.ErrorCode);
                        }
                        throw ex;
                    }
                }
            }
            // Split and flow settings can still change while the item is draft or pending, and at
            // the moment a draft is published.
            if (item.Status == (int)DocStatus.Draft || item.Status == (int)DocStatus.Pending || (item.Status == (int)DocStatus.Publish && oldItem.Status == (int)DocStatus.Draft))
            {
                // The stored value is compared by enum name against the submitted property text
                // and rewritten only when they differ. A submitted value other than WithoutFolders
                // is stored as None.
                SplitItem currentSplit = (SplitItem)int.Parse(docLogic.GetDocProperty(item.DocID, "SplitItem", "SplitItem", "0"));
                string splitProperty = item.GetProperty(ItemPropertiesEnum.SplitItem, SplitItem.None.ToString());
                SplitItem split = splitProperty == SplitItem.WithoutFolders.ToString() ? SplitItem.WithoutFolders : SplitItem.None;
                if (currentSplit.ToString() != splitProperty)
                {
                    docLogic.SetDocProperty(item.DocID, "SplitItem", "SplitItem", ((int)split).ToString());
                }

                // Flow is synced only while the item is not being published. None maps to None,
                // and any other text is stored as Sequential.
                if (item.Status != (int)DocStatus.Publish)
                {
                    FlowType flow = (FlowType)int.Parse(docLogic.GetDocProperty(item.DocID, "Workflow", "FlowType", "0"));
                    string workFlowProperty = item.GetProperty(ItemPropertiesEnum.Flow, FlowType.None.ToString());
                    if (flow.ToString() != workFlowProperty)
                    {
                        docLogic.SetDocProperty(item.DocID, "Workflow", "FlowType", ((workFlowProperty == FlowType.None.ToString()) ? (int)FlowType.None : (int)FlowType.Sequential).ToString());
                    }
                }               
            }

            /////////////////////////////////////////////////////////////
            //fetch back the item after update                           //
            /////////////////////////////////////////////////////////////
            item.DocID = doc.EntityID;            
            // Runs last, so the attachments are bound to the document ID taken from the update
            // result.
            SaveAttachments(item, delegateID);

            return item;
        }

        /// <summary>
        /// Empty text becomes 0. Any other text must be an integer; non-numeric text makes
        /// int.Parse throw out of GetCustomFieldsDetails.
        /// </summary>
        public void SetFieldValueBOOL(CustomFieldStruct customFieldStruct, Field field, FieldValue fieldValue, long delegateID)
        {
            customFieldStruct.IntValue = String.IsNullOrEmpty(fieldValue.Value) ? 0 : int.Parse(fieldValue.Value);
        }

        /// <summary>
        /// Tries the configured JSON date format, then dd/MM/yyyy, then dd/MM/yyyy with a 12-hour
        /// time. All use the current culture, because the provider is null. Empty or unparseable
        /// text leaves DateValue as it was.
        /// </summary>
        public void SetFieldValueDATE(CustomFieldStruct customFieldStruct, Field field, FieldValue fieldValue, long delegateID)
        {
            string dateFormat = defaultDateFormat;
            string standardDateFormat = "dd/MM/yyyy hh:mm:ss";
            string jsonDate = Config.JSONDate;
            if (!String.IsNullOrEmpty(fieldValue.Value))
            {
                DateTime value;
                if (DateTime.TryParseExact(fieldValue.Value, jsonDate, null, System.Globalization.DateTimeStyles.None, out value))
                {
                    customFieldStruct.DateValue = value;
                }
                else if (DateTime.TryParseExact(fieldValue.Value, dateFormat, null, System.Globalization.DateTimeStyles.None, out value))
                {
                    customFieldStruct.DateValue = value;
                }
                else if (DateTime.TryParseExact(fieldValue.Value, standardDateFormat, null, System.Globalization.DateTimeStyles.None, out value))
                {
                    customFieldStruct.DateValue = value;
                }
            }
        }

        /// <summary>
        /// Parses against a copy of the current culture whose currency decimal separator is '.',
        /// accepting any number style. Text that does not parse leaves FloatValue unset.
        /// </summary>
        public void SetFieldValueFLOAT(CustomFieldStruct customFieldStruct, Field field, FieldValue fieldValue, long delegateID)
        {
            if (!String.IsNullOrEmpty(fieldValue.Value))
            {
                System.Globalization.CultureInfo cultureInfo = (System.Globalization.CultureInfo)System.Globalization.CultureInfo.CurrentCulture.Clone();
                cultureInfo.NumberFormat.CurrencyDecimalSeparator = ".";

                double floatValue;
                if (double.TryParse(fieldValue.Value, System.Globalization.NumberStyles.Any, cultureInfo, out floatValue))
                {
                    customFieldStruct.FloatValue = floatValue;
                }
            }
        }

        /// <summary>
        /// A rich-text field (Extra "1") keeps its HTML in ExtraValue, taken from Key or from Value
        /// when Key is empty, and gets the tag-stripped text in StringValue. Plain text fields
        /// store Value unchanged.
        /// </summary>
        public void SetFieldValueTEXT(CustomFieldStruct customFieldStruct, Field field, FieldValue fieldValue, long delegateID)
        {
            string stringValue = fieldValue.Value;
            if (field.Extra == "1")
            {
                customFieldStruct.ExtraValue = String.IsNullOrEmpty(fieldValue.Key) ? stringValue : fieldValue.Key;
                stringValue = HtmlHelperAspose.HtmlStripTags(stringValue);
            }
            customFieldStruct.StringValue = stringValue;
        }

        /// <summary>
        /// Key holds the selected ID. The SELECTING_NONE marker is stored as 0, an empty Key leaves
        /// IntValue unset, and non-numeric text throws.
        /// </summary>
        public void SetFieldValueLOOKUP(CustomFieldStruct customFieldStruct, Field field, FieldValue fieldValue, long delegateID)
        {
            if (!String.IsNullOrEmpty(fieldValue.Key))
            {
                customFieldStruct.IntValue = int.Parse(fieldValue.Key);
                if (customFieldStruct.IntValue == (long)DocConstContainer.SELECTING_NONE)
                {
                    customFieldStruct.IntValue = 0;
                }
            }
        }

        /// <summary>
        /// Stores the Key text as given, without checking the IDs it contains.
        /// </summary>
        public void SetFieldValueMULTILOOKUP(CustomFieldStruct customFieldStruct, Field field, FieldValue fieldValue, long delegateID)
        {
            customFieldStruct.StringValue = fieldValue.Key;
        }

        /// <summary>
        /// Key is a comma list of principal IDs or names, and names are turned into newly created
        /// users. For example, "7,abc" becomes "7," followed by the created user's ID. An empty Key
        /// is stored as an empty string.
        /// </summary>
        public void SetFieldValueUSER(CustomFieldStruct customFieldStruct, Field field, FieldValue fieldValue, long delegateID)
        {
            if (!String.IsNullOrEmpty(fieldValue.Key))
            {
                customFieldStruct.StringValue = CreateUsersIfNotExsits(fieldValue.Key, delegateID);
            }
            else
            {
                customFieldStruct.StringValue = "";
            }
        }

        public void SetFieldValueLINKFIELD(CustomFieldStruct customFieldStruct, Field field, FieldValue fieldValue, long delegateID)
        {
            customFieldStruct.StringValue = fieldValue.Key;
        }

        /// <summary>
        /// Keeps the Key text as is; for a required attachment field, validateAttachmentField has
        /// already counted the entries in Value.
        /// </summary>
        public void SetFieldValueAttachment(CustomFieldStruct customFieldStruct, Field field, FieldValue fieldValue, long delegateID)
        {
            customFieldStruct.StringValue = fieldValue.Key;
        }

        /// <summary>
        /// Turns the item's field values into CustomFieldStruct rows. Fields come from
        /// templates.Fields, first per FieldID and skipping Extra starting with ABSeperator;
        /// relations come from FieldRelations for the item's template only. Each value that belongs
        /// to the delegate or to nobody (PrincipalID 0), and has both a field and a relation, is
        /// checked for key uniqueness, required content and attachment count, then converted by its
        /// data type. Returns null, not an empty array, when the item has no field values.
        /// </summary>
        public CustomFieldStruct[] GetCustomFieldsDetails(long delegateID, Item item, TemplatesFields templates, Item oldItem = null)
        {
            // list of keyfields. we'll check unique values only for fields in this list
            List<long> KeyFieldUniqeValues = new List<long>();
            if (item.FieldsValues == null || item.FieldsValues.Count == 0)
            {
                return null;
            }

            Dictionary<long, Field> fieldsDic = new Dictionary<long, Field>();
            FullTemplate template = TemplateModal.Modal.GetTemplate(delegateID, item.Template.ID);

            // The first definition per FieldID wins; ABSeperator fields never produce a row.
            templates.Fields.ForEach(x => { if (!fieldsDic.ContainsKey(x.FieldID) && !x.Extra.StartsWith("ABSeperator")) { fieldsDic.Add(x.FieldID, x); } });

            Dictionary<long, FieldsRelation> fieldsRelationsDic = new Dictionary<long, FieldsRelation>();
            // Only relations for the item's own template count. Each key field is recorded here,
            // and a key field holding a value on an item marked for splitting can throw before any
            // value is converted.
            templates.FieldRelations.ForEach(x =>
            {
                if (!fieldsRelationsDic.ContainsKey(x.FieldID) && x.TemplateID == item.Template.ID)
                {
                    fieldsRelationsDic.Add(x.FieldID, x);

                    // if the field has key option then add the field id to the list
                    if (fieldsDic.ContainsKey(x.FieldID))
                    {
                        Field field = fieldsDic[x.FieldID];
                        UniqueFieldAndSplitItem(item, x, KeyFieldUniqeValues, template, field);
                    }
                }
            });

            List<CustomFieldStruct> res = new List<CustomFieldStruct>();
            Database db = null;
            // The database connection is opened only when at least one key field needs a
            // uniqueness query.
            if (KeyFieldUniqeValues.Count > 0)
            {
                db = WebModal.Modal.GetDB(false);
            }

            Dictionary<long, FieldValue> dicFieldIDFV = new Dictionary<long, FieldValue>();
            item.FieldsValues.ForEach(i =>
            {                                
                // Values belonging to another principal are skipped; PrincipalID 0 marks a value
                // shared by everyone.
                if (i.PrincipalID == delegateID || i.PrincipalID == 0)
                {
                    if (fieldsDic.ContainsKey(i.FieldID))
                    {
                        Field field = fieldsDic[i.FieldID];

                        if (fieldsRelationsDic.ContainsKey(i.FieldID))
                        {
                            FieldsRelation fieldRelation = fieldsRelationsDic[i.FieldID];

                            if (field != null)
                            {                                
                                ApplyUniqueValues(item, i, KeyFieldUniqeValues, db, field, fieldRelation);

                                // Properties are encoded before PropertiesJSON is copied into the
                                // struct.
                                i.EncodeProperties();

                                CustomFieldStruct customFieldStruct = new CustomFieldStruct();
                                customFieldStruct.DocID = item.DocID;
                                customFieldStruct.FieldID = i.FieldID;
                                customFieldStruct.IsManualCalc = i.IsManualCalc;
                                customFieldStruct.PropertiesJSON = i.PropertiesJSON;

                                FieldDataTypeEnum fieldtype = (FieldDataTypeEnum)field.DataType;

                                // Only input fields with usage InputMandatory or InputEditable are
                                // enforced, so other required fields may be empty. The error shows
                                // the template label for the caller's language when one is set,
                                // otherwise the field name.
                                if (fieldRelation.Required && String.IsNullOrEmpty(i.Value))
                                {
                                    if (fieldRelation.Usage == (int)FieldUsageEnum.InputMandatory || fieldRelation.Usage == (int)FieldUsageEnum.InputEditable)
                                    {
                                        string label = field.Name;
                                        if (template != null && template.FieldsLabels != null)
                                        {
                                            ABFieldsLabel abFieldsLabel = template.FieldsLabels.FirstOrDefault(fl => fl.FieldID == field.FieldID);
                                            if (abFieldsLabel != null)
                                            {
                                                // Labels is a JSON object keyed by language code; a
                                                // missing or empty entry for the caller's language
                                                // falls back to the field name.
                                                Dictionary<string, string> abLabels = JSONHelper.ToObject<Dictionary<string, string>>(abFieldsLabel.Labels);
                                                string lang = PrincipalInfo.GetPrincipal().Lang;
                                                if (abLabels.ContainsKey(lang) && !String.IsNullOrEmpty(abLabels[lang]))
                                                    label = abLabels[lang];
                                            }
                                        }
                                        throw new LogicException(label + " " + WebCaptions.IsEmpty, ServerErrorCodes.FieldEmptyOrInvalid);
                                    }
                                }

                                // Attachment count rules apply only to required attachment fields
                                // whose Extra is set.
                                if (fieldtype == FieldDataTypeEnum.ATTACHMENT && fieldRelation.Required)
                                {
                                    if (field.Extra != null && field.Extra != "")
                                        validateAttachmentField(i.Value, field.Extra, field.Name);

                                }
                                // Types without a registered converter get Value copied into
                                // StringValue.
                                if (SetFieldValueDic.ContainsKey(fieldtype))
                                    SetFieldValueDic[fieldtype](customFieldStruct, field, i, delegateID);
                                else
                                    customFieldStruct.StringValue = i.Value;

                                res.Add(customFieldStruct);
                            }
                        }
                    }
                }
            });

            return res.ToArray();
        }

        /// <summary>
        /// Extra holds a rule such as count3=. After "count" is removed, the text ends in '=',
        /// '&lt;' or '&gt;', and the number before that character is the limit; the value is
        /// counted by commas. With Extra "count3=", the value "a,b" gives 2 entries instead of 3,
        /// so it throws. '&lt;' needs fewer entries than the limit and '&gt;' needs more, so
        /// "count2&gt;" with "a,b" also throws. An unparseable number or an empty value skips the
        /// check.
        /// </summary>
        private void validateAttachmentField(string value, string extra, string fieldName)
        {
            if (value != null && value != "")
            {
                //check if there are ,
                string[] splitedValue = value.Split(new char[] { ',' });
                int valueLength = splitedValue.Length;
                string s = extra.Replace("count", "");
                bool r = int.TryParse(s.Substring(0, s.Length - 1), out int requestedSize);
                if (r)
                {
                    switch (s[s.Length - 1])
                    {
                        case '=':
                            if (valueLength != requestedSize)
                                throw new LogicException(String.Format(SelraNia.Server.Common.Resources.Strings.RequirdAttachmentsQuantitfyForField, fieldName, requestedSize), ServerErrorCodes.FieldEmptyOrInvalid);
                            break;
                        case '<':
                            if (valueLength >= requestedSize)
                                throw new LogicException(String.Format(SelraNia.Server.Common.Resources.Strings.RequirdAttachmentsQuantitfyForFieldLess, fieldName, requestedSize), ServerErrorCodes.FieldEmptyOrInvalid);
                            break;
                        case '>':
                            if (valueLength <= requestedSize)
                                throw new LogicException(String.Format(SelraNia.Server.Common.Resources.Strings.RequirdAttachmentsQuantitfyForFieldAtLeast, fieldName, requestedSize), ServerErrorCodes.FieldEmptyOrInvalid);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Records key fields (IsKey above NotKey) for the uniqueness check and refuses to split an
        /// item that has a value in such a field. The only exception is a FLOAT or TEXT key field
        /// when the template's SplitBookmark has three underscore-separated parts, as in [abr_5_7].
        /// A FLOAT value of 0 counts as empty.
        /// </summary>
        private static void UniqueFieldAndSplitItem(Item item, FieldsRelation i, List<long> KeyFieldUniqeValues, FullTemplate template, Field field)
        {
            bool isSplitItemSingleLookup = false;
            if (template.SplitBookmark != null)
            {
                string[] splitBookmark = template.SplitBookmark.Split('_');
                if (splitBookmark.Length == 3)
                {
                    isSplitItemSingleLookup = true;
                }
            }
            if (i.IsKey > (long)FieldKeyTypeEnum.NotKey)
            {
                KeyFieldUniqeValues.Add(i.FieldID);
                // Takes the first non-empty value for the field, from any principal; an item
                // without one is never blocked here.
                FieldValue fv = item.FieldsValues.Where(f => f.FieldID == field.FieldID && !String.IsNullOrEmpty(f.Value)).FirstOrDefault();
                bool isValueEmpty = false;
                if (fv != null)
                {
                    isValueEmpty = String.IsNullOrEmpty(fv.Value);
                    float value;
                    if (!isValueEmpty && field.DataType == (int)FieldDataTypeEnum.FLOAT && float.TryParse(fv.Value, out value) && value == 0)
                    {
                        isValueEmpty = true;
                    }
                    if (!isValueEmpty)
                    {
                        // A LOOKUP key field with a value always blocks a split, while a TEXT key
                        // field blocks it only when SplitBookmark does not have three parts.
                        if (!isSplitItemSingleLookup || (field.DataType != (int)FieldDataTypeEnum.FLOAT && field.DataType != (int)FieldDataTypeEnum.TEXT))
                        {
                            string splitProperty = item.GetProperty(ItemPropertiesEnum.SplitItem, SplitItem.None.ToString());
                            if (splitProperty != SplitItem.None.ToString())
                            {
                                throw new LogicException(SelraNia.Server.Common.Resources.Strings.SplitWithSingleValueError + " '" + field.Name + "'", ServerErrorCodes.DuplicateValue);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Rejects a key field value already used by another document. The query joins
        /// ABCustomFields to ABDocs for the same field and excludes this DocID. It stays within the
        /// item's template unless IsKey is 4, and adds a status filter when IsKey is 3. Values are
        /// read back as text, and the duplicate test below depends on the data type. Empty values,
        /// and fields not in the key list, are skipped.
        /// </summary>
        private void ApplyUniqueValues(Item item, FieldValue i, List<long> KeyFieldUniqeValues, Database db, Field field, FieldsRelation fieldsRelation)
        {
            // skip values thet are not in the list
            if (KeyFieldUniqeValues.Contains(field.FieldID) && !String.IsNullOrEmpty(i.Value))
            {
                List<string> uniqueValues = new List<string>();

                //this condition can be changed according to default client value
                string keyCondition = fieldsRelation.IsKey == 3 ? " AND D.Status IN (2,3,4,5,12,17)" : "";

                //this condition can be changed according to default client value
                bool globalKey = fieldsRelation.IsKey == 4;

                string value = i.Value;
                string sql = "SELECT CAST( ";
                object[] sqlArgs = new object[] { };
                switch (field.DataType)
                {
                    // BOOL and LOOKUP compare IntValue with the Key, since that is where the
                    // selected value is kept; an empty Key runs no query.
                    case (int)FieldDataTypeEnum.BOOL:
                    case (int)FieldDataTypeEnum.LOOKUP:
                        {
                            value = i.Key;
                            sql += "IntValue";
                            sql += " AS nvarchar(MAX)) FROM ABCustomFields C JOIN ABDocs D ON C.DocID = D.DocID WHERE C.FieldID = " + field.FieldID
                                + (globalKey ? "" : " AND D.CustomTemplateID = " + item.Template.ID) + " AND D.DocID <> " + item.DocID + " AND C.IntValue = @0" + keyCondition;
                            sqlArgs = new object[] { value };
                            if (String.IsNullOrEmpty(value))
                            {
                                sql = null;
                            }
                            break;
                        }
                    // TEXT compares StringValue with Value. For rich text the value is stripped of
                    // tags first, matching what SetFieldValueTEXT stores.
                    case (int)FieldDataTypeEnum.TEXT:
                        {
                            if (field.Extra == "1")
                            {
                                value = HtmlHelperAspose.HtmlStripTags(value);
                            }
                            sql += "StringValue";
                            sql += " AS nvarchar(MAX)) FROM ABCustomFields C JOIN ABDocs D ON C.DocID = D.DocID WHERE C.FieldID = " + field.FieldID
                                    + (globalKey ? "" : " AND D.CustomTemplateID = " + item.Template.ID) + " AND D.DocID <> " + item.DocID + " AND C.StringValue = @0" + keyCondition;
                            sqlArgs = new object[] { value };
                            if (String.IsNullOrEmpty(value))
                            {
                                sql = null;
                            }
                            break;
                        }
                    // MULTILOOKUP and USER fetch every stored value of the field, because the same
                    // set can be written in a different order; the match is done in memory below.
                    case (int)FieldDataTypeEnum.MULTILOOKUP:
                    case (int)FieldDataTypeEnum.USER:
                        {
                            value = i.Key;
                            sql += "StringValue";
                            sql += " AS nvarchar(MAX)) FROM ABCustomFields C JOIN ABDocs D ON C.DocID = D.DocID WHERE C.FieldID = " + field.FieldID + (globalKey ? "" : " AND D.CustomTemplateID = " + item.Template.ID) + " AND D.DocID <> " + item.DocID + keyCondition;
                            break;
                        }
                    // DATE also fetches all stored values, so they can be compared by calendar day
                    // below.
                    case (int)FieldDataTypeEnum.DATE:
                        {
                            sql += "DateValue";
                            sql += " AS nvarchar(MAX)) FROM ABCustomFields C JOIN ABDocs D ON C.DocID = D.DocID WHERE C.FieldID = " + field.FieldID
                                    + (globalKey ? "" : " AND D.CustomTemplateID = " + item.Template.ID) + " AND D.DocID <> " + item.DocID + keyCondition;
                            break;
                        }
                    // A FLOAT value of 0, or unparseable text, is never checked, in line with 0
                    // counting as empty in UniqueFieldAndSplitItem.
                    case (int)FieldDataTypeEnum.FLOAT:
                        {
                            if (float.TryParse(value, out float floatValue))
                            {
                                if (floatValue != 0)
                                {
                                    sql += "FloatValue";
                                    sql += " AS nvarchar(MAX)) FROM ABCustomFields C JOIN ABDocs D ON C.DocID = D.DocID WHERE C.FieldID = " + field.FieldID
                                        + (globalKey ? "" : " AND D.CustomTemplateID = " + item.Template.ID) + " AND D.DocID <> " + item.DocID + " AND C.FloatValue = @0" + keyCondition;
                                    sqlArgs = new object[] { value };
                                }
                                else
                                {
                                    sql = null;
                                }
                            }
                            else
                            {
                                sql = null;
                            }
                            break;
                        }
                    default:
                        {
                            sql = null;
                            break;
                        }
                }
                if (sql != null)
                {
                    uniqueValues = db.Fetch<string>(sql, sqlArgs);
                }

                // A stored list matches only if it has as many entries as the submitted one and
                // every stored entry is in the submitted list. For example, submitted "3,5"
                // matches stored "5,3" but not "3,5,7".
                if (field.DataType == (int)FieldDataTypeEnum.MULTILOOKUP || field.DataType == (int)FieldDataTypeEnum.USER)
                {
                    value = i.Key;
                    if (!String.IsNullOrEmpty(value) && uniqueValues.Count > 0)
                    {
                        string[] valuesArr = value.Split(',');
                        int count = valuesArr.Length;
                        IEnumerable<string> filteredValues = uniqueValues.Where(v => !String.IsNullOrEmpty(v) && v.Split(new char[] { ',' }).Length == count);
                        foreach (string socket in filteredValues)
                        {
                            string[] uniqueValuesArr = socket.Split(',');
                            bool itemsExistInArray = true;
                            foreach (string val in uniqueValuesArr)
                            {
                                if (!valuesArr.Contains(val))
                                {
                                    itemsExistInArray = false;
                                    break;
                                }
                            }
                            if (itemsExistInArray)
                            {
                                throw new LogicException(SelraNia.Server.Common.Resources.Strings.SingleValueError + " '" + field.Name + "'", ServerErrorCodes.DuplicateValue);
                            }
                        }
                    }
                }
                else if (field.DataType == (int)FieldDataTypeEnum.DATE)
                {
                    // Dates match on day, month and year only, so two values on the same day at
                    // different times are duplicates.
                    if (!String.IsNullOrEmpty(value) && DateTime.TryParse(value, out DateTime dateValue))
                    {
                        foreach (string date in uniqueValues)
                        {
                            if (DateTime.TryParse(date, out DateTime uniqueDateValue) && dateValue.Day == uniqueDateValue.Day && dateValue.Month == uniqueDateValue.Month && dateValue.Year == uniqueDateValue.Year)
                            {
                                throw new LogicException(SelraNia.Server.Common.Resources.Strings.SingleValueError + " '" + field.Name + "'", ServerErrorCodes.DuplicateValue);
                            }
                        }
                    }
                }
                else if (!String.IsNullOrEmpty(value) && uniqueValues.Count > 0)
                {
                    // For the remaining types the equality test was in the query, so any returned
                    // row is a duplicate.
                    throw new LogicException(SelraNia.Server.Common.Resources.Strings.SingleValueError + " '" + field.Name + "'", ServerErrorCodes.DuplicateValue);
                }
            }

        }

        /// <summary>
        /// Splits a comma list of IDs and drops empty entries. long.Parse accepts surrounding white
        /// space, so the ", " separators written by ReturnIdsABR still parse, but any non-numeric
        /// entry throws.
        /// </summary>
        private long[] SplitRecipients(string str)
        {
            List<string> arrRes = str.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries).ToList();
            List<long> uniqueLst = arrRes.ConvertAll(new Converter<string, long>(long.Parse));
            return uniqueLst.ToArray();
        }

        /// <summary>
        /// Builds the create details for a task. Defaults come from the delegate's
        /// DefaultOptionFlags. A template found in templates overrides due date and description
        /// use, option flags and RequireResponseOnComplete. skipOriginatorChangeCheck always comes
        /// back false.
        /// </summary>
        private TaskDetails CreateTaskDetailsFromItemForNew(long delegateID, Item item, out bool skipOriginatorChangeCheck, List<Template> templates)
        {
            PrincipalItem delegateItem = DashboardModal.Modal.GetPrincipal(delegateID, true, false);

            TaskDetails taskDetails = new TaskDetails();

            bool hasDueDate = true, hasDescription = true;
            OptionsFlags flags = (OptionsFlags)delegateItem.DefaultOptionFlags;
            bool requireResponseOnComplete = false;
            bool addReferencesBookmark = true;
            if (item.Template.ID > 0)
            {
                Template template = templates.Find(t => t.TemplateID == item.Template.ID);
                if (template != null)
                {
                    hasDueDate = template.HasDueDate;
                    hasDescription = template.HasDescription;
                    flags = template.Flags;
                    requireResponseOnComplete = template.RequireResponseOnComplete;
                    addReferencesBookmark = String.IsNullOrEmpty(template.SplitBookmark) || template.SplitBookmark.ToLower() == "[ab_to]";
                }
            }

            // An empty TO sends the task to the delegate; duplicate recipient IDs are removed.
            taskDetails.ToRecipients = item.TO != null && item.TO.Count > 0 ?
                                         item.TO.Select(x => x.ID).Distinct().ToArray() : new long[] { delegateID };

            taskDetails.CcRecipients = item.CC != null && item.CC.Count > 0 ?
                                         item.CC.Select(x => x.ID).Distinct().ToArray() : new long[] { };

            // The due date is dropped when the template has no due date; missing dates become
            // Entity.NULL_DATE.
            taskDetails.DatePlannedComplete = item.DueDate != null && hasDueDate ? (DateTime)item.DueDate : Entity.NULL_DATE;
            taskDetails.DateStart = item.StartDate != null ? (DateTime)item.StartDate : Entity.NULL_DATE;
            taskDetails.DelegatePrivacy = DelegatePrivacyFlags.None;
            taskDetails.DescriptionHtml = hasDescription ? item.Description : string.Empty;
            taskDetails.DescriptionText = hasDescription ? item.DescriptionText : string.Empty;
            taskDetails.DocParentIDs = new long[] { }; // no set parent in create
            // Without a template, flags equals the principal's flags, so GetTaskFlags keeps the
            // principal's four options.
            taskDetails.Flags = GetTaskFlags(flags, (OptionsFlags)delegateItem.DefaultOptionFlags, requireResponseOnComplete);
            taskDetails.FolderID = item.Folder != null && item.Folder.ID > 0 ? item.Folder.ID : (long)DocConstContainer.INBOX_FOLDER;

            long from = delegateID;
            if (item.From != null && item.From.ID > 0)
            {
                from = item.From.ID;
            }

            taskDetails.From = from;
            taskDetails.HideFromAncestors = false;
            taskDetails.HideFromParentRecipient = false;
            taskDetails.MailOptionsKeys = SendMailEnum.No;
            taskDetails.NotifyClosed = true;
            taskDetails.NotifyClosedByOtherRecipient = true;
            taskDetails.NotifyModified = true;
            taskDetails.Priority = (PriorityEnum)item.Priority;
            // A new reference is a GUID with its dashes removed, leaving 32 hex characters.
            if (String.IsNullOrEmpty(item.Reference))
            {
                taskDetails.Reference = Guid.NewGuid().ToString().Replace("-", "");
            }
            else
            {
                taskDetails.Reference = item.Reference;
            }

            taskDetails.SaveAsDraft = item.Status == (int)DocStatus.Draft || item.Status == (int)DocStatus.Pending;

            taskDetails.Subject = item.Subject;
            taskDetails.TemplateID = item.Template.ID;

            // ReminderForMe is the first reminder whose AccountID is the sender, converted to UTC.
            // ReminderForRecipients takes the reminder with AccountID 0, UserID 0 and
            // CustomFieldId 2.
            Reminder rm = item.Reminders != null ? item.Reminders.FirstOrDefault(x => x.AccountID == from) : null;
            taskDetails.ReminderForMe = (rm != null && rm.ReminderDate != null) ? ((DateTime)rm.ReminderDate).ToUniversalTime() : Entity.NULL_DATE;

            rm = item.Reminders != null ? item.Reminders.FirstOrDefault(x => x.AccountID == 0 && x.UserID == 0 && x.CustomFieldId == 2) : null;
            taskDetails.ReminderForRecipients = (rm != null && rm.ReminderDate != null) ? ((DateTime)rm.ReminderDate).ToUniversalTime() : Entity.NULL_DATE;

            taskDetails.RemindersExtra = item.Reminders != null ? item.Reminders : new List<Reminder>();
            taskDetails.ScheduledTo = Entity.NULL_DATE;

            taskDetails.CalendarReference = string.Empty;

            taskDetails.ParentReferences = new string[] { }; // no set parent in create
            // Parent IDs are filled in here, but CreateItem clears them before CreateTask and
            // links the parents afterwards.
            if (item.ParentItems != null && item.ParentItems.Count > 0)
                taskDetails.DocParentIDs = item.ParentItems.Select(x => x.DocID).ToArray();

            skipOriginatorChangeCheck = false;

            return taskDetails;
        }

        /// <summary>
        /// Each of the four option flags is kept only when both the template and the principal have
        /// it; RequireResponseOnComplete comes from the template alone. For example, template
        /// ArbitraryComments|AttachDocument and principal AttachDocument|SetExternalData give
        /// AttachDocument.
        /// </summary>
        private OptionsFlags GetTaskFlags(OptionsFlags templateFlags, OptionsFlags principalsFlags, bool requireResponseOnComplete)
        {
            OptionsFlags taskFlags = new OptionsFlags();
            if ((templateFlags & OptionsFlags.ArbitraryComments) == OptionsFlags.ArbitraryComments
                && (principalsFlags & OptionsFlags.ArbitraryComments) == OptionsFlags.ArbitraryComments
                )
            {
                taskFlags |= OptionsFlags.ArbitraryComments;
            }

            if ((templateFlags & OptionsFlags.AttachDocument) == OptionsFlags.AttachDocument
                && (principalsFlags & OptionsFlags.AttachDocument) == OptionsFlags.AttachDocument
                )
            {
                taskFlags |= OptionsFlags.AttachDocument;
            }

            if ((templateFlags & OptionsFlags.SetExternalData) == OptionsFlags.SetExternalData
                && (principalsFlags & OptionsFlags.SetExternalData) == OptionsFlags.SetExternalData
                )
            {
                taskFlags |= OptionsFlags.SetExternalData;
            }

            if ((templateFlags & OptionsFlags.AssociateRelatedItem) == OptionsFlags.AssociateRelatedItem
                && (principalsFlags & OptionsFlags.AssociateRelatedItem) == OptionsFlags.AssociateRelatedItem
                )
            {
                taskFlags |= OptionsFlags.AssociateRelatedItem;
            }

            if (requireResponseOnComplete)
            {
                taskFlags |= OptionsFlags.RequireResponseOnComplete;
            }

            return taskFlags;
        }

        /// <summary>
        /// Builds update details from old and new values: each SetIfDirty call gets the stored and
        /// the submitted value of one field. The due date is compared only when the template uses
        /// one.
        /// </summary>
        public TaskDetails CreateTaskDetailsFromItemForExisting(long delegateID, Item item, Item oldItem, List<Template> templates)
        {
            TaskDetails taskDetails = new TaskDetails();

            bool hasDueDate = true, hasDescription = true;
            bool addReferencesBookmark = true;

            if (item.Template.ID > 0)
            {
                taskDetails.TemplateID = item.Template.ID;

                Template template = templates.Find(t => t.TemplateID == item.Template.ID);
                if (template != null)
                {
                    hasDueDate = template.HasDueDate;
                    addReferencesBookmark = String.IsNullOrEmpty(template.SplitBookmark) || template.SplitBookmark.ToLower() == "[ab_to]";
                }
            }

            taskDetails.SetIfDirty(TaskDetailsValidFields.ToRecipients,
                                   oldItem.TO.Select(x => x.ID).ToArray(),
                                   item.TO.Select(x => x.ID).ToArray());

            taskDetails.SetIfDirty(TaskDetailsValidFields.CcRecipients,
                                   oldItem.CC.Select(x => x.ID).ToArray(),
                                   item.CC.Select(x => x.ID).ToArray());

            if (hasDueDate)
            {
                taskDetails.SetIfDirty(TaskDetailsValidFields.DatePlannedComplete, oldItem.DueDate, item.DueDate);
            }

            taskDetails.SetIfDirty(TaskDetailsValidFields.DateStart, oldItem.StartDate, item.StartDate);

            taskDetails.SetIfDirty(TaskDetailsValidFields.DescriptionHtml, oldItem.Description, item.Description);

            // DescriptionText is sent only when the HTML description was marked as changed, and
            // the DescriptionTextGenerated bit is added with it.
            if (((int)taskDetails.DetailMask & (int)TaskDetailsValidFields.DescriptionHtml) == (int)TaskDetailsValidFields.DescriptionHtml)
            {
                taskDetails.DescriptionText = item.DescriptionText;
                taskDetails.DetailMask |= TaskDetailsValidFields.DescriptionTextGenerated;
            }

            taskDetails.SetIfDirty(TaskDetailsValidFields.Flags, OptionsFlags.None, OptionsFlags.None);

            taskDetails.SetIfDirty(TaskDetailsValidFields.MailOptions, SendMailEnum.No, SendMailEnum.No);

            taskDetails.SetIfDirty(TaskDetailsValidFields.Priority, (PriorityEnum)oldItem.Priority, (PriorityEnum)item.Priority);

            taskDetails.SetIfDirty(TaskDetailsValidFields.Reference, oldItem.Reference, item.Reference);

            taskDetails.SetIfDirty(TaskDetailsValidFields.Subject, oldItem.Subject, item.Subject);

            // Draft or Pending keeps the task unpublished; the move to published itself is done by
            // PublishDoc in UpdateItem.
            taskDetails.SaveAsDraft = item.Status == (int)DocStatus.Draft || item.Status == (int)DocStatus.Pending;

            // The new reminder is matched on the submitted From and the old one on the stored
            // From. Unlike the create path, the date is not converted to UTC here.
            Reminder rm = item.Reminders.FirstOrDefault(x => x.AccountID == item.From.ID);
            DateTime reminderForMe_new = (rm != null && rm.ReminderDate != null) ? ((DateTime)rm.ReminderDate) : Entity.NULL_DATE;

            rm = oldItem.Reminders.FirstOrDefault(x => x.AccountID == oldItem.From.ID);
            DateTime reminderForMe_old = (rm != null && rm.ReminderDate != null) ? ((DateTime)rm.ReminderDate) : Entity.NULL_DATE;

            taskDetails.SetIfDirty(TaskDetailsValidFields.ReminderForMe, reminderForMe_old, reminderForMe_new);


            //set reminders
            List<IDNameItemWithAccessRight> rights = oldItem.Rights.Where(x => x.AccessRight == (int)AccessRightEnum.Originate).ToList();

            // check originator rights
            if (rights != null && rights.Count > 0)
            {
                // Only a delegate who holds an Originate right on the stored item may change
                // shared reminders.
                IEnumerable<long> admins = rights.Select(x => x.ID);

                // check permissions for editing a reminders
                if (admins.Contains(delegateID))
                {
                    taskDetails.RemindersExtra = new List<Reminder>();
                    foreach (Reminder r in item.Reminders)
                    {
                        // Shared reminders are those with both UserID 0 and AccountID 0.
                        if (r.UserID == 0 && r.AccountID == 0)
                        {
                            taskDetails.RemindersExtra.Add(r);
                        }
                    }
                    // The change is sent when shared reminders exist now or the stored item had
                    // reminders with AccountID 0, so removing all of them is sent too.
                    if (taskDetails.RemindersExtra.Count > 0 || oldItem.Reminders.Where(x => x.AccountID == 0).Count() > 0)
                    {
                        taskDetails.SetIfDirty(TaskDetailsValidFields.RemindersExtra, oldItem.Reminders, item.Reminders);
                    }
                }
            }

            taskDetails.ParentReferences = new string[] { };

            return taskDetails;
        }

        /// <summary>
        /// Meeting counterpart of the task create details. An empty TO invites the delegate,
        /// DueDate becomes DateEnd, and flags come straight from the delegate's DefaultOptionFlags.
        /// Apart from its ID, no template values are read.
        /// </summary>
        private MeetingDetails CreateMeetingDetailsFromItemForNew(long delegateID, Item item)
        {
            PrincipalItem delegateItem = DashboardModal.Modal.GetPrincipal(delegateID, true, false);

            MeetingDetails meetingDetails = new MeetingDetails();

            meetingDetails.ParticipentRecipients = item.TO != null && item.TO.Count > 0 ?
                                         item.TO.Select(x => x.ID).Distinct().ToArray() : new long[] { delegateID };
            meetingDetails.AbsentRecipients = new long[] { };
            meetingDetails.CcRecipients = item.CC != null && item.CC.Count > 0 ?
                                         item.CC.Select(x => x.ID).Distinct().ToArray() : new long[] { };
            meetingDetails.DateEnd = item.DueDate != null ? (DateTime)item.DueDate : Entity.NULL_DATE;
            meetingDetails.DateStart = item.StartDate != null ? (DateTime)item.StartDate : Entity.NULL_DATE;
            meetingDetails.DelegatePrivacy = DelegatePrivacyFlags.None;
            meetingDetails.DescriptionHtml = item.Description;
            meetingDetails.DescriptionText = item.DescriptionText;
            meetingDetails.DocParentIDs = new long[] { }; // no set parent in create
            meetingDetails.Flags = (DocFlags)delegateItem.DefaultOptionFlags;
            meetingDetails.FolderID = item.Folder != null && item.Folder.ID > 0 ? item.Folder.ID : (long)DocConstContainer.INBOX_FOLDER;

            long from = delegateID;
            if (item.From != null && item.From.ID > 0)
            {
                from = item.From.ID;
            }

            meetingDetails.FromUser = from;
            meetingDetails.MailOptionsKeys = SendMailEnum.No;
            if (String.IsNullOrEmpty(item.Reference))
            {
                meetingDetails.Reference = Guid.NewGuid().ToString().Replace("-", "");
            }
            else
            {
                meetingDetails.Reference = item.Reference;
            }
            meetingDetails.SaveAsDraft = item.Status == (int)DocStatus.Draft || item.Status == (int)DocStatus.Pending;
            meetingDetails.Subject = item.Subject;
            meetingDetails.TemplateID = item.Template.ID;
            meetingDetails.ReminderForMe = Entity.NULL_DATE;
            meetingDetails.CalendarReference = string.Empty;

            if (item.ParentItems != null && item.ParentItems.Count > 0)
                meetingDetails.DocParentIDs = item.ParentItems.Select(x => x.DocID).ToArray();
            return meetingDetails;
        }

        /// <summary>
        /// Update details for a meeting, comparing recipients, start date, description, reference
        /// and subject. Only Pending keeps the meeting as a draft here, whereas the task path also
        /// counts Draft.
        /// </summary>
        public MeetingDetails CreateMeetingDetailsFromItemForExisting(long delegateID, Item item, Item oldItem)
        {
            MeetingDetails meetingDetails = new MeetingDetails();

            meetingDetails.SetIfDirty(MeetingDetailsValidFields.ParticipentRecipients,
                                   oldItem.TO.Select(x => x.ID).ToArray(),
                                   item.TO.Select(x => x.ID).ToArray());

            meetingDetails.SetIfDirty(MeetingDetailsValidFields.CcRecipients,
                                   oldItem.CC.Select(x => x.ID).ToArray(),
                                   item.CC.Select(x => x.ID).ToArray());

            meetingDetails.SetIfDirty(MeetingDetailsValidFields.DateStart, oldItem.StartDate, item.StartDate);

            meetingDetails.SetIfDirty(MeetingDetailsValidFields.DescriptionHtml, oldItem.Description, item.Description);

            if (((int)meetingDetails.DetailMask & (int)MeetingDetailsValidFields.DescriptionHtml) == (int)MeetingDetailsValidFields.DescriptionHtml)
            {
                meetingDetails.DescriptionText = item.DescriptionText;
                meetingDetails.DetailMask |= MeetingDetailsValidFields.DescriptionTextGenerated;
            }

            meetingDetails.SetIfDirty(MeetingDetailsValidFields.Flags, OptionsFlags.None, OptionsFlags.None);

            meetingDetails.SetIfDirty(MeetingDetailsValidFields.MailOptions, SendMailEnum.No, SendMailEnum.No);

            meetingDetails.SetIfDirty(MeetingDetailsValidFields.Reference, oldItem.Reference, item.Reference);

            meetingDetails.SetIfDirty(MeetingDetailsValidFields.Subject, oldItem.Subject, item.Subject);

            meetingDetails.SaveAsDraft = item.Status == (int)DocStatus.Pending;

            meetingDetails.TemplateID = item.Template.ID;

            return meetingDetails;
        }

        /// <summary>
        /// True for any text that parses as a long, negative numbers included.
        /// </summary>
        private bool IsNumber(string str)
        {
            return long.TryParse(str, out var number);
        }

        /// <summary>
        /// Replaces TO and CC with lists in which every entry has a real principal ID.
        /// </summary>
        private void CreateUsersIfNotExsits(Item item, long delegateID)
        {
            item.TO = CreateUsersIfNotExsits(item.TO, delegateID);
            item.CC = CreateUsersIfNotExsits(item.CC, delegateID);
        }


        /// <summary>
        /// Keeps entries whose positive ID is in the principal cache and creates a user from Name
        /// for every other entry, keeping the order. Duplicates are not merged, so the same name
        /// twice leads to two CreateUser calls.
        /// </summary>
        public List<IDNameItem> CreateUsersIfNotExsits(List<IDNameItem> users, long delegateID)
        {
            List<IDNameItem> lst = new List<IDNameItem>();
            foreach (var user in users)
            {
                Principal prin = null;
                if (user.ID > 0)
                {
                    prin = PrincipalCache.GetPrincipal(user.ID);
                }
                if (prin != null)
                {
                    lst.Add(user);
                }
                else
                {
                    long id = CreateUser(user.Name, delegateID);
                    lst.Add(new IDNameItem(id, user.Name));
                }
            }
            return lst;
        }

        /// <summary>
        /// The rebuilt entries carry only ID and Name; any other data on the submitted status items
        /// is not kept.
        /// </summary>
        public List<IDNameItemWithStatus> CreateUsersIfNotExsits(List<IDNameItemWithStatus> users, long delegateID)
        {
            List<IDNameItem> res = CreateUsersIfNotExsits(users.Select(x => (IDNameItem)x).ToList(), delegateID);

            return res.Select(x => new IDNameItemWithStatus() { ID = x.ID, Name = x.Name }).ToList();
        }

        /// <summary>
        /// Numeric entries are kept as written, without checking that the principal exists, and
        /// other entries become new users. Empty entries are dropped, so "7,,abc" gives "7,"
        /// followed by the new ID.
        /// </summary>
        public string CreateUsersIfNotExsits(string users, long delegateID)
        {
            string newUsersString = "";
            string separator = "";

            if (!String.IsNullOrEmpty(users))
            {
                string[] arr = users.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string str in arr)
                {
                    if (IsNumber(str))
                    {
                        newUsersString += separator + str;
                    }
                    else
                    {
                        long id = CreateUser(str, delegateID);
                        newUsersString += separator + id;
                    }
                    separator = ",";
                }
            }
            return newUsersString;
        }

        /// <summary>
        /// Creates a user in the delegate's sub-domain, falling back to the current principal when
        /// the delegate is not found. The given text is passed in two of the argument positions,
        /// with empty strings for the others.
        /// </summary>
        private long CreateUser(string email, long delegateID)
        {
            PrincipalItem delegateItem = DashboardModal.Modal.GetPrincipal(delegateID, false, false);

            if (delegateItem == null)
            {
                delegateItem = PrincipalInfo.GetPrincipal(false, false);
            }

            User user = UsersLogic.CreateUser(email, "", email, "", delegateItem.SubDomainID);

            return user.PrincipalID;
        }

        /// <summary>
        /// Builds one task per recipient under the parent docID. Recipients come from TO, or from
        /// the template's SplitBookmark. Groups are expanded to their members, and duplicates are
        /// removed in first-seen order. Fewer than two resulting recipients is refused.
        /// </summary>
        private List<Item> splitTaskToRecipientsFromItem(long delegateID, long docID, Item item, TemplatesFields templatesFields)
        {
            if (item == null)
                return null;

            List<Item> lst = new List<Item>();

            List<long> recipientIdsLst = new List<long>();
            string str = string.Join(",", item.TO.Select(x => x.ID));
            // A non-LogicException while reading the bookmark, including a template missing from
            // TemplatesDic, falls back to the TO IDs; a LogicException reaches the caller.
            try
            {
                if (!String.IsNullOrEmpty(templatesFields.TemplatesDic[item.Template.ID].SplitBookmark))
                {
                    str = GetRecipientsFromBookmark(templatesFields.TemplatesDic[item.Template.ID].SplitBookmark, item, templatesFields);
                }
            }
            catch (Exception e)
            {
                str = string.Join(",", item.TO.Select(x => x.ID));
                if (e is LogicException)
                    throw e;
            }
            long[] recipientIDs = SplitRecipients(str);
            foreach (long recipientID in recipientIDs)
            {
                Principal principal = PrincipalCache.GetPrincipal(recipientID);
                if (principal.PrincipalType == PrincipalTypeEnum.Group)
                {
                    List<Principal> members = ((Group)principal).Members;
                    foreach (Principal p in members)
                    {
                        if (!recipientIdsLst.Contains(p.EntityID))
                        {
                            recipientIdsLst.Add(p.EntityID);
                        }
                    }
                }
                else
                {
                    if (!recipientIdsLst.Contains(recipientID))
                    {
                        recipientIdsLst.Add(recipientID);
                    }
                }
            }
            if (recipientIdsLst.Count < 2)
            {
                // will not do split to one recipient
                throw new LogicException(Shared.Resources.Enums.ValidationError.NoSplitOneRecipient, ServerErrorCodes.FieldEmptyOrInvalid);
            }
            return saveTaskToRecipientsFromItem(recipientIdsLst, docID, item, delegateID, templatesFields);
        }

        /// <summary>
        /// The bookmark text has its first and last character removed and is split on underscores.
        /// [AB_12] reads the USER field 12, whose Key is a comma list of IDs; [AB_TO] and [AB_CC]
        /// take the item's recipients; [ABR_5_7] goes through ReturnIdsABR with link field 5 and
        /// field 7. Other prefixes throw SplitRecipientError2, and an empty result throws
        /// SplitRecipientError1.
        /// </summary>
        private string GetRecipientsFromBookmark(string Bookmark, Item item, TemplatesFields templateFields)
        {
            string str = "";
            string[] bookmarkDetails = Bookmark.Substring(1, Bookmark.Length - 2).Split('_'); // remove "[" and "]" and split

            if (bookmarkDetails.Length > 1)
            {
                switch (bookmarkDetails[0].ToLower())
                {
                    case "ab": // fieldID
                        {
                            long fieldID;
                            if (long.TryParse(bookmarkDetails[1], out fieldID))
                            {
                                try
                                {
                                    Field field = templateFields.FieldsDic.ContainsKey(fieldID) ? templateFields.FieldsDic[fieldID] : null;
                                    FieldValue fieldValue = item.FieldsValues.Where(i => i.FieldID == fieldID).FirstOrDefault();
                                    // A field that is missing or not of type USER is refused. A
                                    // USER field with an empty Key leaves the result empty, which
                                    // then throws SplitRecipientError1.
                                    if (field != null && field.DataType == (int)FieldDataTypeEnum.USER) // type USER
                                    {
                                        if (!String.IsNullOrEmpty(fieldValue.Key))
                                        {
                                            str = fieldValue.Key;
                                        }
                                    }
                                    else
                                    {
                                        throw new LogicException(Shared.Resources.Enums.ValidationError.SplitRecipientError3, ServerErrorCodes.FieldEmptyOrInvalid);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Other errors, such as a missing value for the field, are
                                    // only logged, leaving the result empty.
                                    Log.GetLog().Error("Failed to split recipients according the field " + fieldID, ex);
                                    if (ex is LogicException)
                                    {
                                        throw ex;
                                    }
                                }
                            }
                            else if (bookmarkDetails[1].ToLower() == "to")
                            {
                                str = string.Join(",", item.TO.Select(x => x.ID));
                            }
                            else if (bookmarkDetails[1].ToLower() == "cc")
                            {
                                if (item.CC != null && item.CC.Count > 0)
                                {
                                    str = string.Join(",", item.CC.Select(x => x.ID));
                                }
                            }
                            break;
                        }
                    case "abr": // relation item (aliasTableID_bookmark)
                        {
                            // The link field ID must parse and a third part must exist. Either
                            // failure is not a LogicException, so splitTaskToRecipientsFromItem
                            // falls back to TO.
                            string value = ReturnIdsABR(item, long.Parse(bookmarkDetails[1]), bookmarkDetails[2], templateFields);
                            str = value != null ? value : "";
                            break;
                        }
                    default:
                        throw new LogicException(Shared.Resources.Enums.ValidationError.SplitRecipientError2, ServerErrorCodes.FieldEmptyOrInvalid);
                }
            }

            if (String.IsNullOrEmpty(str))
            {
                throw new LogicException(Shared.Resources.Enums.ValidationError.SplitRecipientError1, ServerErrorCodes.FieldEmptyOrInvalid);
            }

            return str;

        }

        /// <summary>
        /// Reads recipients from items linked through a link field. Value holds records separated
        /// by "||"; each record is split on "|", with the item ID in its second part, so
        /// "ext1|501||ext2|502" gives items 501 and 502. From each item it takes the Key of the
        /// USER field named by the field argument, or the item's TO or CC IDs, and joins the parts
        /// with ", ". Errors that are not LogicExceptions are logged, and the IDs collected so far
        /// are returned.
        /// </summary>
        private string ReturnIdsABR(Item item, long linkFieldID, string field, TemplatesFields templateFields)
        {
            string res = "";
            string sep = "";
            FieldValue linkField = item.FieldsValues.Where(i => i.FieldID == linkFieldID).FirstOrDefault();
            // can be multiple rows so return it fixed from here via loop
            try
            {
                if (linkField != null && !String.IsNullOrEmpty(linkField.Value))
                {
                    string[] linkFieldArr = linkField.Value.Split(new string[] { "||" }, StringSplitOptions.None);
                    foreach (string str in linkFieldArr)
                    {
                        {
                            string[] arr = str.Split('|');

                            if (arr.Length > 1)
                            {
                                string id = arr[1];
                                long itemID;
                                if (long.TryParse(id, out itemID)) // externalID, internalID
                                {
                                    Log.GetLog().Debug("Getting item " + itemID);
                                    // Related items are read under the system principal with the
                                    // Admin role, not as the caller.
                                    PrincipalItem principal = new PrincipalItem()
                                    {
                                        PrincipalID = (long)PrincipalConstContainer.SYSTEM,
                                        Role = UserRoleEnum.Admin.ToString(),
                                    };
                                    Item relatedItem = WebModal.Modal.GetItem(principal, (long)PrincipalConstContainer.SYSTEM, itemID, true, -1);
                                    Log.GetLog().Debug("Getting value from related item " + itemID);
                                    long fieldID;
                                    if (long.TryParse(field, out fieldID))
                                    {
                                        try
                                        {
                                            // The field is looked up in the current
                                            // templateFields, not in the related item's template.
                                            Field f = templateFields.FieldsDic.ContainsKey(fieldID) ? templateFields.FieldsDic[fieldID] : null;
                                            FieldValue fieldValue = relatedItem.FieldsValues.Where(i => i.FieldID == fieldID).FirstOrDefault();
                                            if (f != null && f.DataType == (int)FieldDataTypeEnum.USER)
                                            {
                                                if (!String.IsNullOrEmpty(fieldValue.Key))
                                                {
                                                    res += sep + fieldValue.Key;
                                                }
                                            }
                                            else
                                            {
                                                throw new LogicException(Shared.Resources.Enums.ValidationError.SplitRecipientError3, ServerErrorCodes.FieldEmptyOrInvalid);
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            Log.GetLog().Error("Failed to split recipients according the field " + fieldID + " from the related item " + itemID, ex);
                                            if (ex is LogicException)
                                            {
                                                throw ex;
                                            }
                                        }
                                    }
                                    else if (field.ToLower() == "to")
                                    {
                                        res += sep + string.Join(",", relatedItem.TO.Select(x => x.ID));
                                    }
                                    else if (field.ToLower() == "cc")
                                    {
                                        if (relatedItem.CC != null && relatedItem.CC.Count > 0)
                                        {
                                            res += sep + string.Join(",", relatedItem.CC.Select(x => x.ID));
                                        }
                                    }
                                    else
                                    {
                                        // Any field text other than a number, to or cc is refused
                                        // with SplitRecipientError1.
                                        throw new LogicException(Shared.Resources.Enums.ValidationError.SplitRecipientError1, ServerErrorCodes.FieldEmptyOrInvalid);
                                    }
                                    sep = ", ";
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.GetLog().Error("Failed to split recipients according the related field " + linkFieldID, ex);
                if (ex is LogicException)
                {
                    throw ex;
                }
            }
            return res;
        }


        /// <summary>
        /// Creates one task per recipient from copies of item. Each copy has a fresh reference, no
        /// split flag, the original document as its only parent and the recipient as its only TO.
        /// Custom fields are converted again for every copy, so key-field checks run per copy.
        /// After all copies are created, the parent task is passed to DisableScheduledItemIfneeded.
        /// </summary>
        private List<Item> saveTaskToRecipientsFromItem(List<long> recipientIDs, long docID, Item item, long delegateID, TemplatesFields templatesFields)
        {
            List<Item> itemList = new List<Item>();
            TaskLogic taskLogic = (TaskLogic)GlobalSettings.Logic.TaskLogic;
            foreach (long recipientID in recipientIDs)
            {
                Item newItem = item.Copy(true);

                newItem.Reference = Guid.NewGuid().ToString().Replace("-", "");
                // Clearing the split property means a copy with key-field values passes the split
                // check in UniqueFieldAndSplitItem.
                newItem.SetProperty(ItemPropertiesEnum.SplitItem, SplitItem.None.ToString());
                newItem.ParentItems = new List<ParentItem> { new ParentItem() { DocID = docID } };
                newItem.TO = new List<IDNameItemWithStatus>() { new IDNameItemWithStatus() { ID = recipientID } };

                // DocID is NA while details and custom fields are built, and is replaced by the ID
                // CreateTask returns.
                newItem.DocID = (long)DocConstContainer.NA;

                bool isMaze;
                TaskDetails taskDetails = CreateTaskDetailsFromItemForNew(delegateID, newItem, out isMaze, templatesFields.Templates);
                taskDetails.ToRecipients = new long[] { recipientID };

                HashSet<long> newSubDocList;

                Doc doc = taskLogic.CreateTask(taskDetails, GetCustomFieldsDetails(delegateID, newItem, templatesFields), isMaze, out newSubDocList, false, null, true, false);

                newItem.DocID = doc.EntityID;

                DocCommands.UpdateDetailsTimestamp(doc.EntityID);
                itemList.Add(newItem);

            }
            Task parentTask = DocCache.GetDoc(docID) as Task;
            WebModal.ScheduledItemsModal.DisableScheduledItemIfneeded(parentTask);
            return itemList;
        }


        /// <summary>
        /// Adds one DocID/ChildID row per sub item, loading each sub item again with the delegate's
        /// rights. The parent is this item unless the sub item has more than one parent, in which
        /// case the last parent other than this item is used. For example, parents 10 (this item),
        /// 20 and 30 give a row with DocID 30.
        /// </summary>
        public void GetDicParentChild(DataTable table, Item item, long delegateID)
        {
            if (item.SubItems != null && item.SubItems.Count > 0)
            {
                long docId;
                foreach (Item subItem in item.SubItems)
                {
                    docId = item.DocID;
                    Item fullItem = WebModal.Modal.GetItem(delegateID, subItem.DocID, true, -1);
                    //if sub item has more then one parents add the correct parent
                    if (fullItem.ParentItems != null && fullItem.ParentItems.Count > 1)
                    {
                        foreach (ParentItem parentItem in fullItem.ParentItems)
                        {
                            if (parentItem.DocID != item.DocID)
                            {
                                docId = parentItem.DocID;
                            }
                        }
                    }
                    DataRow row = table.NewRow();
                    row["DocID"] = docId;
                    row["ChildID"] = fullItem.DocID;
                    table.Rows.Add(row);
                }
            }
        }


        /// <summary>
        /// Renders the document to an HTML preview for the delegate, then copies it, together with
        /// the document's XML, into the ExportPathUrl folder. The preview file is created even when
        /// that setting is empty, but nothing is copied. With the integration setting on, a
        /// relations XML is also written and the file names get a group prefix: group ID 4,
        /// document 900 and subject Plan give 4_900_Plan.html, 4_900_Plan.xml and
        /// 4_900_relations_Plan.xml. Each write is wrapped on its own, so a failure is logged and
        /// the others still run.
        /// </summary>
        public void CreateItemHtml(long delegateID, long docID, string subject)
        {
            Doc doc = DocCache.GetDoc(docID);
            CDocDataSet ds = DataUtil.ConvertToClientDocDataSet(doc, ClientDataSetOptions.None);
            Principal principal = PrincipalCache.GetPrincipal(delegateID);
            string originalFilePath = GetCDocHtml(ds, principal);

            string exportPathUrl = SettingsModal.Modal.GetServerSettings("ExportPathUrl", "");
            bool ObbedexIntegration = SettingsModal.Modal.GetServerSettings("ObbedexIntegration", false);
            string subGroupLookupID = "";
            DataTable parentChildTable = new DataTable();
            parentChildTable.Columns.Add("DocID", typeof(Int64));
            parentChildTable.Columns.Add("ChildID", typeof(Int64));
            if (ObbedexIntegration)
            {
                Item item = WebModal.Modal.GetItem(delegateID, docID, true, -1);
                GetDicParentChild(parentChildTable, item, delegateID);
                // The group field ID comes from GridLogic. Only the first value's Key is used, and
                // it is matched by name against the delegate's group lookup values.
                List<FieldValue> fieldValue = item.FieldsValues.Where(fv => fv.FieldID == GridLogic.Modal.GroupFieldID()).ToList();
                if (fieldValue.Count > 0 && !String.IsNullOrEmpty(fieldValue[0].Key))
                {
                    string groupLookupValue = fieldValue[0].Key;
                    GroupItem groups = WebModal.Modal.GetGroups(delegateID, true);
                    List<DelegateItem> groupItem = groups.GroupLookupValues.Where(glv => glv.Name == groupLookupValue.ToString()).ToList();
                    if (groupItem.Count > 0)
                    {
                        // The prefix is the first matching group's ID followed by an underscore;
                        // without a match the file names have no prefix.
                        subGroupLookupID = subGroupLookupID + groupItem[0].ID + "_";
                    }
                }
            }
            // The subject is passed through ReplaceIllegalCharacterInTextForExport before it
            // becomes part of the file names below.
            subject = TaskLogic.ReplaceIllegalCharacterInTextForExport(subject);
            if (!string.IsNullOrEmpty(exportPathUrl))
            {
                try
                {
                    // Overwrites any existing file; a failed copy is logged at Info level only.
                    File.Copy(originalFilePath, exportPathUrl + "/" + subGroupLookupID + docID + "_" + subject + ".html", true);
                }
                catch (Exception e)
                {
                    Log.GetLog().Info("Exception occured when creating preview HTML PAGE for obbedex", e);
                }
                try
                {
                   
                    File.WriteAllText(exportPathUrl + "/" + subGroupLookupID + docID + "_" + subject + ".xml", ds.GetXml());
                }
                catch (Exception e)
                {
                    Log.GetLog().Error("Exception occured when creating XML doc for obbedex", e);
                }
                if (ObbedexIntegration)
                {
                    try
                    {
                        // WriteXml names each row element after the table, so every parent-child
                        // pair is written as a Relation element.
                        parentChildTable.TableName = "Relation";
                        string result;
                        using (var sw = new System.IO.StringWriter())
                        {
                            parentChildTable.WriteXml(sw);
                            result = sw.ToString();
                        }

                        File.WriteAllText(exportPathUrl + "/" + subGroupLookupID + docID + "_relations_" + subject + ".xml", result);
                    }
                    catch (Exception e)
                    {
                        Log.GetLog().Error("Exception occured when creating XML doc for obbedex", e);
                    }
                }
            }
        }

        /// <summary>
        /// Renders the client data set to a preview file and returns its path. The culture is set
        /// from the session user rather than from principal, while the printer renders for
        /// principal's EntityID. Attributes and sub items are included; attachments and updates are
        /// left out.
        /// </summary>
        private string GetCDocHtml(CDocDataSet doc, Principal principal)
        {
            DocPrintOptions options = new DocPrintOptions()
            {
                FitToPage = true,
                ItemDisplayAttachments = false,
                ItemDisplayAttributes = true,
                ItemDisplayUpdates = false,
                ItemNumUpdates = 0,
                SubItemDisplayAttributes = true,
                SubItemDisplayResponseFields = true,
                SubItemDisplaySubItems = true,
                SubItemDisplayUpdates = false,
                SubItemNumUpdates = 0
            };

            CommonSessionInfo sessionInfo = CommonSessionInfo.GetThreadSession();
            Principal currentPrincipal = PrincipalCache.GetPrincipal(sessionInfo.UserID);
            CultureHelper.SetCurrentCulture(currentPrincipal);
            CDocPrinter printer = new CDocPrinter(principal.EntityID, options);
            string originalFilePath = printer.CreatePreviewFile(doc);

            return originalFilePath;
        }

        /// <summary>
        /// Single-ID form of the string overload below.
        /// </summary>
        public static void UpdateTStemp(long docID)
        {
            UpdateTStemp(docID.ToString());
        }

        /// <summary>
        /// Builds the UpdateDocsTStamp stored procedure call for the given ID text and executes it
        /// immediately on the database returned by GetDB(false).
        /// </summary>
        public static void UpdateTStemp(string docIDs)
        {
            Sql queryTSTemp = SelraNia.Shared.Web.Common.Entities.TopSql.StoredProcedures.SelraNia.UpdateDocsTStamp(docIDs);
            Database db = WebModal.Modal.GetDB(false);
            db.Execute(queryTSTemp);
        }
    }
}
