/*
 * Saves items and their sub-items, then refreshes what depends on them: the stored sub-item JSON,
 * a database JSON cache row, an optional Elasticsearch document and activity records. The public
 * SaveItem sets the thread session and publishes through PublishItem. It then distributes
 * ItemSaved for items that already existed, can reload the result and re-save dependent sub-items
 * recursively, and finishes by queuing UpdateItemJSONCache. UpdateSubItem handles one sub-item
 * inside a parent save: it recalculates the hierarchy, saves the sub-item and every affected item,
 * and queues parent links for the caller. Other members check template date rules and
 * session-based save rights, and build AddActivity SQL text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

using SelraNia.Shared.Web.Common;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Templates;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Helpers;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Common.Types;
using SelraNia.Common.Logging;
using SelraNia.Server.Utilities;
using SelraNia.Common.Entities;
using SelraNia.Common.ExitPoints;
using System.Data;
using System.Data.SqlClient;
using Dapper;
using Nest;
using SelraNia.Server.Common.Resources;
using NPoco;
using SelraNia.Server.Logic;
using Attachment = SelraNia.Shared.Web.Common.Entities.Attachment;
using Field = SelraNia.Shared.Web.Common.Entities.Templates.Field;
using User = SelraNia.Common.Entities.User;
using LookupValue = SelraNia.Shared.Web.Common.Entities.Templates.LookupValue;
using DbType = System.Data.DbType;

namespace SelraNia.Server.Data.Dashboard
{
    public partial class ServerWebModal : BaseModal
    {
        /// <summary>
        /// Handles one sub-item while its parent is saved. The sub-item's DocID is always added to
        /// the sort order. Parent IDs are fixed and parent links queued only when the sub-item is
        /// new or flagged ReCalcSubTree. Recalculation and the save happen only with that flag.
        /// subItem is passed by ref because the saved result replaces it for the caller.
        /// </summary>
        private void UpdateSubItem(long principalID, long delegateID, Item item, TemplatesFields templatesFields, bool isNew, bool dispatcherSubItem, ItemEvent? itemEvent, bool enforceRequiredFields, ref List<long> subItemsSortOrder, ref Item subItem, Dictionary<long, long> subItemIDsDic, Dictionary<long, HashSet<long>> existingSubItemsParentIDsDic, ref List<AddToParentData> addToParentsList)
        {
            try
            {
                Log.DebugFormat("UpdateSubItem started with principalID: {0}, delegateID: {1}, item: {2}, templateFields: {3}, isNew: {4}, dispatcherSubItem: {5}, itemEvent: {6}, enforceRequiredFields: {7}, subItemsSortOrder: {8}, subItem: {9}, subItemIDsDic: {10}", principalID, delegateID, item != null ? item.DocID : -1, templatesFields != null ? "templatesFields" : "-1", isNew, dispatcherSubItem, itemEvent.HasValue ? itemEvent.Value.ToString() : "", enforceRequiredFields, JSONHelper.ToJSON(subItemsSortOrder), subItem != null ? subItem.DocID : -1, JSONHelper.ToJSON(subItemIDsDic));

                // This happens before any other check, so the caller's sort order also lists
                // sub-items that are neither new nor recalculated, in the order they were visited.
                subItemsSortOrder.Add(subItem.DocID);

                if (subItem.GetProperty(ItemPropertiesEnum.ReCalcSubTree) || isNew)
                {
                    // Runs before the recalculation and save, so the saved sub-item carries the
                    // parent IDs that FixParentIDs settles from subItemIDsDic.
                    bool subItemParentsChanged = FixParentIDs(item, subItemIDsDic, ref subItem);

                    if (subItem.GetProperty(ItemPropertiesEnum.ReCalcSubTree))
                    {
                        bool saved;
                        // The stored copy, read before anything is saved, is passed to the
                        // hierarchy calculation as the old state of this sub-item.
                        Item subOldItem = WebModal.Modal.GetItem(delegateID, subItem.DocID, true);
                        List<Item> subSubItemsList = subItem.SubItems;

                        // The children list goes in by ref and may be replaced. The returned items
                        // are other items the change touches, and each one is saved separately
                        // below.
                        List<Item> affectedItemsList = CalculateItemHierarchyBeforeSave(delegateID, ref subItem, subOldItem, ref subSubItemsList);

                        // Writes the recalculated children back so that the save below sees them.
                        subItem.SubItems = subSubItemsList;

                        // Saved through WebModal.Modal with the dispatcherSubItem flag, and the
                        // result replaces subItem for the caller.
                        subItem = WebModal.Modal.SaveItem(principalID, delegateID, subItem, templatesFields, out saved, dispatcherSubItem, true, itemEvent, enforceRequiredFields);

                        if (affectedItemsList.Count > 0)
                        {
                            bool createPDF = false;

                            // Each affected item is saved on its own. A failure is logged and
                            // reported as PublishingSubItemFailed, and the loop carries on, so one
                            // failing item does not stop the rest or undo the sub-item save.
                            foreach (Item affectedItem in affectedItemsList)
                            {
                                try
                                {
                                    // Passes delegateID as the principal and 1 as the delegate.
                                    // ignoreDelegationPermissions and getItem are both false, so
                                    // there is no reload, and createRetroactiveRecurrentItem is
                                    // true.
                                    SaveItem(delegateID, 1, affectedItem, templatesFields, out createPDF, false, false, itemEvent, enforceRequiredFields, true);
                                }
                                catch (Exception ex)
                                {
                                    Log.Error("Error while saving affected item " + affectedItem.DocID, ex);
                                    // The feature-log payload names the sub-item as Child and the
                                    // affected item as Parent, with the exception message and
                                    // stack trace, and is serialized to JSON.
                                    var failureData = new
                                    {
                                        Child = subItem.DocID,
                                        Parent = affectedItem.DocID,
                                        Exception = ex.Message,
                                        StackTrace = ex.StackTrace
                                    };
                                    FeatureLogic.Instance.LogFeatureUsage(SelraNia.Common.Logging.FeatureCode.PublishingSubItemFailed,
                                    JSONHelper.ToJSON(failureData));
                                }
                            }
                        }
                    }

                    // Reached for both new and recalculated sub-items. It checks
                    // existingSubItemsParentIDsDic and appends to addToParentsList, which the
                    // caller processes later.
                    AddToSubParents(item.DocID, subItem, delegateID, existingSubItemsParentIDsDic, ref addToParentsList);
                }

                Log.DebugFormat("UpdateSubItem finished");
            }
            catch (Exception exception)
            {
                // The failure is logged against the parent's DocID and then rethrown, so the whole
                // parent save fails.
                Log.Error("UpdateSubItem failed for item " + (item != null ? item.DocID : -1), exception);
                throw exception;
            }
        }

        /// <summary>
        /// Update item SubItems column to include new subitems, also updates ABDocs TSTAmp to reflect the changes
        /// </summary>
        /// <param name="item">subitem's parent item</param>
        /// <param name="subItems">subitems list</param>
        public void SaveQuickDocSubItems(Item item, List<Item> subItems)
        {
            // Acts only on quick-doc items whose status is Pending or Proposal. Any other item
            // returns with nothing written and nothing logged.
            bool isQuickDocItem = item.GetProperty(ItemPropertiesEnum.IsQuickDocItem);
            if (isQuickDocItem)
            {
                if (item.Status == (int)StatusEnum.Pending || item.Status == (int)StatusEnum.Proposal)
                {
                    Log.Debug("Entering SaveQuickDocSubItems docID: " + item.DocID);
                    string subItemsJSON = "";
                    try
                    {
                        // A null or empty list writes nothing, so the existing SubItems column is
                        // left as it is and is not cleared.
                        if (subItems != null && subItems.Count > 0)
                        {
                            for (int i = 0; i < subItems.Count; i++)
                            {
                                Item subItem = subItems[i];
                                if (subItem != null)
                                {
                                    // Each sub-item's attachments are prepared in place on the
                                    // caller's objects before the list is serialized.
                                    foreach (Attachment attachment in subItem.Attachments)
                                    {
                                        // An AttachID of zero or less marks an attachment that is
                                        // not stored yet. It is saved alone through
                                        // AddAttachments, and the ID of the first attachment on
                                        // the returned item is copied back.
                                        if (attachment.AttachID <= 0)
                                        {
                                            Item newItem = AddAttachments(attachment.AttachedBy, subItem.DocID, new List<Attachment>() { attachment }, subItem.Reference);
                                            if (newItem != null && newItem.Attachments != null && newItem.Attachments.Count > 0)
                                            {
                                                Attachment savedAttachment = newItem.Attachments[0];
                                                attachment.AttachID = savedAttachment.AttachID;
                                            }
                                        }
                                        // Cleared for every attachment, whether new or not, before
                                        // the list is serialized below, so the stored JSON carries
                                        // no binary data or hash.
                                        attachment.BinaryData = null;
                                        attachment.Hash = null;
                                    }


                                    //set field values text for lookup field types
                                    foreach (FieldValue fieldValue in subItem.FieldsValues)
                                    {
                                        long fieldID = fieldValue.FieldID;
                                        // Fields that cannot be found are skipped, and their
                                        // values stay as given.
                                        Field field = TemplateModal.Modal.GetField(fieldID);
                                        if (field != null)
                                        {
                                            // A single template lookup keeps the lookup ID in Key,
                                            // and Value gets that entry's display text. If Key
                                            // cannot be parsed or no entry matches, Value is left
                                            // unchanged.
                                            if (field.DataType == (int)FieldData.TemplateLookup)
                                            {
                                                long lookupID;
                                                string key = fieldValue.Key;
                                                if (long.TryParse(key, out lookupID))
                                                {
                                                    LookupValue lookupValue = field.LookupValues.Find(lv => lv.ID == lookupID);
                                                    if (lookupValue != null)
                                                    {
                                                        fieldValue.Value = lookupValue.Value;
                                                    }
                                                }
                                            }
                                            else if (field.DataType == (int)FieldData.TemplateMultiLookup)
                                            {
                                                // The keys are comma-separated lookup IDs. Example:
                                                // Key "3,,7", where 3 maps to "Red" and 7 to "Blue",
                                                // gives Value "Red, Blue". Empty entries are dropped
                                                // and unknown IDs are skipped. If no ID matches,
                                                // Value becomes an empty string.
                                                string keys = fieldValue.Key;
                                                if (!string.IsNullOrEmpty(keys))
                                                {
                                                    List<string> keysList = keys.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries).ToList();
                                                    if (keysList.Count > 0)
                                                    {
                                                        string values = "";
                                                        string addText = "";
                                                        for (int j = 0; j < keysList.Count; j++)
                                                        {
                                                            string key = keysList[j];
                                                            long lookupID;
                                                            if (long.TryParse(key, out lookupID))
                                                            {
                                                                LookupValue lookupValue = field.LookupValues.Find(lv => lv.ID == lookupID);
                                                                if (lookupValue != null)
                                                                {
                                                                    values += addText + lookupValue.Value;
                                                                    // The separator only comes into use after the first
                                                                    // match, so the text has no leading comma.
                                                                    addText = ", ";
                                                                }
                                                            }
                                                        }
                                                        fieldValue.Value = values;
                                                    }
                                                }
                                            }
                                        }
                                    }

                                    // Returns the same instance after setting the hierarchy
                                    // property on it and its descendants, so the change shows
                                    // through the subItems list as well.
                                    subItem = SetItemSubItemsListHierarchy(subItem);
                                }
                            }

                            // Serializes the whole list after the in-place changes above:
                            // attachment IDs, cleared binaries, lookup texts and hierarchy
                            // strings.
                            subItemsJSON = JSONHelper.ToJSON(subItems);

                            DynamicParameters parameters = new DynamicParameters();
                            parameters.Add("@DocID", item.DocID, DbType.Int32, ParameterDirection.Input);
                            parameters.Add("@SubItemsJSON", subItemsJSON, DbType.String, ParameterDirection.Input);

                            SqlConnection conn = GetConn();
                            // The sub-item JSON is stored on the meeting row of the parent DocID.
                            string query = "UPDATE ABMeetings SET SubItems = @SubItemsJSON WHERE DocID = @DocID";

                            conn.Execute(query, parameters);

                            // Raising the document timestamp marks the item as changed. The
                            // in-memory TStamp is raised by one to match.
                            query = "UPDATE ABDocs SET TSTamp = TSTamp + 1 WHERE DocID = " + item.DocID;
                            conn.Execute(query);

                            item.TStamp += 1;
                            item.SubItems = subItems;
                            // The top-level hierarchy string is rebuilt from the same list that
                            // was just written, so the in-memory item matches the stored one.
                            item.SetProperty(ItemPropertiesEnum.SubItemsListHierarchy, GetSubItemsList(subItems));

                            Item copiedItem = item.Copy(false);
                            // The item goes back into the item cache under its DocID. The
                            // ItemsCachingTime setting, default 720, is passed as the caching
                            // time.
                            EntityBaseCache<Item>.SaveItem(item.DocID, copiedItem, SettingsModal.Modal.GetServerSettings<int>("ItemsCachingTime", 720));
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors are logged with whatever JSON was built (empty if the failure
                        // came before serialization) and then swallowed, so the caller gets no
                        // signal.
                        Log.Error("Error in SaveQuickDocSubItems, subItemsJSON: " + subItemsJSON, ex);
                    }
                    Log.Debug("Exiting SaveQuickDocSubItems");
                }
            }
        }

        /// <summary>
        /// Works depth-first, so each child's SubItemsListHierarchy is set before its parent's. A
        /// null item or null SubItems is returned unchanged. The item passed in is returned.
        /// </summary>
        private Item SetItemSubItemsListHierarchy(Item item)
        {
            if (item != null && item.SubItems != null)
            {
                for (int i = 0; i < item.SubItems.Count; i++)
                {
                    Item subItem = item.SubItems[i];
                    subItem = SetItemSubItemsListHierarchy(subItem);
                }
                item.SetProperty(ItemPropertiesEnum.SubItemsListHierarchy, GetSubItemsList(item.SubItems));
            }
            return item;
        }

        /// <summary>
        /// Builds "DocID|Subject" pairs joined by "||". Example: DocIDs 12 and 15 with subjects "A"
        /// and "B" give "12|A||15|B". An empty list gives "", and a null Subject gives "12|".
        /// </summary>
        private string GetSubItemsList(List<Item> subItems)
        {
            string addText = "";
            string list = "";
            foreach (Item item in subItems)
            {
                list += addText + item.DocID + "|" + item.Subject;
                addText = "||";
            }
            return list;
        }

        /// <summary>
        /// Loads templates through a principal with ID 1 and the SiteAdmin role. It rejects an item
        /// whose template is not in that set, then saves with userID as both principal and
        /// delegate. SaveItem replaces the thread session, so the session captured on entry is put
        /// back in finally, on success or failure.
        /// </summary>
        public Item CreateItemAsAdmin(long userID, Item item)
        {
            CommonSessionInfo commonSessionInfo = CommonSessionInfo.GetThreadSession();
            try
            {
                PrincipalItem adminPrincipal = new PrincipalItem() { PrincipalID = 1, Role = Shared.Web.Common.Entities.Enums.UserRoleEnum.SiteAdmin.ToString() };
                TemplatesFields templateWithCommands = TemplateModal.Modal.GetTemplates(adminPrincipal, userID, false, true);

                // Throws LogicException with InvalidTemplateInitiator before anything is saved.
                if (!templateWithCommands.TemplatesDic.ContainsKey(item.Template.ID))
                {
                    throw new LogicException(Strings.InvalidTemplateInitiator, ServerErrorCodes.InvalidTemplateInitiator);
                }

                bool createPDF;
                // ignoreDelegationPermissions is true and getItem is false, so the returned item
                // is the result of Publish, not a reload.
                item = SaveItem(userID, userID, item, templateWithCommands, out createPDF, true, false);
                return item;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                CommonSessionInfo.SetThreadSession(commonSessionInfo);
            }
        }
        /// <summary>
        /// True only when the session's AccountID is 1 and the current user is the item's From or
        /// CreatedBy. Any other case is false.
        /// </summary>
        public bool SaveItemWithAdminUserRight(Item item)
        {
            CommonSessionInfo commonSessionInfo = CommonSessionInfo.GetThreadSession();
            if (commonSessionInfo.AccountID == 1)
            {
                if (item.From.ID == commonSessionInfo.UserID || item.CreatedBy.ID == commonSessionInfo.UserID)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Needs AccountID 1 too. The user qualifies as the doc's From, or through a Submitter
        /// right whose PrincipalID is the user and whose DocID matches the doc's EntityID.
        /// </summary>
        public bool SaveItemWithAdminUserRight(SelraNia.Common.Entities.Doc doc)
        {
            CommonSessionInfo commonSessionInfo = CommonSessionInfo.GetThreadSession();
            if (commonSessionInfo.AccountID == 1)
            {
                if (doc.From == commonSessionInfo.UserID)
                {
                    return true;
                }
                foreach (SelraNia.Common.Entities.DocRight accessRight in doc.DocAccessRights)
                {
                    if (accessRight.AccessRight == DocRightsEnum.Submitter && accessRight.PrincipalID == commonSessionInfo.UserID && accessRight.DocID == doc.EntityID)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Takes the principal from the current PrincipalInfo and passes everything else to the
        /// public overload, leaving the later options at their defaults.
        /// </summary>
        private Item SaveItem(long delegateID, Item item, TemplatesFields templatesFields, out bool createPdf, bool ignoreDelegationPermissions = false, bool getItem = true, ItemEvent? itemEvent = null)
        {
            PrincipalItem principalItem = PrincipalInfo.GetPrincipal(false);
            item = SaveItem(principalItem.PrincipalID, delegateID, item, templatesFields, out createPdf, ignoreDelegationPermissions, getItem, itemEvent);
            return item;
        }
        /// <summary>
        /// The DocID on entry decides the path. Above zero means an existing item, which gets
        /// ItemSaved distribution. Below zero means a new item, whose cache entry is also refreshed
        /// under the DocID Publish returns. Zero gets neither.
        /// </summary>
        public Item SaveItem(long principalID, long delegateID, Item item, TemplatesFields templatesFields, out bool createPdf, bool ignoreDelegationPermissions = false, bool getItem = true, ItemEvent? itemEvent = null, bool enforceRequiredFields = true, bool createRetroactiveRecurrentItem = false, bool dispatcherSubItem = false, HashSet<long> subItemsNewList = null, bool calcSubitemsFromParent = false)
        {
            // Captured before Publish because Publish can return the item with a different DocID.
            long addDocID = item.DocID;
            createPdf = false;
            Log.Debug("Entering SaveItem" +
                      " parameters are: principalID: " + principalID +
                      ", delegateID: " + delegateID +
                      ", docID: " + item.DocID +
                      ", ignoreDelegationPermissions: " + ignoreDelegationPermissions.ToString());
            // Sets the thread session to this delegate and principal before publishing. It is not
            // restored here; CreateItemAsAdmin restores it itself.
            PrincipalInfo.SetThreadSession(delegateID, principalID);
            try
            {
                PublishItem publishItem = new PublishItem();
                // The dispatcherSubItem flag is passed in three argument positions of Publish.
                item = publishItem.Publish(delegateID, item, templatesFields, ignoreDelegationPermissions,
                    dispatcherSubItem, out createPdf, dispatcherSubItem,
                    dispatcherSubItem, enforceRequiredFields, createRetroactiveRecurrentItem, subItemsNewList);

                if (addDocID > 0)
                {
                    // ItemSaved distribution is skipped for the AcceptMeetingItem event.
                    if (!itemEvent.HasValue || itemEvent.Value != ItemEvent.AcceptMeetingItem)
                        Distribute(item, DistributionEventTypeEnum.ItemSaved);
                }

                // When getItem is true, the returned item is reloaded from storage with the same
                // permission flag. Otherwise the caller gets Publish's result.
                if (getItem)
                    item = GetItem(delegateID, item.DocID, true, -1, ignoreDelegationPermissions, null, null, true);

                if (calcSubitemsFromParent)
                {
                    // the stored sub items whose calculated fields read this item ([ABP_…]) are recalculated and saved too
                    List<Item> noSubItems = null;
                    Item parent = item;
                    // The call gets no old item and no sub-item list. The recursive saves leave
                    // calcSubitemsFromParent false and getItem false, so the cascade stops after
                    // one level. The local parent is passed by ref, which keeps item itself from
                    // being replaced.
                    foreach (Item subItem in CalculateItemHierarchyBeforeSave(delegateID, ref parent, null, ref noSubItems, false, true))
                    {
                        bool subCreatePdf;
                        SaveItem(principalID, delegateID, subItem, templatesFields, out subCreatePdf, ignoreDelegationPermissions, false, itemEvent, enforceRequiredFields);
                    }
                }

                // Example: entering with DocID -5 and receiving 120 refreshes both -5 and 120. The
                // -5 run only deletes, because rebuilding needs a positive ID.
                UpdateItemJSONCache(addDocID, delegateID, ignoreDelegationPermissions);
                if (addDocID < 0)
                    UpdateItemJSONCache(item.DocID, delegateID, ignoreDelegationPermissions);
            }
            catch (Exception ex)
            {
                // Logged with the DocID, then rethrown.
                Log.Error("SaveItem failed! " + (item != null ? item.DocID : -1), ex);
                throw ex;
            }
            Log.Debug("Exiting SaveItem DocID: " + (item != null ? item.DocID : -1));
            return item;
        }

        /// <summary>
        /// The work is queued through AsyncHelper.RunAsync and this returns at once, so it reads
        /// the item as it is when the work runs. Errors are only logged. The third argument is
        /// passed to GetItem as its permission flag.
        /// </summary>
        public void UpdateItemJSONCache(long docID, long delegateID, bool dispatcherSubItem)
        {
            AsyncHelper.RunAsync(delegate ()
            {
                try
                {
                    Database dbServerProfiler = GetDB(false);
                    var parameters = new
                    {
                        DocID = docID
                    };
                    // The delete comes first, so the old row is gone even when no rebuild follows:
                    // DocID zero or less, delegate 1, item not found, or a later error.
                    string query = "DELETE ABDocCache WHERE DocID = @DocID";
                    dbServerProfiler.Execute(query, parameters);

                    // With delegateID 1, the cache row is removed but not rebuilt. The same
                    // happens when affected items are saved in UpdateSubItem.
                    if (docID > 0 && delegateID != 1)
                    {
                        Item item = GetItem(delegateID, docID, true, -1, dispatcherSubItem, null, null, true);
                        if (item != null)
                        {
                            string ItemJSON = JSONHelper.ToJSON(item);

                            var cacheParameters = new
                            {
                                DocID = docID,
                                JSON = ItemJSON
                            };
                            query = "INSERT INTO ABDocCache VALUES(@DocID, @JSON)";
                            dbServerProfiler.Execute(query, cacheParameters);

                            // A flattened copy for search. Names and values are joined with " , ",
                            // so TO names "A" and "B" give "A , B". Null dates become
                            // DateTime.MinValue, and the full JSON is included.
                            var cider = new CachedItem
                            {
                                Id = item.DocID,
                                Subject = item.Subject ?? "",
                                Template = item.Template.Name ?? "",
                                Description = item.DescriptionText ?? "",
                                From = item.From.Name ?? "",
                                To = string.Join(" , ", item.TO.Select(t => t.Name)),
                                CC = string.Join(" , ", item.CC.Select(t => t.Name)),
                                StartDate = item.StartDate ?? DateTime.MinValue,
                                DueDate = item.DueDate ?? DateTime.MinValue,
                                FieldValues = string.Join(" , ", item.FieldsValues.Select(fv => fv.Value)),
                                Attachments = string.Join(" , ", item.Attachments.Select(a => a.Name)),
                                Folder = item.Folder.Name ?? "",
                                JSON = ItemJSON
                            };

                            // Indexing happens only when ElasticSearchPath is set. The index name
                            // comes from ElasticSearchIndex, or "cacheditem" when that is empty.
                            // NEST takes the document ID from the Id property by convention, so
                            // re-indexing a DocID replaces its document.
                            var indexPath = SettingsModal.Modal.GetServerSettings<string>("ElasticSearchPath", "");
                            if (!string.IsNullOrEmpty(indexPath))
                            {
                                var indexName = SettingsModal.Modal.GetServerSettings<string>("ElasticSearchIndex", "");
                                var client = GetElasticClient();
                                string defaultIndex = !string.IsNullOrEmpty(indexName) ? indexName : "cacheditem";

                                var result = client.Index(cider, idx => idx.Index(defaultIndex));
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("Error in Save item's JSON for docid: " + docID, ex);
                }
            });
        }

        /// <summary>
        /// Returns false unless the template has AllowModifyDate with Allow set. With no field set
        /// (Field is -1) or no listed values, the answer is true. Otherwise it is true only when
        /// the item's first value for that field holds a listed lookup ID. Any exception gives
        /// false, logged with the last errorLine checkpoint.
        /// </summary>
        public bool CanModifyDates(long delegateID, Item item)
        {
            bool rtn = false;
            int errorLine = -1;
            try
            {
                if (item.Template.ID > 0)
                {
                    errorLine = 1;
                    FullTemplate template = TemplateModal.Modal.GetCachedTemplate(delegateID, item.Template.ID);
                    if (template != null)
                    {
                        errorLine = 2;
                        AllowModifyDate allowModifyDates = template.AllowModifyDate;
                        if (allowModifyDates != null && allowModifyDates.Allow)
                        {
                            errorLine = 3;
                            if (allowModifyDates.Field > -1)
                            {
                                // An empty Values list allows the change for any value of the
                                // field.
                                if (allowModifyDates.Values.Count > 0)
                                {
                                    errorLine = 4;
                                    // If the item has no value for the field, the result stays
                                    // false. Only the first matching value is checked.
                                    List<Shared.Web.Common.Entities.Templates.FieldValue> fieldValues = item.FieldsValues.Where(fv => fv.FieldID == allowModifyDates.Field).ToList();
                                    if (fieldValues.Count > 0)
                                    {
                                        errorLine = 5;
                                        // If the field is missing from the template, or has a data
                                        // type other than the three handled below, the result is
                                        // false.
                                        Field field = template.Fields.Find(f => f.FieldID == allowModifyDates.Field);
                                        errorLine = 6;
                                        if (field != null)
                                        {
                                            switch (field.DataType)
                                            {
                                                // A plain lookup keeps its ID in Value, while
                                                // template lookups keep IDs in Key.
                                                case (int)FieldData.Lookup:
                                                    errorLine = 7;
                                                    long lookupID;
                                                    if (long.TryParse(fieldValues[0].Value, out lookupID))
                                                    {
                                                        errorLine = 8;
                                                        if (allowModifyDates.Values.Contains(lookupID))
                                                            rtn = true;
                                                    }
                                                    break;
                                                case (int)FieldData.TemplateLookup:
                                                case (int)FieldData.TemplateMultiLookup:
                                                    errorLine = 9;
                                                    // Example: Values {4, 9} and Key "2,9" give true. A
                                                    // null Key throws here and is caught, giving false.
                                                    List<string> keys = fieldValues[0].Key.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries).ToList();
                                                    errorLine = 10;
                                                    for (int k = 0; k < keys.Count; k++)
                                                    {
                                                        errorLine = 11;
                                                        long tmpLookupID;
                                                        if (long.TryParse(keys[k], out tmpLookupID))
                                                        {
                                                            errorLine = 12;
                                                            if (allowModifyDates.Values.Contains(tmpLookupID))
                                                                rtn = true;
                                                        }
                                                    }
                                                    break;
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    rtn = true;
                                }
                            }
                            else
                            {
                                rtn = true;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // errorLine shows the last step reached before the failure.
                Log.Error("CanModifyDates Failed on line " + errorLine, ex);
                rtn = false;
            }
            return rtn;
        }

        /// <summary>
        /// Returns SQL text for the caller to run: zero, one or two EXEC dbo.[AddActivity]
        /// statements, each ending in CRLF. The activity types come from the child's DocType.
        /// Requests and timesheets get add or remove types, and any other type gives an empty
        /// string.
        /// </summary>
        private string GetAddSubitemActivitySQL(long delegateID, ItemBase parent, ItemBase child, bool remove, bool addParentActivity, bool addChildActivity)
        {
            string childParameters = "";
            string parentParameters = "";
            string query = "";

            ActivityTypeEnum childAactivityType = ActivityTypeEnum.None;
            ActivityTypeEnum parentActivityType = ActivityTypeEnum.None;

            switch (child.DocType)
            {
                case (int)DocType.Request:
                    parentActivityType = remove ? ActivityTypeEnum.RemovedPropertySubRequest : ActivityTypeEnum.AddedPropertySubRequest;
                    childAactivityType = remove ? ActivityTypeEnum.RemoveSubRequest : ActivityTypeEnum.AddSubRequest;
                    break;
                case (int)DocType.Timesheet:
                    parentActivityType = remove ? ActivityTypeEnum.RemovedPropertySubEntries : ActivityTypeEnum.AddedPropertySubEntries;
                    childAactivityType = remove ? ActivityTypeEnum.RemoveSubEntries : ActivityTypeEnum.AddSubEntries;
                    break;
                default:
                    childAactivityType = ActivityTypeEnum.None;
                    parentActivityType = ActivityTypeEnum.None;
                    break;
            }

            PrincipalItem principalItem = PrincipalInfo.GetPrincipal(false);
            var delegatePrincipal = PrincipalCache.GetPrincipal(delegateID) as User;
            // Quotes are doubled because the title is placed inside an N'' literal. A missing
            // delegate or title gives N''.
            string delegateJobTitle = delegatePrincipal == null || delegatePrincipal.JobTitle == null ? null : delegatePrincipal.JobTitle.Replace("'", "''");

            long TransactionID = 0;
            // The current connection context's transaction ID is passed to each AddActivity call.
            using (var context = ConnectionContext.Current)
            {
                TransactionID = context.TransactionID;
            }


            // Records on the parent that the child was added or removed, with the child's DocID in
            // the parameters XML. It is skipped while the parent is Pending or Proposal.
            if (addParentActivity && parent.Status != (int)StatusEnum.Pending
                        && parent.Status != (int)StatusEnum.Proposal && parentActivityType != ActivityTypeEnum.None)
            {

                childParameters = Activity.CreateParamsXML(delegateID, parentActivityType, child.DocID);
                // Arguments in order: document, delegate, principal, job title, activity type, two
                // empty strings, parameters XML with quotes doubled, transaction ID, and 0.
                query += "EXEC dbo.[AddActivity] " + parent.DocID + ", " + delegateID + ", " + principalItem.PrincipalID + ", N'" + delegateJobTitle + "', " + ((int)parentActivityType) + ", '', '', '" + (childParameters ?? "").Replace("'", "''") + "', " + TransactionID + ", 0\r\n";

            }

            // The mirror of the parent entry: it records on the child, with the parent's DocID,
            // and is skipped while the child is Pending or Proposal.
            if (addChildActivity && child.Status != (int)StatusEnum.Pending && child.Status != (int)StatusEnum.Proposal && childAactivityType != ActivityTypeEnum.None)
            {
                parentParameters = Activity.CreateParamsXML(delegateID, childAactivityType, parent.DocID);
                query += "EXEC dbo.[AddActivity] " + child.DocID + ", " + delegateID + ", " + principalItem.PrincipalID + ", N'" + delegateJobTitle + "', " + ((int)childAactivityType) + ", '', '', '" + (parentParameters ?? "").Replace("'", "''") + "', " + TransactionID + ", 0\r\n";

            }

            return query;
        }


    }
}
