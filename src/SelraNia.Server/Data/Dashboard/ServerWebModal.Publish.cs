/*
 * Handles publishing and saving of items. Publish requests are stored as ABDocPublish records
 * keyed by GUID, both in an in-process entity cache and in the database. Status queries read the
 * database first. For GUIDs the database lacks, they fall back to the cache and report only cached
 * entries that have failed. Stored records become DocPublishItem results, carrying a user-facing
 * error taken from serialized exception JSON and the item JSON with its HTML decoded. Saving
 * decodes HTML and merges an existing item with its stored version, then saves it and records
 * follow-up activity and bound-view work.
 */
using SelraNia.Common.ExitPoints;
using SelraNia.Common.Logging;
using SelraNia.Common.Types;
using SelraNia.Common.Utilities;
using SelraNia.Server.Common;
using SelraNia.Server.Common.Helpers;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Server.Utilities;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using SelraNia.Shared.Web.Common.Entities.Views;
using SelraNia.Shared.Web.Common.Helpers;
using Newtonsoft.Json;
using NPoco;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO.Compression;
using System.Linq;
using ItemPropertiesEnum = SelraNia.Shared.Web.Common.Entities.Enums.ItemPropertiesEnum;

namespace SelraNia.Server.Data.Dashboard
{
    public partial class ServerWebModal : BaseModal
    {
        #region Doc Publish Methods

        /// <summary>
        /// Records a publish request for the current principal with status PUBLISHING and Active
        /// true, writing it first to the cache and then to the database so that other servers can
        /// read the state.
        /// </summary>
        private void InsertToPublishQueue(string guid, long delegateID, string itemJSON)
        {
            Log.Debug("Entering InsertToPublishQueue, guid: " + guid);
            var principal = PrincipalInfo.GetPrincipal();
            var docPublish = new SelraNia.Shared.Web.Common.Entities.TopSql.ABDocPublish
            {
                GUID = guid,
                Error = "",
                JSON = itemJSON,
                PublishDate = DateTime.Now,
                Status = (int)DocPublishStatusEnum.PUBLISHING,
                PrincipalID = principal.PrincipalID,
                DelegateID = delegateID,
                Active = true
            };

            // The cache entry is what GetDocPublishStatus falls back to for a GUID that has no
            // database row yet.
            Shared.Web.Common.Entities.EntityBaseCache<SelraNia.Shared.Web.Common.Entities.TopSql.ABDocPublish>.SaveItem(guid, docPublish);

            // Insert/Update to db - to support state between servers
            var db = GetDB();
            // Deleting by GUID before inserting makes a repeated GUID replace the earlier row
            // instead of adding a second row with the same GUID.
            var sql = "DELETE FROM ABDocPublish WHERE GUID = @0";
            db.Execute(sql, guid);
            db.Insert(docPublish);

            Log.Debug("Exiting InsertToPublishQueue, guid: " + guid);
        }

        /// <summary>
        /// Returns publish states only for GUIDs that belong to the current principal. A database
        /// row is returned whatever its status, while a cache-only entry is returned only if it
        /// failed.
        /// </summary>
        public List<DocPublishItem> GetDocPublishStatus(long delegateID, List<string> guidList)
        {
            Log.Debug("Entering GetDocPublishStatus, delegateID: " + delegateID + ", guidList: [" + string.Join(",", guidList) + "]");
            var principal = PrincipalInfo.GetPrincipal();
            var db = GetDB();

            var docPublishes = db.FetchWhere<ABDocPublish>(dp => dp.PrincipalID == principal.PrincipalID && guidList.Contains(dp.GUID));
            // Holds the GUIDs already answered, so the cache pass below skips them and a GUID
            // repeated in guidList is reported from the cache at most once.
            var sentGUIDHash = new HashSet<string>();
            var publishItems = new List<DocPublishItem>();
            if (docPublishes != null)
            {
                foreach (var docPublish in docPublishes)
                {
                    DocPublishItem publishItem = ParseDocPublish(docPublish, true);
                    sentGUIDHash.Add(docPublish.GUID);
                    publishItems.Add(publishItem);
                }
            }
            // if a publish failed in ths middle of processing, it will not be recorded to the db (it will, only after compilation) 
            // therefore we must check the cache for the processes that failed (either compilation or else)         
            foreach (var guid in guidList)
            {
                if (!sentGUIDHash.Contains(guid))
                {
                    var docPublish = Shared.Web.Common.Entities.EntityBaseCache<SelraNia.Shared.Web.Common.Entities.TopSql.ABDocPublish>.GetItem(guid);

                    // the item sent could have get to the DB, but the client doesn't know it yet and asking for DocPublish status
                    if (docPublish != null && (docPublish.PrincipalID == principal.PrincipalID || docPublish.PrincipalID == -1))
                    {
                        // The GUID is marked as handled even when its status is not a failure. For
                        // example, a cached entry still in PUBLISHING is skipped below and the
                        // caller receives nothing for that GUID.
                        sentGUIDHash.Add(guid);
                        // only bring this doc publish if it failed
                        if (docPublish.Status == (int)DocPublishStatusEnum.COMPILATION_FAILED || docPublish.Status == (int)DocPublishStatusEnum.GENERAL_FAILURE)
                        {
                            DocPublishItem publishItem = ParseDocPublish(docPublish, true);
                            publishItems.Add(publishItem);
                        }
                    }
                }
            }

            Log.Debug("Exiting GetDocPublishStatus");
            return publishItems;
        }

        /// <summary>
        /// Lists every database row of the current principal that is still Active, whatever its
        /// status. It never consults the cache, and rows turned off by DisableDocPublish drop out
        /// of the list.
        /// </summary>
        public List<DocPublishItem> GetAllPendingDocPublishes()
        {
            Log.Debug("Entering GetAllPendingDocPublishes");
            var principal = PrincipalInfo.GetPrincipal();
            var publishItems = new List<DocPublishItem>();
            var db = GetDB();
            var docPublishes = db.FetchWhere<ABDocPublish>(dp => dp.PrincipalID == principal.PrincipalID && dp.Active == true);
            foreach (var docPublish in docPublishes)
            {
                DocPublishItem publishItem = ParseDocPublish(docPublish, true);
                publishItems.Add(publishItem);
            }

            Log.Debug("Exiting GetAllPendingDocPublishes");
            return publishItems;
        }

        /// <summary>
        /// Builds the client-facing view of a stored publish record. Error is filled only for
        /// COMPILATION_FAILED with a non-empty Error text, so GENERAL_FAILURE records come back
        /// with Error null. Item stays null unless deserializeItem is true, and every caller in
        /// this class passes true.
        /// </summary>
        private DocPublishItem ParseDocPublish(ABDocPublish docPublish, bool deserializeItem = false)
        {
            var publishItem = new DocPublishItem()
            {
                DelegateID = docPublish.DelegateID,
                PrincipalID = docPublish.PrincipalID,
                Guid = docPublish.GUID,
                Status = docPublish.Status,
                Error = null,
                Item = null
            };

            if (publishItem.Status == (int)DocPublishStatusEnum.COMPILATION_FAILED)
            {
                if (!string.IsNullOrEmpty(docPublish.Error))
                {
                    try
                    {
                        // The error text is parsed twice: as a dynamic object to read its
                        // ClassName, and as an Exception to get its Message.
                        dynamic exception = SelraNia.Shared.Web.Common.Helpers.JSONHelper.ToObject<object>(docPublish.Error);
                        Exception deserializedException = JsonConvert.DeserializeObject<Exception>(docPublish.Error);
                        publishItem.Error = SelraNia.Server.Common.Resources.Strings.GeneralError;
                        Log.Info("returning quick doc failed publish attempt", deserializedException);
                        // Only a LogicException message is passed through to the client. Any other
                        // exception class keeps the generic error text set just above.
                        if ((exception != null) && (exception["ClassName"] == "SelraNia.Common.Logging.LogicException"))
                        {
                            publishItem.Error = deserializedException.Message;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Unparseable error JSON also falls back to the generic message rather
                        // than failing the whole status call.
                        Log.Error("Error Parsing Exception, setting Generic message as Error message", ex);
                        publishItem.Error = SelraNia.Server.Common.Resources.Strings.GeneralError;
                    }
                }
            }

            if (deserializeItem)
            {
                try
                {
                    var item = Shared.Web.Common.Helpers.JSONHelper.ToObject<Item>(docPublish.JSON);
                    // Only the top-level item and its direct sub-items are decoded here. Deeper
                    // sub-items are not decoded, unlike in DecodeSubItemsHtml.
                    DecodeHtml(docPublish.DelegateID, item);

                    if (item.SubItems != null)
                        foreach (var subItem in item.SubItems)
                        {
                            DecodeHtml((long)docPublish.DelegateID, subItem);
                        }

                    publishItem.Item = item;
                }
                catch (Exception ex)
                {
                    // A record with broken item JSON yields an empty Item instead of throwing, so
                    // one bad record does not abort a list built from many.
                    Log.Error("Error Parsing Item, setting default item", ex);
                    publishItem.Item = new Item();
                }
            }

            return publishItem;
        }

        /// <summary>
        /// Clears Active on the current principal's row with this GUID, removing it from
        /// GetAllPendingDocPublishes. An unknown GUID, or one owned by another principal, changes
        /// nothing, and the GUID is returned in every case. The cached entry is left as it is.
        /// </summary>
        public string DisableDocPublish(string guid)
        {
            Log.Debug("Entering DisableDocPublish, guid: " + guid);
            var principal = PrincipalInfo.GetPrincipal();
            var db = GetDB();
            var docPublish = db.FetchWhere<ABDocPublish>(dp => dp.GUID == guid && dp.PrincipalID == principal.PrincipalID).FirstOrDefault();
            if (docPublish != null)
            {
                docPublish.Active = false;
                db.Save(docPublish);
            }
            Log.Debug("Exiting DisableDocPublish");
            return guid;
        }

        /// <summary>
        /// Produces the JSON stored with a publish request. When subItems is given, copies of those
        /// items replace the copy's SubItems. Attachment binary data and hashes are then cleared so
        /// the stored JSON stays small.
        /// </summary>
        private string SerializeItem(Item item, List<Item> subItems)
        {
            var itemCopy = item.Copy(false);
            if (subItems != null)
            {
                itemCopy.SubItems = new List<Item>();
                subItems.ForEach(i => itemCopy.SubItems.Add(i.Copy(false)));
            }
            itemCopy = RemoveAttachmentsBinaryDataForJSON(itemCopy);
            var itemJSON = Shared.Web.Common.Helpers.JSONHelper.ToJSON(itemCopy);
            return itemJSON;
        }

        /// <summary>
        /// strip the binary data
        /// </summary>
        private Item RemoveAttachmentsBinaryDataForJSON(Item item)
        {
            // Works in place and recursively through SubItems at any depth. It returns the same
            // instance it was given. Attachments remain listed, but their BinaryData and Hash are
            // set to null.
            if (item.Attachments != null && item.Attachments.Count > 0)
            {
                foreach (var attach in item.Attachments)
                {
                    attach.BinaryData = null;
                    attach.Hash = null;
                }
            }
            if (item.SubItems != null && item.SubItems.Count > 0)
            {
                for (int j = 0; j < item.SubItems.Count; j++)
                {
                    item.SubItems[j] = RemoveAttachmentsBinaryDataForJSON(item.SubItems[j]);
                }
            }
            return item;
        }

        /// <summary>
        /// Sets principalID to -1 when the request is not flagged IsExternalForm. Otherwise it
        /// becomes the ID of the user who created the external form. A missing ExternalFormID,
        /// which defaults to -1, or an unknown form causes the save to fail with the external-form
        /// save message.
        /// </summary>
        private void SetExternalFormData(out long principalID)
        {
            principalID = -1;
            var formIDString = HttpContextUtils.GetParameterFromContextParams<string>("IsExternalForm", null);
            if (formIDString != null)
            {
                long externalFormID = HttpContextUtils.GetParameterFromContextParams<long>("ExternalFormID", -1);
                Log.Debug($"Entering SetExternalFormData, FormID: {externalFormID}");

                ExternalForm extFormContents;
                try
                {
                    extFormContents = externalFormID > 0 ? WebModal.Modal.GetExternalForm(externalFormID) : null;
                    if (extFormContents == null)
                    {
                        Log.Error($"SetExternalFormData - There is not Form for FormID: {externalFormID}");
                        // This throw is caught just below and rethrown with the same message and
                        // code, so a missing form and a lookup failure look alike to the caller.
                        throw new LogicException(SelraNia.Server.Common.Resources.Strings.ExternalFormErrorMsg_Save, ServerErrorCodes.GENERAL_ERROR_CODE);
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("SetExternalFormData failed!", ex);
                    throw new LogicException(SelraNia.Server.Common.Resources.Strings.ExternalFormErrorMsg_Save, ServerErrorCodes.GENERAL_ERROR_CODE);
                }
                // extFormContents cannot be null here, because every path where it is null throws
                // above.
                Log.Debug($"Exiting SetExternalFormData, createBy: {extFormContents.CreateBy.ID}");
                principalID = extFormContents.CreateBy.ID;
            }
        }

        /// <summary>
        /// For Active items saved through an external form by a validated user, records one
        /// ABExternalDraftItem per DocID, form and login name. Requests without a positive form ID
        /// or a login name add nothing.
        /// </summary>
        private void MarkExternalFormAsDraftItem(Item item)
        {
            if (item.Status == (int)ItemStatusEnum.Active && HttpContextUtils.GetParameterFromContextParams<string>("IsExternalForm", null) != null)
            {
                Log.DebugFormat("Entering MarkExternalFormAsDraftItem DocID:{0}", item.DocID);
                try
                {
                    var formID = HttpContextUtils.GetParameterFromContextParams<long>("ExternalFormID", -1);
                    if (formID > 0)
                    {
                        string loginName = PrincipalInfo.ValidateUser();
                        if (!string.IsNullOrEmpty(loginName))
                        {
                            Log.DebugFormat("MarkExternalFormAsDraftItem ExternalFormID:{0}, LoginName:{1}", formID, loginName);
                            var db = GetDB();
                            // The existence check keeps repeated saves of the same item from
                            // inserting duplicate draft rows.
                            if (db.FetchWhere<ABExternalDraftItem>(e => e.DocID == item.DocID && e.FormID == formID && e.LoginName == loginName).Count == 0)
                            {
                                var draftItem = new ABExternalDraftItem()
                                {
                                    DocID = item.DocID,
                                    FormID = formID,
                                    LoginName = loginName
                                };
                                db.Insert(draftItem);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("MarkExternalFormAsDraftItem failed!!", ex);
                    // Failures are logged and then passed on to the caller, so a failed draft
                    // record fails the save that triggered it.
                    throw ex;
                }
                Log.Debug("Exiting MarkExternalFormAsDraftItem");
            }
        }

        /// <summary>
        /// Shared save path. A delegateID of -1 means the current principal is saving for itself.
        /// It returns the item as saved and reports any save message through errorMsg.
        /// </summary>
        public Item HandleSaveItemInner(long delegateID, Item item, List<Item> subItems, bool dispatcherSubItem, string commentFields, long bindedViewID, string bindedDocIDs, out string errorMsg, bool createRetroactiveRecurrentItem = false, bool async = false)
        {
            Log.Debug("Entering HandleSaveItemInner, delegateID: " + delegateID + ", item: " + item.Subject);
            var principal = PrincipalInfo.GetPrincipal();
            if (delegateID == -1)
            {
                delegateID = principal.PrincipalID;
            }

            // The templates are fetched once and shared by both decode calls, rather than looked
            // up per item.
            var templateWithFields = TemplateModal.Modal.GetTemplates(delegateID, false, dispatcherSubItem);
            DecodeHtml(delegateID, item, dispatcherSubItem, templateWithFields);
            DecodeSubItemsHtml(delegateID, subItems, dispatcherSubItem, templateWithFields);

            // Merge new item with previous version - prevent partial item - especially the start\due dates.
            // item will be merged only if we're not creating new item, both fields are read only and no item inserted.
            if (item.DocID > 0 && !item.IsInFrom(delegateID) && !dispatcherSubItem)
            {
                // The stored version becomes the base. CC and Reminders are taken from the
                // incoming item, and the incoming field values are merged over it. Start and due
                // dates from the incoming item are kept only when CanModifyDates allows; otherwise
                // the stored dates stay.
                var prevItem = WebModal.Modal.GetItem(delegateID, item.DocID, false, -1, false, null);
                //we need to save the cc users since the we override the item and lose the cc users
                prevItem.CC = item.CC;
                var startDate = item.StartDate;
                var dueDate = item.DueDate;
                prevItem.Reminders = item.Reminders;
                item = WebModal.Modal.MergeItemFieldsValues(prevItem, item.FieldsValues);
                if (WebModal.Modal.CanModifyDates(delegateID, item))
                {
                    item.StartDate = startDate;
                    item.DueDate = dueDate;
                }
            }

            // wfDiagram stays empty in this method and is passed as is to AddActivity.
            string wfDiagram = string.Empty;

            if (item.Template.ID > 0)
            {
                var template = TemplateModal.Modal.GetCachedTemplate(delegateID, item.Template.ID, dispatcherSubItem);
                if (template != null && template.SubTypes != null && template.SubTypes.Count > 0)
                {
                    foreach (var subType in template.SubTypes)
                    {
                        // If any subtype of the item's template has an auto-insertion view and the
                        // item is currently being auto-inserted, the save is aborted before
                        // anything is written.
                        if ((subType.AutoInsertionViewID > 0) && (WebModal.Modal.IsInAutoInsertion(item.DocID)))
                        {
                            Log.Error(String.Format("Item {0} is in the middle of auto insertion, canceling save/publish", item.DocID));
                            throw new LogicException(SelraNia.Shared.Resources.Messages.Validations.AutoInsertionInProgress, ServerErrorCodes.MESSAGE_CODE);
                        }
                    }
                }
            }

            // only create new parsed attachment in case all conditions complied:
            // process important publish, item is new, item saved as draft - shorten the process of ocr & combinedwords & mind map
            bool createParsedAttachment = !item.GetProperty(ItemPropertiesEnum.ImportantPublish) || (item.Status != (int)ItemStatusEnum.Active && item.Status != (int)ItemStatusEnum.Important);

            item = WebModal.Modal.SaveItem(delegateID, item, out errorMsg, subItems, dispatcherSubItem, null, true, createRetroactiveRecurrentItem, createParsedAttachment, null, 0, async, null, dispatcherSubItem, false);

            if (commentFields != "")
            {
                // Comment fields are recorded as a PartiallySaved activity only when the saved
                // item is neither Active nor Important. An empty commentFields skips this step
                // entirely.
                if (!(item.Status == (int)ItemStatusEnum.Active || item.Status == (int)ItemStatusEnum.Important))
                {
                    commentFields = HtmlHelper.DecodeHtml(commentFields);
                    StandAloneCommands.AddActivity(item.DocID, delegateID, principal.PrincipalID, ActivityTypeEnum.PartiallySaved, commentFields, commentFields, wfDiagram);
                }
            }

            if (bindedViewID > 0)
            {
                // The binding is queued with the DocID of the saved item, so a newly created item
                // is bound under its assigned ID. bindedDocIDs must be a JSON array of numbers.
                var bindedViewInfo = new BindViewInfo();
                bindedViewInfo.DocID = item.DocID;
                bindedViewInfo.ViewID = bindedViewID;
                bindedViewInfo.DocIDs = Shared.Web.Common.Helpers.JSONHelper.ToObject<List<long>>(bindedDocIDs);
                BindViewLogic.Modal.AddToQueue(principal.PrincipalID, delegateID, bindedViewInfo);
            }

            Log.Debug("Exiting HandleSaveItemInner, item: " + item.DocID + " - " + item.Subject);
            return item;
        }

        /// <summary>
        /// Saves the item and returns it as JSON. The ImportantPublish flag is read before the save
        /// because the item instance is replaced by the saved one.
        /// </summary>
        public string HandleSaveItem(long delegateID, Item item, List<Item> subItems, bool dispatcherSubItem, string commentFields, long bindedViewID, string bindedDocIDs, bool createRetroactiveRecurrentItem)
        {
            string errorMsg;
            bool isImportantPublish = item.GetProperty(ItemPropertiesEnum.ImportantPublish);

            item = HandleSaveItemInner(delegateID, item, subItems, dispatcherSubItem, commentFields, bindedViewID, bindedDocIDs, out errorMsg, createRetroactiveRecurrentItem);

            if (isImportantPublish)
            {
                // For an important publish that ended Active or Important, only DocID and Status
                // are returned, so the client does not receive the full saved item.
                if (item.Status == (int)ItemStatusEnum.Active || item.Status == (int)ItemStatusEnum.Important)
                    item = new Item()
                    {
                        DocID = item.DocID,
                        Status = item.Status
                    };
            }

            string result = Shared.Web.Common.Helpers.JSONHelper.ToJSON(item);
            // With a save message, the JSON becomes an object with Item and ErrorMsg. Otherwise it
            // is the bare item, so callers must handle both shapes.
            if (!string.IsNullOrEmpty(errorMsg))
            {
                var singleResult = new { Item = item, ErrorMsg = errorMsg };
                result = Shared.Web.Common.Helpers.JSONHelper.ToJSON(singleResult);
            }

            return result;
        }

        /// <summary>
        /// Decodes every sub-item depth-first through all nesting levels, reusing the caller's
        /// templates. A null list, at any level, is skipped.
        /// </summary>
        public void DecodeSubItemsHtml(long delegateID, List<Item> subItems, bool ignoreDelegationPermissions, SelraNia.Shared.Web.Common.Entities.Templates.TemplatesFields templateWithFields = null)
        {
            if (subItems != null)
                foreach (var subItem in subItems)
                {
                    DecodeHtml(delegateID, subItem, ignoreDelegationPermissions, templateWithFields);
                    DecodeSubItemsHtml(delegateID, subItem.SubItems, ignoreDelegationPermissions, templateWithFields);
                }
        }
        #endregion Doc Publish Methods
    }
}
