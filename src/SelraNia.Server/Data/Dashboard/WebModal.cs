/*
 * Saves the child items of a parent item and keeps their parent links, sort order, cache entries
 * and activities in step with the stored data. SaveSubItems drives the work. It first folds nested
 * duplicates into the top-level list, then loads each sub-item's stored parents. For each sub-item
 * it either updates it or saves it through CreateSubItem. Throughout, it records old-to-new DocID
 * mappings in subItemIDsDic. After the loop it adds queued parent links, detaches sub-items that
 * are no longer listed, saves the sort order, rechecks calculated fields and clears approval
 * activities.
 */
#region

using SelraNia.Common;
using SelraNia.Common.API;
using SelraNia.Common.Config;
using SelraNia.Common.Entities;
using SelraNia.Common.ExitPoints;
using SelraNia.Common.Logging;
using SelraNia.Common.Types;
using SelraNia.Server.Common;
using SelraNia.Shared.JobScheduler;
using SelraNia.Shared.Web.Common;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Entities.Templates;
using SelraNia.Shared.Web.Common.Entities.Users;
using NPoco;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

#endregion

namespace SelraNia.Server.Data.Dashboard
{
    public partial class ServerWebModal : BaseModal
	{
        private void SaveSubItems(long principalID, long delegateID, Item item, TemplatesFields templatesFields, bool isNew, ref Dictionary<long, long> subItemIDsDic, List<Item> subItems = null, bool ignoreDelegationPermissions = false, ItemEvent? itemEvent = null, bool enforceRequiredFields = true, long prevDocID = 0, Dictionary<Item, string> subItemsFailed = null, bool dispatcherSubItem = false)
        {
            #region Save sub-items

            // When a restored item is already Saved or Sent, the whole block is bypassed and only
            // the quick-doc step at the end runs.
            bool restoringItem = item.GetProperty(ItemPropertiesEnum.RestoringItem, false);
            if (!restoringItem || (item.Status != (int)ItemStatus.Saved && item.Status != (int)ItemStatus.Sent))
            {
                // Indexes the sub-items the item held before this save by DocID; the first entry
                // wins on duplicates. It decides update versus create and supplies the earlier
                // status.
                Dictionary<long, Item> originalSubItemsIDsDic = new Dictionary<long, Item>();
                foreach (Item originalSubItem in item.SubItems)
                {
                    if (!originalSubItemsIDsDic.ContainsKey(originalSubItem.DocID))
                    {
                        originalSubItemsIDsDic.Add(originalSubItem.DocID, originalSubItem);
                    }
                }

                // Keyed by each processed sub-item's DocID and re-keyed after every step.
                // RemoveSubItems uses it to tell which earlier sub-items are still present.
                Dictionary<long, Item> savedSubItemsDic = new Dictionary<long, Item>();
                List<long> subItemsSortOrder = new List<long>();
                List<Item> savedSubItems = new List<Item>();
                // Maps sub-item rows to custom field IDs that changed because sub-items were added
                // or removed; when not empty, it triggers CheckForAffectedCalcFields.
                Dictionary<long, HashSet<long>> removedSubItemsCustomFieldDicToCheckForAffectedCalcFields = new Dictionary<long, HashSet<long>>();
               
                // Runs before the parent lookup so that nested copies of top-level sub-items are
                // not saved twice.
                RemoveDuplicatedSubItems(ref subItems);
                // Only positive DocIDs already exist in storage; non-positive ones are new
                // sub-items with temporary IDs.
                Dictionary<long, HashSet<long>> existingSubItemsParentIDsDic = GetExistingSubItemsParentIDsDic(from s in subItems where s.DocID > 0 select s.DocID);
                List<AddToParentData> addToParentsList = new List<AddToParentData>();
                // Collects DocIDs whose approval-related activities and cache entries are cleared
                // after the loop.
                List<long> sentForApprovalSubItems = new List<long>();
                for (int i = 0; i < subItems.Count; i++)
                {
                    Item subItem = subItems[i];
                    // A repeated DocID keeps the first sub-item.
                    if (!savedSubItemsDic.ContainsKey(subItem.DocID))
                    {
                        savedSubItemsDic.Add(subItem.DocID, subItem);
                    }

                    long oldSubItemDocID = subItem.DocID;
                    bool isExistingSubItem = originalSubItemsIDsDic.ContainsKey(subItem.DocID);

                    bool skipSubItem = false;
                    if (oldSubItemDocID > 0)
                    {
                        int existingSubItemStatus = GetExistingItemStatus(delegateID, oldSubItemDocID);
                        if (existingSubItemStatus > 0)
                        {
                            // A split sub-item whose stored record is Sent or Saved, but which now
                            // arrives with another status, goes down the create path instead of
                            // being updated.
                            if (subItem.GetProperty(ItemPropertiesEnum.SplitItem, SplitItem.No.ToString()) == SplitItem.Yes.ToString())
                            {
                                if ((existingSubItemStatus == (int)ItemStatus.Sent) || (existingSubItemStatus == (int)ItemStatus.Saved))
                                {
                                    if (subItem.Status != (int)ItemStatus.Sent && subItem.Status != (int)ItemStatus.Saved)
                                    {
                                        skipSubItem = true;
                                    }
                                }
                            }
                        }

                        if (item.DocType == (int)DocType.Doc)
                        {
                            // In the back-office flow, a sub-item already in storage is forced to
                            // Saved if it is a task and to Sent otherwise. ClaimSubItem is then
                            // cleared when a stored status was found, and is kept as it was
                            // otherwise.
                            if (item.GetProperty(ItemPropertiesEnum.FlowType, FlowType.Regular.ToString()) == FlowType.BackOffice.ToString())
                            {
                                if ((existingSubItemStatus > 0) || (existingSubItemStatus == (int)ItemStatus.Sent) || (existingSubItemStatus == (int)ItemStatus.Saved))
                                {
                                    subItem.Status = (subItem.DocType == (int)DocType.Task) ? (int)ItemStatus.Saved : (int)ItemStatus.Sent;
                                    subItem.SetProperty(ItemPropertiesEnum.ClaimSubItem, (existingSubItemStatus > 0 ? false.ToString() : subItem.GetProperty(ItemPropertiesEnum.ClaimSubItem, false).ToString()));
                                }
                            }
                        }

                        // A sub-item counts for activity cleanup if either its stored status or
                        // its status when the item was loaded is Sent or Saved.
                        switch (existingSubItemStatus)
                        {
                            case (int)ItemStatus.Sent:
                            case (int)ItemStatus.Saved:
                                sentForApprovalSubItems.Add(subItem.DocID);
                                break;
                            default:
                                if ((originalSubItemsIDsDic.ContainsKey(oldSubItemDocID)) && (originalSubItemsIDsDic[oldSubItemDocID].Status == (int)ItemStatus.Sent || originalSubItemsIDsDic[oldSubItemDocID].Status == (int)ItemStatus.Saved))
                                {
                                    sentForApprovalSubItems.Add(subItem.DocID);
                                }
                                break;
                        }
                    }

                    try
                    {
                        // The update path needs four things: a sub-item already on the item, a
                        // positive DocID, no parent that still has a temporary negative ID, and no
                        // split skip. Anything else is handled as new.
                        if (isExistingSubItem && oldSubItemDocID > 0 && (subItem.ParentItems == null || subItem.ParentItems.Count(p => p.DocID < 0) == 0) && !skipSubItem)
                        {
                            UpdateSubItem(principalID, delegateID, item, templatesFields, isNew, ignoreDelegationPermissions, itemEvent, enforceRequiredFields, ref subItemsSortOrder, ref subItem, subItemIDsDic, existingSubItemsParentIDsDic, ref addToParentsList);
                        }
                        else
                        {
                            //New sub-item
                            CreateSubItem(principalID, delegateID, item, templatesFields, subItems, ignoreDelegationPermissions, itemEvent, enforceRequiredFields, ref subItemsSortOrder, ref subItem, ref subItemIDsDic, oldSubItemDocID, prevDocID, ref removedSubItemsCustomFieldDicToCheckForAffectedCalcFields, existingSubItemsParentIDsDic, ref addToParentsList, subItemsFailed);

                            // Created sub-items are always queued for activity cleanup, under the
                            // DocID they carry after saving.
                            sentForApprovalSubItems.Add(subItem.DocID);
                        }

                        // Re-keys temporary negative IDs to their saved IDs. For example, with
                        // subItemIDsDic mapping -3 to 1045, the entry under -3 moves to 1045;
                        // positive keys are copied unchanged.
                        Dictionary<long, Item> savedSubItemsDic1 = new Dictionary<long, Item>();
                        foreach (KeyValuePair<long, Item> savedSubItemsOldIdPair in savedSubItemsDic) //remap keys to new item ids
                        {
                            if (subItemIDsDic.ContainsKey(savedSubItemsOldIdPair.Key) && (savedSubItemsOldIdPair.Key < 0))
                            {
                                savedSubItemsDic1.Add(subItemIDsDic[savedSubItemsOldIdPair.Key], savedSubItemsDic[savedSubItemsOldIdPair.Key]);
                            }
                            else
                            {
                                savedSubItemsDic1.Add(savedSubItemsOldIdPair.Key, savedSubItemsDic[savedSubItemsOldIdPair.Key]);
                            }
                        }
                        savedSubItemsDic = savedSubItemsDic1;
                        
                        // Writes back the sub-item, because the update or create call can replace
                        // it through its ref parameter.
                        subItems[i] = subItem;
                    }
                    catch (Exception ex)
                    {
                        // A failing sub-item is logged and recorded in subItemsFailed once, keyed
                        // by the sub-item; the loop then goes on with the rest.
                        Log.Error("Save sub items failed for subitem: " + (subItem != null ? $"{subItem.Subject}{subItem.DocID}" : "null"), ex);

                        var existKeys = from si in subItemsFailed
                            where si.Key.Equals(subItem)
                            select si;

                        if (existKeys.ToList().Count == 0)
                            subItemsFailed.Add(subItem, ex.Message);
                    }
                }

                //Add parents to sub-items, AUP-7574
                if (addToParentsList.Count > 0)
                {
                    // Parent links queued by AddToSubParents during the loop are added in a single
                    // call.
                    WebModal.Modal.AddToParents(delegateID, addToParentsList);
                }

                //AUP-4005: Remove sub-items:
                if (item.SubItems != null && item.SubItems.Count > 0)
                {
                    // Sub-items the item held before but that are missing from savedSubItemsDic
                    // are detached here.
                    RemoveSubItems(delegateID, item, subItems, savedSubItemsDic, removedSubItemsCustomFieldDicToCheckForAffectedCalcFields, templatesFields);
                }

                // Sort order follows the order in which sub-items were processed, using saved
                // DocIDs.
                WebModal.Modal.SaveSubItemsSortOrder(item.DocID, subItemsSortOrder);

                //Save sub-items in cache:
                if (!restoringItem && subItems != null)
                {
                    // Only back-office items are re-cached with the new sub-item list. The cache
                    // time comes from the ItemsCachingTime server setting, with a default of 720.
                    if (item.GetProperty(ItemPropertiesEnum.FlowType, FlowType.Regular.ToString()) == FlowType.BackOffice.ToString())
                    {
                        item.SubItems = subItems;
                        EntityBaseCache<Item>.SaveItem(item.DocID, item.Copy(), SettingsModal.Modal.GetServerSettings("ItemsCachingTime", 12 * 60));
                    }
                }

				Doc itemDoc = DocCache.GetDoc(item.DocID);

                //AUP-4005: Check affected fields:
                if (removedSubItemsCustomFieldDicToCheckForAffectedCalcFields.Keys.Count > 0)
                {
                    // Runs after removal so that the fields of both added and removed sub-items
                    // are taken into account.
                    item = CheckForAffectedCalcFields(principalID, delegateID, item, templatesFields, itemEvent, enforceRequiredFields, removedSubItemsCustomFieldDicToCheckForAffectedCalcFields, subItems);
                }

                // For a new item, its own DocID is cleaned together with the collected sub-items.
                // Their post-action, approval, pre-approval and failed-ticket activities are
                // removed, and their cached copies are evicted so the next read comes from
                // storage.
                if (isNew || sentForApprovalSubItems.Count > 0)
                {
                    List<long> docIDs = new List<long>();
                    if (isNew)
                    {
                        docIDs.Add(item.DocID);
                    }
                    docIDs.AddRange(sentForApprovalSubItems);
                    WebModal.Modal.RemoveUnwantedActivities(docIDs, new List<ActivityTypeEnum>() { ActivityTypeEnum.PostAction, ActivityTypeEnum.Approve, ActivityTypeEnum.PreApprove, ActivityTypeEnum.VerifySecureTicketFailedAndRejected });

                    foreach (long docID in docIDs)
                    {
                        EntityBaseCache<Item>.RemoveItem(docID);
                    }
                }
            }

            //AUP-10327 handling quick docs cascading
            SaveQuickDocSubItems(item, subItems);

            #endregion
        }

        /// <summary>
        /// Reads the cached item's status first, and otherwise the first matching ABDocs row. Any
        /// exception is logged and gives 0, which callers treat as no stored record.
        /// </summary>
        private int GetExistingItemStatus(long delegateID, long docID)
        {
            int status = 0;

            try
            {
                Item cachedItem = EntityBaseCache<Item>.GetItem(docID);
                if (cachedItem != null)
                {
                    Log.DebugFormat("GetExistingSubItemStatus, docID: {0}, exists in cache", docID);
                    status = cachedItem.Status;
                }
                else
                {
                    Database db = GetDB(false);
                    string sql = "SELECT TOP (1) Status FROM ABDocs WHERE DocID = @DocID";
                    status = db.ExecuteScalar<int>(sql, new { DocID = docID });
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error in GetExistingSubItemStatus", ex);
                status = 0;
            }

            return status;
        }

        /// <summary>
        /// Returns a map from each child DocID to the set of parent IDs linked to it in
        /// ABDocChildren. The IDs are sent as one comma-joined string and split in SQL by
        /// GetLongArrayEx. Repeated links are kept once per child.
        /// </summary>
        private Dictionary<long, HashSet<long>> GetExistingSubItemsParentIDsDic(IEnumerable<long> docIds)
        {
            string docIdsStr = string.Join(",", docIds);
            Log.DebugFormat("Entering GetExistingSubItemsParentIDsDic, docIds: {0}", docIdsStr);
            Dictionary<long, HashSet<long>> res = new Dictionary<long, HashSet<long>>();
            Database db = GetDB(false);
            string sql = "SELECT ParentID AS ID, ChildID AS Value FROM ABDocChildren WHERE ChildID IN (SELECT Value FROM dbo.GetLongArrayEx(@DocIDs, ','))";
            List<IDLong> subItemToParentDic = db.Fetch<IDLong>(sql, new { DocIDs = docIdsStr });
            for (int i = 0; i < subItemToParentDic.Count; i++)
            {
                IDLong idl = subItemToParentDic[i];
                if (!res.ContainsKey(idl.Value))
                {
                    res.Add(idl.Value, new HashSet<long>());
                }
                if (!res[idl.Value].Contains(idl.ID))
                {
                    res[idl.Value].Add(idl.ID);
                }
            }
            // Logs the map in the form {child: {parent,parent}}.
            Log.DebugFormat("Exiting GetExistingSubItemsParentIDsDic, res: [{0}]", string.Join(",", new[]
            {
                string.Concat(
                    string.Join(",", res
                        .Select(k => string.Concat("{", k.Key, ": {", string.Join(",", k.Value), "}")))
                    ,"}")
            }));
            return res;
        }

        /// <summary>
        /// Indexes the top-level sub-items by Reference. The inner walk then uses this index to
        /// strip nested copies of them.
        /// </summary>
        private void RemoveDuplicatedSubItems(ref List<Item> subItems)
        {
            if (subItems != null)
            {
                Log.Debug("Entering RemoveDuplicatedSubItems");
                Dictionary<string, Item> subItemsDic = new Dictionary<string, Item>();
                foreach (Item item in subItems)
                {
                    subItemsDic.Add(item.Reference, item);
                }
                RemoveDuplicatedSubItemsInner(ref subItems, subItemsDic);
                Log.Debug("Exiting RemoveDuplicatedSubItems");
            }
        }

        /// <summary>
        /// Walks nested sub-items recursively. A nested item whose Reference matches a top-level
        /// sub-item is dropped. In its place, the item that contained it is added as a parent of
        /// the top-level one. For example, if B.SubItems holds a copy of top-level A, the copy is
        /// removed and B is added to A.ParentItems.
        /// </summary>
        private void RemoveDuplicatedSubItemsInner(ref List<Item> subItems, Dictionary<string, Item> subItemsDic)
        {
            if (subItems != null)
            {
                Log.Debug("Entering RemoveDuplicatedSubItemsInner");
                foreach (Item item in subItems)
                {
                    if (item.SubItems != null)
                    {
                        List<Item> newSubItems = new List<Item>();
                        foreach (Item subItem in item.SubItems)
                        {
                            if (!subItemsDic.ContainsKey(subItem.Reference))
                            {
                                newSubItems.Add(subItem);
                            }
                            else
                            {
                                Item subItemToKeep = subItemsDic[subItem.Reference];
                                if (subItemToKeep.ParentItems == null)
                                {
                                    subItemToKeep.ParentItems = new List<ParentItem>();
                                }
                                // Indexes existing parents by DocID so that the same parent is not
                                // added twice.
                                Dictionary<long, ParentItem> parentsDic = subItemToKeep.ParentItems.ToDictionary(x => x.DocID);
                                if (!parentsDic.ContainsKey(item.DocID))
                                {
                                    ParentItem parentItem = new ParentItem(item);
                                    parentsDic.Add(item.DocID, parentItem);
                                    subItemToKeep.ParentItems.Add(parentItem);
                                }
                            }
                        }
                        // Recurses only into the kept children, so the children of dropped copies
                        // are not visited.
                        RemoveDuplicatedSubItemsInner(ref newSubItems, subItemsDic);
                        if (item.SubItems.Count != newSubItems.Count)
                        {
                            Log.Debug("RemoveDuplicatedSubItemsInner removed " + (item.SubItems.Count - newSubItems.Count) + " items");
                        }
                        item.SubItems = newSubItems;
                    }
                }
                Log.Debug("Exiting RemoveDuplicatedSubItemsInner");
            }
        }

        /// <summary>
        /// Checks each sub-item the item held before. A positive DocID that is missing from the
        /// re-keyed saved map is queued for detachment, and its custom fields are recorded for the
        /// calculated-field check. Nothing is detached when the new list is null.
        /// </summary>
        private void RemoveSubItems(long delegateID, Item item, List<Item> subItems, Dictionary<long, Item> subItemsDic, Dictionary<long, HashSet<long>> removedSubItemsCustomFieldDicToCheckForAffectedCalcFields, TemplatesFields templatesFields)
        {
            List<AddToParentData> removedFromParentsList = new List<AddToParentData>();
            if (subItems != null)
            {
                foreach (Item subItem in item.SubItems)
                {
                    if (!subItemsDic.ContainsKey(subItem.DocID) && subItem.DocID > 0)
                    {
                        removedFromParentsList.Add(new AddToParentData(item, subItem, true));
                        FillCustomFieldsToCheckAffectedCalcField(removedSubItemsCustomFieldDicToCheckForAffectedCalcFields, subItem, templatesFields);
                    }
                }
            }
            if (removedFromParentsList.Count > 0)
            {
                RemoveFromParents(delegateID, removedFromParentsList);
            }
        }

        /// <summary>
        /// Resolves parent IDs and queues parent links. The sub-item is saved through
        /// WebModal.Modal.SaveItem only when it is claimed, not yet stored, or a split sub-item
        /// whose stored record is Saved or Sent. The mapping from the old ID to the resulting DocID
        /// is then recorded.
        /// </summary>
        private void CreateSubItem(long principalID, long delegateID, Item item, TemplatesFields templatesFields, List<Item> subItems, bool dispatcherSubItem, ItemEvent? itemEvent, bool enforceRequiredFields, ref List<long> subItemsSortOrder, ref Item subItem, ref Dictionary<long, long> subItemIDsDic, long oldSubItemDocID, long prevDocID, ref Dictionary<long, HashSet<long>> existingRecentlyAddedSubItemsCustomFieldDicToCheckForAffectedCalcFields, Dictionary<long, HashSet<long>> existingSubItemsParentIDsDic, ref List<AddToParentData> addToParentsList, Dictionary<Item, string> subItemsFailed = null)
        {
            bool parentFlag = FixParentIDs(item, subItemIDsDic, ref subItem);
            // An existing sub-item attached to this parent for the first time (the parent was not
            // yet in its list) changes the parent's inputs, so its custom fields are recorded.
            if (subItem.DocID > 0 && !parentFlag)
            {
                //It gets the custom fields (and row number) of the new added sub-item, so its values can be 
                //checked in the calculations of the parent item (IfChanged queries):
                FillCustomFieldsToCheckAffectedCalcField(existingRecentlyAddedSubItemsCustomFieldDicToCheckForAffectedCalcFields, subItem, templatesFields);
            }
            if (subItem.DocID > 0)
            {
                // Only stored sub-items have links to compare against
                // existingSubItemsParentIDsDic.
                AddToSubParents(item.DocID, subItem, delegateID, existingSubItemsParentIDsDic, ref addToParentsList);
            }

            bool isExistingSubItem = false;
            if (oldSubItemDocID > 0 && !subItem.GetProperty(ItemPropertiesEnum.ClaimSubItem, false))
            {
                if (subItem.GetProperty(ItemPropertiesEnum.SplitItem, SplitItem.No.ToString()) == SplitItem.Yes.ToString())
                {
                    int existingSubItemStatus = GetExistingItemStatus(delegateID, oldSubItemDocID);
                    isExistingSubItem = (existingSubItemStatus == (int)ItemStatus.Saved || existingSubItemStatus == (int)ItemStatus.Sent) && (subItem.Status != (int)ItemStatus.Saved || subItem.Status != (int)ItemStatus.Sent);
                }
            }

            if (subItem.GetProperty(ItemPropertiesEnum.ClaimSubItem, false) || subItem.DocID < 1 || isExistingSubItem)
            {
                //AUP-8501: For the Back Office FlowType:
                if (item.DocType == (int)DocType.Doc)
                {
                    // In the back-office flow, every sub-item except the first in the list may be
                    // reset to Saved by SetSubItemsStatus.
                    if (item.GetProperty(ItemPropertiesEnum.FlowType, FlowType.Regular.ToString()) == FlowType.BackOffice.ToString() && subItems.IndexOf(subItem) != 0)
                    {
                        SetSubItemsStatus(subItems, ref subItem);
                    }
                }

                //Save sub-item:
                List<Item> subsubItems = subItem.SubItems;
                // An empty child list is passed as null.
                if (subItem.SubItems == null || subItem.SubItems.Count == 0)
                {
                    subsubItems = null;
                }

                string err;
                subItem = WebModal.Modal.SaveItem(delegateID, subItem, out err, subsubItems, dispatcherSubItem, itemEvent, enforceRequiredFields, false, true, subItemIDsDic, prevDocID, false, subItemsFailed);
            }

            // Only the first mapping for an old ID is kept, so later sub-items that reuse the same
            // old ID do not overwrite it.
            if (!subItemIDsDic.ContainsKey(oldSubItemDocID))
            {
                subItemIDsDic.Add(oldSubItemDocID, subItem.DocID);
            }

            subItemsSortOrder.Add(subItem.DocID);
        }

        /// <summary>
        /// Looks up the sub-item's parents by Reference within the same sub-item list. If no parent
        /// is in progress (status above Saved and below Completed), the sub-item and all its
        /// descendants are set to Saved.
        /// </summary>
        private void SetSubItemsStatus(List<Item> subItems, ref Item subItem)
        {
            List<Item> parentItems = null;
            Dictionary<string, ParentItem> parentReferencesDic = new Dictionary<string, ParentItem>();

            if (subItem.ParentItems != null)
            {
                parentReferencesDic = subItem.ParentItems.ToDictionary(x => x.Reference);
            }

            if (parentReferencesDic != null)
            {
                // The status bounds are strict, so parents that are Saved or Completed do not
                // count as in progress.
                parentItems = subItems.Where(s => parentReferencesDic.ContainsKey(s.Reference) && s.Status > (int)ItemStatus.Saved && s.Status < (int)ItemStatus.Completed).ToList();
            }

            //AUP-7588
            if (parentItems == null || parentItems.Count() <= 0)
            {
                subItem.Status = (int)ItemStatus.Saved;
                if (subItem.SubItems != null && subItem.SubItems.Count > 0)
                {
                    for (int j = 0; j < subItem.SubItems.Count; j++)
                    {
                        Item subitem1 = subItem.SubItems[j];
                        SetSubItemsStatus(subItems, ref subitem1);
                    }
                }
            }
        }

        /// <summary>
        /// Queues a link for each parent that the database does not already record for this
        /// sub-item. The set taken from existingSubItemsParentIDsDic is the stored one, so adding
        /// to it also stops the same parent from being queued again for this DocID.
        /// </summary>
        private void AddToSubParents(long docID, Item subItem, long delegateID, Dictionary<long, HashSet<long>> existingSubItemsParentIDsDic, ref List<AddToParentData> addToParentsList)
        {
            if (subItem.ParentItems != null && subItem.ParentItems.Count > 0)
            {
                IDocLogic docLogic = GlobalSettings.Logic.DocLogic;
                HashSet<long> removedParents = new HashSet<long>();
                if (existingSubItemsParentIDsDic.ContainsKey(subItem.DocID))
                {
                    removedParents = existingSubItemsParentIDsDic[subItem.DocID];
                }
                foreach (ParentItem parentItem in subItem.ParentItems)
                {
                    if (!removedParents.Contains(parentItem.DocID))
                    {
                        addToParentsList.Add(new AddToParentData(parentItem, subItem, false));
                        removedParents.Add(parentItem.DocID);
                    }
                }
            }
        }

        /// <summary>
        /// Rewrites each parent's DocID through subItemIDsDic, so a temporary negative ID becomes
        /// its saved ID. If parentDoc is not among the results, it is added as a parent. The return
        /// value tells whether parentDoc was already listed. For example, a parent with ID -2,
        /// where -2 maps to 870 and parentDoc has DocID 870, returns true and adds nothing.
        /// </summary>
        private bool FixParentIDs(Item parentDoc, Dictionary<long, long> subItemIDsDic, ref Item subItem)
        {
            if (subItem.ParentItems == null)
            {
                subItem.ParentItems = new List<ParentItem>();
            }
            // The list is copied before Clear so that the original order is kept while entries are
            // re-added with their rewritten IDs.
            List<ParentItem> parentsBackUp = new List<ParentItem>(subItem.ParentItems);
            bool found = false;
            subItem.ParentItems.Clear();
            foreach (ParentItem parent in parentsBackUp)
            {
                long id = parent.DocID;
                if (subItemIDsDic.ContainsKey(parent.DocID))
                {
                    id = subItemIDsDic[parent.DocID];
                }
                if (id == parentDoc.DocID)
                {
                    found = true;
                }
                parent.DocID = id;
                subItem.ParentItems.Add(parent);
            }

            if (!found)
            {
                subItem.ParentItems.Add(new ParentItem(parentDoc));
            }

            return found;
        }
    }
}
