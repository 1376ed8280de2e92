/*
 * Saves an item together with its sub-items. The public SaveItem resolves the current principal
 * and forwards to the internal overload, which may switch identity for an external form and loads
 * templates once. It then checks template permissions and read-only state, loads the stored
 * version, and splits new or formerly draft items into per-recipient sub-items. After that it runs
 * exit points before and after the write, persists the item, re-saves affected items and saves
 * sub-items. Negative document IDs mark unsaved items, and the lowest one in use is threaded
 * through ref parameters so new placeholders stay below it.
 */
using SelraNia.Common.Entities;
using SelraNia.Common.ExitPoints;
using SelraNia.Common.Logging;
using SelraNia.Common.Types;
using SelraNia.Server.Calculations;
using SelraNia.Server.Common.Helpers;
using SelraNia.Server.Common.Resources;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Server.Logic;
using SelraNia.Shared.JobScheduler;
using SelraNia.Shared.Resources;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Base;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Entities.Templates;
using SelraNia.Shared.Web.Common.Enums;
using SelraNia.Shared.Web.Common.Helpers;
using NetSqlAzMan.SQLProvider;
using NPoco;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace SelraNia.Server.Data.Dashboard
{
    public partial class ServerWebModal : BaseModal
    {
        #region save item
        /// <summary>
        /// Splits an already active item whose recipients changed into sub-items, choosing the ABR,
        /// AB-with-organizational-field or plain AB strategy from the template's split bookmark,
        /// then resets the item's TO list.
        /// </summary>
        private void SplitUpdateedItemToRecipients(long delegateID, ref Item item, ref List<Item> subItems, TemplatesFields templatesFields, long prevDocID)
        {
            Log.Debug("Entering SplitUpdateedItemToRecipients parameters are: delegateID: " + delegateID + ", docID: " + item.DocID);
            // A template missing from TemplatesDic falls back to "[ab_to]", which leads to the
            // plain AB branch below and a delegate-only TO list.
            string splitBookmark = templatesFields.TemplatesDic.ContainsKey(item.Template.ID) ? templatesFields.TemplatesDic[item.Template.ID].SplitBookmark : "[ab_to]";
            // For "[ab_to]", or for an empty bookmark, the main item ends up addressed only to the
            // delegate (an entry with just the ID set); any other bookmark keeps the incoming TO
            // list. The value is captured now but assigned only after the split helpers have run.
            List<IDNameItemWithStatus> newTo = (!string.IsNullOrEmpty(splitBookmark) && splitBookmark.ToLower() != "[ab_to]") ? item.TO : new List<IDNameItemWithStatus>() { new IDNameItemWithStatus() { ID = delegateID } };
            // The placeholder ID floor starts at the item's own negative DocID, or at -1 for a
            // saved item, and is then lowered to prevDocID if that is smaller. For example, DocID
            // -3 with prevDocID -7 gives -7, and DocID 120 with prevDocID 0 gives -1.
            var minDocID = item.DocID < 0 ? item.DocID : -1;
            if (prevDocID < minDocID)
                minDocID = prevDocID;
            // A null list is replaced so the helpers can add to it; because subItems is passed by
            // ref, the caller receives the new list.
            if (subItems == null)
                subItems = new List<Item>();
            // minDocID goes by ref together with the current sub-items, so it can be adjusted
            // against them before any new placeholder is handed out.
            GetLastNegativeDocID(ref minDocID, subItems);

            // Comparisons use the lower-cased bookmark, so "[ABR..." and "[abr..." are treated
            // alike; a bookmark starting "[abr" can never match the "[ab_" prefix tested next.
            if (!string.IsNullOrEmpty(splitBookmark) && splitBookmark.ToLower().StartsWith("[abr"))
            {
                Log.Debug("Update split Recipients from ABR bokkmark: " + splitBookmark);
                SplitUpdateedItemToRecipientsABR(delegateID, item, templatesFields, minDocID, ref subItems);
            }
            else if (!string.IsNullOrEmpty(splitBookmark) && splitBookmark.ToLower().StartsWith($"[ab_{SettingsModal.Modal.GetServerSettings("OrganizationalUnitFieldID", -1L)}_")) //bookmark field refrence in bookmark is item id - ex: [AB_1247_20360]
            {
                Log.Debug("Split item from bookmark AB with organizational field: " + splitBookmark);
                SplitUpdatedItemToRecipientsBookmarkABAndOrganizationalField(delegateID, item, templatesFields, minDocID, ref subItems);
            }
            else
            {
                // Every remaining case lands here, including "[ab_to]", an empty bookmark and AB
                // bookmarks that reference a field other than the organizational unit field.
                Log.Debug("Update split Recipients from AB bokkmark: " + splitBookmark);
                SplitUpdateedItemToRecipientsAB(delegateID, item, templatesFields, minDocID, ref subItems);
            }

            // Assigned last so that the split helpers still work with the recipient list as it
            // arrived.
            item.TO = newTo;
            Log.Debug("Exiting SplitUpdateedItemToRecipients");
        }

        /// <summary>
        /// Flattens a sub-item tree depth first, adding each node before its descendants; for A
        /// with child B, which has child C, the output order is A, B, C. A null list at any level
        /// throws, because foreach runs on it directly.
        /// </summary>
        private void GetAllSubItems(List<Item> newSubItems, List<Item> subItems)
        {
            foreach (var subItem in subItems)
            {
                newSubItems.Add(subItem);
                GetAllSubItems(newSubItems, subItem.SubItems);
            }
        }

        /// <summary>
        /// Splitting runs only for non-draft items whose SplitType property is ItemToRecipients. A
        /// new book goes to SplitNewItemToRecipients, which also lowers lastNegativeDocID for the
        /// caller, and an already active item goes to SplitUpdateedItemToRecipients. Any
        /// non-LogicException is logged and rethrown as a LogicException with the
        /// ProblemWithSplitToRecipients code.
        /// </summary>
        private void HandleSpliltToRecipients(long delegateID, ref Item item, ref List<Item> subItems, TemplatesFields templatesFields, Dictionary<long, long> oldSubItemIDsDic, ref long lastNegativeDocID)
        {
            try
            {
                // This uses the incoming status only; the stored status is consulted further down.
                bool isDraft = item.Status == ItemStatus.Draft || item.Status == ItemStatus.InitializingDraft; //true for new draft and for exists draft

                if (!isDraft) //sub items are only in book - for new book
                {
                    // A negative DocID means the item has never been saved.
                    bool isNewBook = item.DocID < 0;
                    int existingItemStatus = 0;
                    // For a saved item the stored status is read again, and the item counts as a
                    // new book when that stored status is a draft. For unsaved items
                    // existingItemStatus stays 0, so the active-item branch below never applies to
                    // them.
                    if (item.DocID > 0)
                    {
                        existingItemStatus = GetExistingItemStatus(delegateID, item.DocID);
                        isNewBook = (existingItemStatus == ItemStatus.Draft || existingItemStatus == ItemStatus.InitializingDraft) && (item.Status != ItemStatus.Draft || !(item.Status == ItemStatus.InitializingDraft));//from draft to new book
                    }
                    // A missing SplitType property defaults to None and therefore skips splitting.
                    if (item.GetProperty(ItemPropertiesEnum.SplitType, SplitItem.None.ToString()) == SplitItem.ItemToRecipients.ToString()
                        && (isNewBook
                           ))
                    {
                        // Keys of this map are old negative placeholder IDs, so its minimum can
                        // lie below the current floor. For example, keys -2 and -5 with a floor of
                        // -3 move the floor to -5. A non-null but empty map makes Min throw, and
                        // the outer catch turns that into the split LogicException.
                        if (oldSubItemIDsDic != null)
                        {
                            var minNegtiveDocIdFromOldItems = oldSubItemIDsDic.Keys.Min();
                            if (minNegtiveDocIdFromOldItems < lastNegativeDocID)
                                lastNegativeDocID = minNegtiveDocIdFromOldItems;
                        }
                        try
                        {
                            // The returned value becomes the new floor and flows back to SaveItem
                            // by ref, so sub-items saved afterwards keep allocating below it.
                            lastNegativeDocID = SplitNewItemToRecipients(delegateID, ref item, ref subItems, templatesFields, lastNegativeDocID);
                        }
                        catch (LogicException ex)
                        {
                            throw ex;
                        }
                        catch (Exception ex)
                        {
                            Log.Error("Failed split recipients in new item ", ex);
                            throw new LogicException(Strings.ProblemWithSplitToRecipients, ServerErrorCodes.ProblemWithSplitToRecipients);
                        }
                    }
                    else if (existingItemStatus > 0 && existingItemStatus != ItemStatus.Draft && existingItemStatus != ItemStatus.InitializingDraft) //active item, need to split updated recipients or add new from original item
                    {
                        if (item.GetProperty(ItemPropertiesEnum.SplitType, SplitItem.None.ToString()) == SplitItem.ItemToRecipients.ToString())
                        {
                            try
                            {
                                // The floor is only passed in here; this path does not hand an
                                // updated value back.
                                SplitUpdateedItemToRecipients(delegateID, ref item, ref subItems, templatesFields, lastNegativeDocID);
                            }
                            catch (LogicException ex)
                            {
                                throw ex;
                            }
                            catch (Exception ex)
                            {
                                Log.Error("Failed split recipients in item update  ", ex);
                                throw new LogicException(Strings.ProblemWithSplitToRecipients, ServerErrorCodes.ProblemWithSplitToRecipients);
                            }
                        }
                    }
                }
            }
            catch (LogicException ex)
            {
                // LogicExceptions from the inner blocks pass through unchanged, so their message
                // and error code reach the caller.
                throw ex;
            }
            catch (Exception ex)
            {
                // Any other failure, including one raised while reading the existing status, is
                // logged with the DocID and reported with the generic split error.
                Log.Error("HandleSpliltToRecipients failed for item " + item.DocID, ex);
                throw new LogicException(Strings.ProblemWithSplitToRecipients, ServerErrorCodes.ProblemWithSplitToRecipients);
            }
        }

        /// <summary>
        /// Save\Save Draft item to DB.
        /// </summary>
        /// <param name="delegateID">User ID that invoke the action.</param>
        /// <param name="item">Item object.</param>
        /// <param name="errorMsg">Error message if save action failed.</param>
        /// <param name="subItems">hild items of save action.</param>
        /// <param name="ignoreDelegationPermissions">If true ignore and don't check delegations permissions, else check it.</param>
        /// <param name="itemEvent">NULL if need to be calculate.</param>
        public Item SaveItem(long delegateID, Item item, out string errorMsg, List<Item> subItems = null, bool ignoreDelegationPermissions = false, ItemEvent? itemEvent = null,
            bool enforceRequiredFields = true, bool createRetroactiveRecurrentItem = false, bool getItem = true, Dictionary<long, long> oldSubItemIDsDic = null, long lastDocID = 0, bool async = false, Dictionary<Item, string> subItemsFailed = null, bool dispatcherSubItem = false, bool handleInfluencing = false)
        {
            // The principal comes from the current context and is passed on together with every
            // other argument unchanged; lastDocID becomes the lastNegativeDocID floor of the
            // internal overload.
            var principal = PrincipalInfo.GetPrincipal(false, false);

            item = SaveItem(principal.PrincipalID, delegateID, item, out errorMsg, subItems, ignoreDelegationPermissions, itemEvent,
           enforceRequiredFields, createRetroactiveRecurrentItem, getItem, oldSubItemIDsDic, lastDocID, async, subItemsFailed, dispatcherSubItem, handleInfluencing);
            return item;
        }

        /// <summary>
        /// Performs the whole save pipeline. The order matters: the split must precede the first
        /// exit point, negative IDs must be mapped to real ones before sub-items are saved, and the
        /// final reload must precede the second exit point and the HTML/PDF steps. Sub-item
        /// failures are reported through errorMsg unless async is set, in which case they throw.
        /// </summary>
        internal Item SaveItem(long principalID, long delegateID, Item item, out string errorMsg, List<Item> subItems = null, bool ignoreDelegationPermissions = false, ItemEvent? itemEvent = null,
            bool enforceRequiredFields = true, bool createRetroactiveRecurrentItem = false, bool getItem = true, Dictionary<long, long> oldSubItemIDsDic = null, long lastNegativeDocID = 0, bool async = false, Dictionary<Item, string> subItemsFailed = null, bool dispatcherSubItem = false, bool handleInfluencing = false)
        {
            errorMsg = "";
            Stopwatch sw = Stopwatch.StartNew();

            long newPrincipalID;
            // When SetExternalFormData reports a positive ID, the save runs as that principal,
            // with delegate and principal made equal and delegation checks skipped.
            SetExternalFormData(out newPrincipalID);
            if (newPrincipalID > 0)
            {
                Log.Debug("SaveItem - External form Changed principalID to " + newPrincipalID);
                principalID = newPrincipalID;
                delegateID = principalID;
                ignoreDelegationPermissions = true;
            }
            // The thread session is set after any identity switch so that every later call sees
            // the effective identity; it is temporarily replaced while affected items are saved.
            PrincipalInfo.SetThreadSession(delegateID, principalID);

            Log.Debug("Entering SaveItem parameters are: delegateID: " + principalID + ", ignoreDelegationPermissions: " + ignoreDelegationPermissions);

            // Templates are fetched once and reused for the permission checks, the split, both
            // exit points and every nested save.
            TemplatesFields templatesFields = TemplateModal.Modal.GetTemplates(delegateID, false, ignoreDelegationPermissions);
            // t1 to t10 capture elapsed times that are written to the debug log at the end.
            var t1 = sw.Elapsed;
            //PREPARE
            bool newItem = item.DocID < 0;

            #region validaions
            // Only new items with a positive template ID are checked; a template absent from the
            // dictionary is treated the same as one with NO_PERMISSIONS.
            if (newItem && item.Template.ID > 0) // check if user has permissions to create item with this teplate
            {
                if (!templatesFields.TemplatesDic.ContainsKey(item.Template.ID) ||
                            templatesFields.TemplatesDic[item.Template.ID].AccessRight == AccessRights.NO_PERMISSIONS)
                {
                    throw new LogicException(Strings.NoPermissionsTemplate + " " + item.Template.Name, ServerErrorCodes.NoPermissionsException);
                }
            }

            if (subItems != null && subItems.Count > 0)
            {
                // check if user has permissions to create item with this teplate
                foreach (var si in subItems)
                {
                    // Null entries and already saved sub-items (DocID 0 or above) are skipped;
                    // only new sub-items need create permission on their template.
                    if (si != null && si.DocID < 0 && si.Template.ID > 0)
                    {
                        if (!templatesFields.TemplatesDic.ContainsKey(si.Template.ID) ||
                            templatesFields.TemplatesDic[si.Template.ID].AccessRight == AccessRights.NO_PERMISSIONS)
                        {
                            throw new LogicException(Strings.NoPermissionsTemplate + " " + item.Template.Name, ServerErrorCodes.NoPermissionsException);
                        }
                    }
                }
            }

            // The read-only check comes before any database write in this method.
            WebModal.Modal.CheckDocumentReadOnly(delegateID, item, ignoreDelegationPermissions);
            #endregion validaions

            #region get existing item

            Item existingItem = null;

            bool isDraft = false;
            if (newItem)
            {
                // A new item is a draft unless its status is Active or TemplateActiveUpdate; the
                // flag is stored on the item as well as in the local.
                if (item.Status == ItemStatus.Active || item.Status == ItemStatus.TemplateActiveUpdate) //Active Item
                {
                    item.IsDraft = isDraft = false;
                }
                else
                {
                    item.IsDraft = isDraft = true;
                }
            }
            else
            {
                // If the stored item cannot be loaded, existingItem stays null, isDraft stays
                // false and no split happens for this update.
                existingItem = WebModal.Modal.GetItem(delegateID, item.DocID, true, -1, ignoreDelegationPermissions, isDraft: false);
                if (existingItem != null)
                {
                    // In effect, isDraft is true exactly when the stored version is Draft or
                    // InitializingDraft, whatever the incoming status is.
                    isDraft = (existingItem.Status == ItemStatus.Draft || existingItem.Status == ItemStatus.InitializingDraft)
                    && (item.Status != ItemStatus.Draft || !(item.Status == ItemStatus.InitializingDraft));//from draft to new book
                }

                // When the stored version was locked and the incoming one is not, the item is put
                // back into the recalculation queue.
                if (existingItem != null && IsItemLocked(existingItem.Template.ID, existingItem.Status, templatesFields) &&
                    !IsItemLocked(item.Template.ID, item.Status, templatesFields))
                {
                    // The delete comes first so that a DocID has at most one queue row, stamped
                    // with the current time and 0.
                    string updateRecalcQueueSql = @"
DELETE ABCalculationsQueue WHERE DocID = @DocID
INSERT INTO ABCalculationsQueue VALUES(@DocID, GETDATE(), 0)
";
                    try
                    {
                        Database db = GetDB();
                        db.Execute(updateRecalcQueueSql, new { DocID = item.DocID });
                    }
                    catch (Exception ex)
                    {
                        // A queue failure is only logged; the save continues.
                        Log.Error("OldItem is locked and now item is not locked. send item to recalc service failed!!!", ex);
                    }

                }
            }
            #endregion get existing item

            // Recipient splitting is attempted only for new items or for items whose stored
            // version is a draft.
            if (newItem || isDraft)
            {
                HandleSpliltToRecipients(delegateID, ref item, ref subItems, templatesFields, oldSubItemIDsDic, ref lastNegativeDocID);
            }

            // The event is derived only when the caller passed none: Created for new items,
            // Updated otherwise.
            if (!itemEvent.HasValue)
                itemEvent = newItem ? ItemEvent.Created : ItemEvent.Updated;

            // The pre-save exit point, flagged false, may replace item and subItems through ref;
            // the post-save call further down passes true and the stored version.
            RunExitPoint(ref item, ref subItems, templatesFields, itemEvent.Value, false);

            var t4 = sw.Elapsed;


            // When the caller supplies a map, the same instance is used, so old-to-new ID pairs
            // added here are visible to the caller.
            var oldSubItemIDs = new Dictionary<long, long>();
            if (oldSubItemIDsDic != null)
            {
                oldSubItemIDs = oldSubItemIDsDic;
            }

            // The pre-save DocID is kept because the save replaces item with one carrying its real
            // ID; it drives the ID map and recurrent sub-item detection.
            long regularDocID = item.DocID;
            var t5 = sw.Elapsed;

            bool createItemPdf = false;
            bool documentLocked = item.GetProperty(ItemPropertiesEnum.DocumentLocked, false);
            #region save item & sub items
            // Form templates save as HTML. The regular path handles anything that is not a
            // presentation, or is locked, or is unsaved. An existing unlocked presentation is only
            // reloaded.
            if (item.Template.FormID > 0)
            {
                item = form_SaveItemAsHTML(delegateID, item, out errorMsg);
            }
            else if (item.DocType != (int)DocType.Presentation || documentLocked || item.DocID < 0)
            {
                // In a sequential approval that is in progress, the approver history is written
                // into item_properties directly in the database before the main save.
                if (item.Template.TemplateProcessType == ApprovalProcessType.Sequential &&
                    item.ApprovalStep == (short)ApprovalStepStatus.InProcessOfApproval)
                {
                    List<IDName> approvers = null;
                    string sql;
                    Database db = GetDB();
                    // Approvers are read newest first and only when an approval step has started;
                    // a failed query leaves approvers null, and the property update is then
                    // skipped.
                    if (item.CurrentApprovalStep > 0)
                    {
                        sql = "SELECT ApproverDelegationID ApproverID FROM ABApproversStatuses WHERE DocID = @0 Order By CreatedON desc";
                        try
                        {
                            approvers = db.Fetch<IDName>(sql, item.DocID);
                        }
                        catch { }
                    }
                    if (approvers != null)
                    {
                        sql = "SELECT item_properties FROM " + TableName.ABDocTable + " WHERE doc_id = @0";
                        string item_properties = db.ExecuteScalar<string>(sql, item.DocID);
                        // Null or empty stored JSON yields no dictionary, so an empty one is
                        // created.
                        Dictionary<ItemPropertiesEnum, object> itemProperties = JSONHelper.FromJSON<Dictionary<ItemPropertiesEnum, object>>(item_properties);
                        if (itemProperties == null)
                        {
                            itemProperties = new Dictionary<ItemPropertiesEnum, object>();
                        }
                        // The approver list is stored as a JSON string inside the properties JSON,
                        // so it is encoded twice.
                        if (itemProperties.ContainsKey(ItemPropertiesEnum.NumberedRequiredApprovers))
                        {
                            itemProperties[ItemPropertiesEnum.NumberedRequiredApprovers] = JSONHelper.ToJSON(approvers);
                        }
                        else
                        {
                            itemProperties.Add(ItemPropertiesEnum.NumberedRequiredApprovers, JSONHelper.ToJSON(approvers));
                        }

                        item_properties = JSONHelper.ToJSON(itemProperties);
                        sql = "UPDATE " + TableName.ABDocTable + " SET item_properties = @0 WHERE doc_id = @1";
                        db.Execute(sql, item_properties, item.DocID);
                    }
                }

                // Returns the related items that must be saved again after this one, and may
                // replace item and subItems through ref.
                var itemHierarchyBeforeSave = CalculateItemHierarchyBeforeSave(delegateID, ref item, existingItem, ref subItems, false, false, handleInfluencing);

                // Only sub-items already in the database (positive IDs) are captured, before the
                // save changes anything; the set is null when subItems is null.
                var orginalSubItemsIDs = subItems?.Select(si => si.DocID).Where(docid => docid > 0).ToHashSet();

                // This overload performs the actual write and reports through createItemPdf
                // whether HTML/PDF output should be produced.
                item = SaveItem(principalID, delegateID, item, templatesFields, out createItemPdf, ignoreDelegationPermissions, false, itemEvent, enforceRequiredFields, createRetroactiveRecurrentItem, dispatcherSubItem, orginalSubItemsIDs);

                if (createRetroactiveRecurrentItem && subItems != null)
                {
                    // regularDocID is still the pre-save ID here, which lets the helper tell
                    // whether the item was new.
                    AddNewRecurrentItemToSubItemsList(item, subItems, existingItem, regularDocID);
                }

                if (newItem)
                {
                    // For new items, linked fields are calculated across the hierarchy and the
                    // sub-items, and every calculated item not already in the hierarchy is
                    // appended so that the loop below saves it too.
                    LinkedFieldsLogic linkedFieldLogic = new LinkedFieldsLogic(templatesFields, new ReplaceBookmarkValues(ItemNumeratorHelper.Instance.ReplaceBookmarkValues));
                    Dictionary<long, Item> itemsDic = new Dictionary<long, Item>();

                    if (itemHierarchyBeforeSave.Count > 0)
                    {
                        // ToDictionary throws if two hierarchy items share a DocID; sub-items then
                        // overwrite any entry with the same DocID.
                        itemsDic = itemHierarchyBeforeSave.ToDictionary(i => i.DocID, i => i);
                    }
                    if (subItems != null)
                    {
                        subItems.ForEach(i => itemsDic[i.DocID] = i);
                    }
                    HashSet<string> reCalculatedHistoryFields = new HashSet<string>();
                    var calculatedItems = linkedFieldLogic.CalculateItems(item, null/*linkedFields*/, ref itemsDic, ref reCalculatedHistoryFields);
                    var itemsWithLedfields = calculatedItems.Select(i => i.Value.Item).ToList();
                    for (var i = 0; i < itemsWithLedfields.Count; i++)
                    {
                        if (itemHierarchyBeforeSave.FirstOrDefault(oi => oi.DocID == itemsWithLedfields[i].DocID) == null)
                        {
                            itemHierarchyBeforeSave.Add(itemsWithLedfields[i]);
                        }
                    }
                }

                if (itemHierarchyBeforeSave.Count > 0)
                {
                    // Affected items are saved under session 1/1, with delegate 1 and delegation
                    // checks skipped, and the caller's session is restored afterwards.
                    PrincipalInfo.SetThreadSession(1, 1);
                    bool createItemPDF = false;
                    foreach (var bi in itemHierarchyBeforeSave)
                    {
                        try
                        {
                            // Each failure is logged and recorded as a feature-usage entry holding
                            // both DocIDs, and the loop moves on, so one bad affected item does
                            // not stop the rest.
                            SaveItem(delegateID, 1, bi, templatesFields, out createItemPDF, true, false, itemEvent, enforceRequiredFields, createRetroactiveRecurrentItem);
                        }
                        catch (Exception ex)
                        {
                            Log.Error("Error while saving affected item " + bi.DocID, ex);
                            var errMsg = new { AffectingItemDocID = item.DocID, AffectedItemDocID = bi.DocID, Message = ex.Message, StackTrace = ex.StackTrace }; //create activation log
                            SelraNia.Server.Logic.FeatureLogic.Instance.LogFeatureUsage(FeatureCode.InfluencingCalc_SaveAffectedItemFailed, JSONHelper.ToJSON(errMsg));
                        }
                    }
                    PrincipalInfo.SetThreadSession(delegateID, principalID);
                }
            }
            else
            {
                // A presentation is only reloaded here; whether HTML is produced later depends on
                // the CreateItemPDFAfterPublish setting, which defaults to false.
                item = WebModal.Modal.GetItem(delegateID, item.DocID, true, -1, ignoreDelegationPermissions, isDraft: false);
                if (item.DocType == (int)DocType.Presentation)
                {
                    createItemPdf = SettingsModal.Modal.GetServerSettings("CreateItemPDFAfterPublish", false);
                }
            }
            var t6 = sw.Elapsed;
            // For a new item, the old placeholder is mapped to the saved ID unless the caller's
            // map already holds it. For example, -4 saved as 9812 adds the pair -4 to 9812.
            if (regularDocID < 0)
            {
                //set old docID with the previews item id
                if (oldSubItemIDsDic == null || !oldSubItemIDsDic.ContainsKey(regularDocID))
                {
                    oldSubItemIDs.Add(regularDocID, item.DocID);
                }
            }
            var t7 = new TimeSpan();
            // Parent items are evicted from the cache so that later reads show the change.
            item.ParentItems?.ForEach(i => GlobalCache<Item>.RemoveItem(i.DocID));
            // A failure map always exists from here on, so SaveSubItems can record per-item
            // errors.
            if (subItemsFailed == null)
            {
                subItemsFailed = new Dictionary<Item, string>();
            }
            if (subItems != null)
            {
                try
                {
                    // The ID map goes by ref so that sub-items can resolve placeholder references
                    // to saved IDs, and the floor keeps new placeholders unique.
                    SaveSubItems(principalID, delegateID, item, templatesFields, newItem && subItems != null, ref oldSubItemIDs, subItems, ignoreDelegationPermissions, itemEvent, enforceRequiredFields, lastNegativeDocID, subItemsFailed, dispatcherSubItem);
                    t7 = sw.Elapsed;
                }
                catch (LogicException ex)
                {
                    // A LogicException from the sub-items does not propagate; the main item, which
                    // is already saved, is reloaded and the message is returned through errorMsg.
                    item = GetItem(delegateID, item.DocID, true, -1, ignoreDelegationPermissions, isDraft: false);
                    errorMsg = ex.Message;
                }
            }

            if (subItemsFailed != null && subItemsFailed.Count > 0)
            {
                Log.Error("Save item returned error! sub items failed!!!");
                // Each failed sub-item is listed as its subject, its DocID and the reason, with
                // the entries joined by "<br/ >".
                errorMsg = Strings.ErrorHasOccurredInItems_ + "<br/ >" + string.Join("<br/ >", subItemsFailed.Select(i => i.Key.Subject + " ( " + i.Key.DocID + " ): " + i.Value));
                if (async)
                {
                    // In async mode the sub-items are attached to the item before the throw;
                    // otherwise the method returns normally and errorMsg carries the failures.
                    item.SubItems = subItems;
                    throw new LogicException(errorMsg, ServerErrorCodes.ProblemWithSaveItemSubItem);
                }
            }
            MarkExternalFormAsDraftItem(item);

            if (getItem)
            {
                // With getItem true, the item is reloaded through the cache; otherwise the object
                // returned by the save path is used as it is.
                item = GetItem(delegateID, item.DocID, true, -1, ignoreDelegationPermissions, isDraft: false, useCache: true);
            }
            var t8 = sw.Elapsed;
            // The post-save exit point sees the stored version captured before the save, so it can
            // compare the old and new states.
            RunExitPoint(ref item, ref subItems, templatesFields, itemEvent.Value, true, existingItem);
            var t9 = sw.Elapsed;

            if (createItemPdf)
            {
                var publishItem = new PublishItem();
                // HTML output is created only when the save path or the presentation setting asked
                // for it.
                publishItem.CreateItemHtml(delegateID, item.DocID, item.Subject);
            }

            var t10 = sw.Elapsed;
            sw.Stop();
            // The PDF preview attachment step runs on every save, after timing has stopped.
            AddPDFPreviewAttachment(delegateID, item.DocID, item.Subject, item.Template.ID);

            // Each mark is logged as minutes, seconds and milliseconds components; t7 stays zero
            // when no sub-items were saved or when SaveSubItems threw.
            Log.Debug("Save item - Timer execution measures: After Get Templates: " + t1.Minutes + ":" + t1.Seconds + ":" + t1.Milliseconds +
                ", After EP: " + t4.Minutes + ":" + t4.Seconds + ":" + t4.Milliseconds +
                ", After Decode: " + t5.Minutes + ":" + t5.Seconds + ":" + t5.Milliseconds +
                ", After Save: " + t6.Minutes + ":" + t6.Seconds + ":" + t6.Milliseconds +
                ", After sub items save: " + t7.Minutes + ":" + t7.Seconds + ":" + t7.Milliseconds +
                ", After get item: " + t8.Minutes + ":" + t8.Seconds + ":" + t8.Milliseconds +
                ", After EP After save: " + t9.Minutes + ":" + t9.Seconds + ":" + t9.Milliseconds +
                ", After create pdf: " + t10.Minutes + ":" + t10.Seconds + ":" + t10.Milliseconds);
            #endregion save item & sub items

            return item;
        }

        /// <summary>
        /// After a retroactive recurrent save, the saved item's single sub-item is appended to the
        /// caller's list when its template is the parent template's RecurrenceSubTypeID. This
        /// happens in two cases: a new non-draft item, or a stored draft that previously had no
        /// sub-items. If the item has anything other than exactly one sub-item, nothing is added.
        /// </summary>
        private void AddNewRecurrentItemToSubItemsList(Item item, List<Item> subItems, Item oldItem, long oldDocID)
        {
            Item newItem = null;
            if (oldDocID < 0 && (item.Status != ItemStatus.Draft && item.Status != ItemStatus.InitializingDraft))
                //In addition to new draft not to recurrent sub non approval ref
            {
                if (item.SubItems != null && item.SubItems.Count == 1)
                {
                    newItem = item.SubItems[0];
                }
            }
            else
            {
                if (oldItem != null)
                {
                    if (oldItem.Status == ItemStatus.Draft || oldItem.Status == ItemStatus.InitializingDraft)
                    {
                        if (item.Status != ItemStatus.Draft || item.Status != ItemStatus.InitializingDraft)
                        {
                            if (item.SubItems != null)
                            {
                                if (oldItem.SubItems == null || oldItem.SubItems.Count == 0)
                                {
                                    if (item.SubItems.Count == 1)
                                    {
                                        newItem = item.SubItems[0];
                                    }
                                }
                            }
                        }
                    }
                }
            }

            if (newItem != null)
            {
                // The template is looked up in TemplateCache and not in the templates loaded for
                // this save.
                var tmpl = TemplateCache.GetTemplate(item.Template.ID);
                if (newItem.Template.ID == tmpl.RecurrenceSubTypeID)
                {
                    subItems.Add(newItem);
                }
            }
        }
        #endregion



        #region calculate
        private Dictionary<long, string> GetRecipientsFromBookmarkABR(string Bookmark, Item item, TemplatesFields templateFields)
        {
            // The surrounding brackets are stripped and the rest is split on '_'; for
            // "[ABR_12_Name]" this gives "ABR", "12" and "Name". The second segment must parse as
            // a long, or long.Parse throws.
            string[] split = Bookmark.Substring(1, Bookmark.Length - 2).Split('_');
            Dictionary<long, string> users = ReturnIdsABR(item, long.Parse(split[1]), split[2], templateFields);

            return null;
        }

        #endregion calculate

    }
}
