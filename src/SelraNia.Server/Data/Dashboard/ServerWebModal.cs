/*
 * Assembles dashboard items from flat query results, runs exit-point modules around item events,
 * and tracks background item saves through a publish record. SetItemInfo turns rows keyed by DocID
 * into one parent item with sub-items, each carrying its fields, attachments, users, extra
 * properties and reminders. The exit-point path runs the data-set based IEntityEvents modules
 * first and then the item-based IItemEvents modules, and either kind can replace the item it was
 * given. HandleSaveItemAsync returns the item's Reference at once as a tracking key, queues the
 * serialized item and saves it in the background. The outcome is then written to a cached
 * ABDocPublish record, either as completed with the saved item or with a serialized error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using SelraNia.Common.Logging;
using SelraNia.Common.Types;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Helpers;
using System.Threading;
using NPoco.Expressions;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using SelraNia.Shared.Web.Common.Entities.Base;
using SelraNia.Shared.Web.Common.Entities.Templates;
using SelraNia.Shared.Web.Common.ExitPoints;
using SelraNia.Server.Logic;
using SelraNia.Server.Logic.AccessControl;
using SelraNia.Server.Utilities;
using Newtonsoft.Json;
using IItemEvents = SelraNia.Common.ExitPoints.IItemEvents;

namespace SelraNia.Server.Data.Dashboard
{
    public partial class ServerWebModal : BaseModal
    {
        /// <summary>
        /// Builds the item whose DocID equals docID from parallel row lists, attaching rows from
        /// every other list through a DocID lookup. Rows whose DocID matches no item are dropped.
        /// Returns null when no row matches docID, unless isArchiveSubItems is set.
        /// </summary>
        private Item SetItemInfo(long docID, long userID, List<Item> items, List<FieldValue> fieldValues, List<Attachment> attachments,
            List<ABAttachentPermission> attachmentsPermissions, List<AttachmentLock> attachmentLocks, List<ItemUserInfo> itemUserInfo,
            List<ItemUniqueData> itemUniqueData, List<ItemAdditionalData> itemAdditionalData, List<Reminder> Reminders, bool isArchiveSubItems = false)
        {
            Item item = null;
            List<Item> subItems = new List<Item>();

            // In archive mode an empty shell item exists from the start, so rows listed before the
            // match are collected as sub-items too. If no row matches, the shell is returned
            // holding every row as a sub-item.
            if (isArchiveSubItems)
            {
                item = new Item
                {
                    SubItems = subItems
                };
            }

            if (items.Count > 0)
            {
                Dictionary<long, Item> itemsDic = new Dictionary<long, Item>();
                
                // Order matters: outside archive mode, only rows that come after the docID row in
                // the list become sub-items.
                items.ForEach(i =>
                {
                    // When DocIDs repeat, the first row wins the lookup, so later duplicates
                    // receive no fields, attachments or users.
                    if (!itemsDic.ContainsKey(i.DocID))
                    {
                        itemsDic.Add(i.DocID, i);
                    }

                    if (i.DocID == docID)
                    {
                        item = i;
                        // The shared list is reassigned here, so any sub-items already gathered by
                        // the archive shell move onto the real item.
                        item.SubItems = subItems;
                    }
                    else
                    {
                        if (item != null)
                        {
                            item.SubItems.Add(i);
                        }
                    }
                });

                if (item != null)
                {
                    if (item.SubItems != null && item.SubItems.Count > 0)
                    {
                        // Example: sub-items 5 "A" and 6 "B" produce "5|A||6|B".
                        string subItemsDocIDSubject = string.Join("||", item.SubItems.Select(s => s.DocID + "|" + s.Subject));

                        if (!string.IsNullOrEmpty(subItemsDocIDSubject))
                        {
                            item.SetProperty(ItemPropertiesEnum.ItemAllSubProcessDocIDs, subItemsDocIDSubject);
                        }
                    }
                    // Each field value is parsed and then attached to whichever item owns its
                    // DocID, so sub-items get their own fields.
                    fieldValues.ForEach(f =>
                    {
                        f.ParsePropertiesJSON();
                        if (itemsDic.ContainsKey(f.DocID))
                        {
                            var fieldItem = itemsDic[f.DocID];
                            fieldItem.FieldsValues.Add(f);
                        }
                    });

                    attachments.ForEach(a =>
                    {
                        if (itemsDic.ContainsKey(a.DocID))
                        {
                            var attachItem = itemsDic[a.DocID];

                            // Lock is never left null: attachments without a lock row get an empty
                            // AttachmentLock.
                            a.Lock = new AttachmentLock();
                            AttachmentLock lockInfo = attachmentLocks.FirstOrDefault(l => l.AttachID == a.AttachID);
                            if (lockInfo != null)
                            {
                                a.Lock = lockInfo;
                            }

                            // An attachment with no permission rows gets an empty list rather than
                            // null.
                            List<ABAttachentPermission> permissions = attachmentsPermissions.Where(p => p.AttachID == a.AttachID).ToList();
                            a.ViewAttachment = permissions;

                            attachItem.Attachments.Add(a);
                        }
                    });

                    itemUserInfo.ForEach(u =>
                    {
                        if (itemsDic.ContainsKey(u.DocID))
                        {
                            var userItem = itemsDic[u.DocID];

                            if (userItem.ItemUserInfo == null)
                            {
                                userItem.ItemUserInfo = new List<ItemUserInfo>();
                            }

                            userItem.ItemUserInfo.Add(u);

                            // Every user row adds a right; only AccessRight values 2 and 3 also
                            // fill TO (with status) and CC, and other values add nothing more.
                            userItem.Rights.Add(new IDNameItemWithAccessRight(u.PrincipalID, u.Name, u.AccessRight));

                            switch (u.AccessRight)
                            {
                                case 2:
                                    userItem.TO.Add(new IDNameItemWithStatus { ID = u.PrincipalID, Name = u.Name, Status = u.UserStatus });
                                    break;
                                case 3:
                                    userItem.CC.Add(new IDNameItem { ID = u.PrincipalID, Name = u.Name });
                                    break;
                            }

                            // Performers and acting performers are listed in PerformingDelegate,
                            // and the delegate is nested inside only when PerformingDelegateID is
                            // positive.
                            if (u.UserStatus == (int)SelraNia.Common.Types.UserStatus.Performer ||
                                u.UserStatus == (int)SelraNia.Common.Types.UserStatus.ActingAsPerformer)
                            {
                                if (userItem.PerformingDelegate == null)
                                {
                                    userItem.PerformingDelegate = new List<IDNameItemNested>();
                                }

                                IDNameItemNested nestedItem = new IDNameItemNested
                                {
                                    ID = u.PrincipalID,
                                    Name = u.Name,
                                    Inner = null
                                };

                                if (u.PerformingDelegateID > 0)
                                {
                                    nestedItem.Inner = new IDNameItem(u.PerformingDelegateID, u.PerformingDelegateName);
                                }

                                userItem.PerformingDelegate.Add(nestedItem);
                            }
                        }
                    });

                    itemUniqueData.ForEach(u =>
                    {
                        if (itemsDic.ContainsKey(u.DocID))
                        {
                            var uniqueItem = itemsDic[u.DocID];

                            uniqueItem.CreatedBy = new IDNameItem(u.CreatedByID, u.CreatedBy);
                            uniqueItem.CreatedByDelegate = new IDNameItem(u.CreatedByDelegateID, u.CreatedByDelegate);
                            uniqueItem.From = new IDNameItem(u.FromID, u.From);

                            // TemplateID of zero or less becomes the placeholder (0, "") so
                            // Template is never null for items with unique data.
                            uniqueItem.Template = u.TemplateID > 0 ? new IDNameItem(u.TemplateID, u.TemplateName) : new IDNameItem(0, "");
                        }
                    });

                    itemAdditionalData.ForEach(d =>
                    {
                        if (itemsDic.ContainsKey(d.DocID))
                        {
                            var addItem = itemsDic[d.DocID];

                            // Properties are set only for non-default values: a regular flow, a
                            // non-quick doc or SplitItem.None leaves the property unset.
                            if (d.FlowType != FlowType.Regular)
                            {
                                addItem.SetProperty(ItemPropertiesEnum.FlowType, d.FlowType.ToString());
                            }

                            if (d.IsQuickDoc)
                            {
                                addItem.SetProperty(ItemPropertiesEnum.IsQuickDoc, d.IsQuickDoc.ToString());
                            }

                            if (d.SplitToRecipients != SplitItem.None)
                            {
                                addItem.SetProperty(ItemPropertiesEnum.SplitToRecipients, d.SplitToRecipients.ToString());
                            }
                        }
                    });

                    Reminders.ForEach(r =>
                    {
                        if (itemsDic.ContainsKey(r.DocID))
                        {
                            var reminderItem = itemsDic[r.DocID];
                            // Reminders tied to a custom field are always attached.
                            if (r.CustomFieldId != 0)
                            {
                                if (reminderItem.Reminders == null)
                                {
                                    reminderItem.Reminders = new List<SelraNia.Common.Types.Reminder>();
                                }
                                reminderItem.Reminders.Add(r);
                            }
                            else
                            {
                                // Other reminders are kept only when both UserID and AccountID
                                // equal From.ID. From is filled by the unique-data pass above, so
                                // that pass must run before this one.
                                if (r.UserID == reminderItem.From.ID &&
                                    r.AccountID == reminderItem.From.ID)
                                {
                                    if (reminderItem.Reminders == null)
                                    {
                                        reminderItem.Reminders = new List<SelraNia.Common.Types.Reminder>();
                                    }
                                    reminderItem.Reminders.Add(r);
                                }
                            }
                        }
                    });
                }
            }

            return item;
        }

        /// <summary>
        /// Picks which principal to act as on a document: the current principal or someone it acts
        /// as a delegate for. Among their ABDocRight rows the lowest AccessRight wins, and on a tie
        /// the principal's own row wins. Example: principal 10 with right 3 and delegator 20 with
        /// right 2 gives 20; if both had 2 it gives 10.
        /// </summary>
        public long GetItemDelegate(long docID)
        {
            Log.Debug("Entering GetItemDelegate DocID: " + docID);

            long deleTo = -1;
            PrincipalItem principal = Data.Dashboard.BusinessLogic.PrincipalInfo.GetPrincipal(false, false);
            List<long> deleToMe = new List<long>();

            // With no principal the candidate list stays empty, no right can match and the result
            // is -1.
            if (principal != null)
            {
                deleTo = principal.PrincipalID;
                deleToMe.Add(principal.PrincipalID);

                foreach (var delegateOf in principal.DelegatesOf)
                {
                    deleToMe.Add(delegateOf.ID);
                }
            }

            var db = GetDB(false);
            var rights = db.FetchWhere<ABDocRight>(i => i.DocID == docID);

            ABDocRight bestRight = null;
            foreach (var right in rights)
            {
                if (deleToMe.Contains(right.PrincipalID))
                {
                    if (bestRight == null || bestRight.AccessRight > right.AccessRight ||
                        (bestRight.AccessRight == right.AccessRight && right.PrincipalID == principal.PrincipalID))
                    {
                        bestRight = right;
                    }
                }
            }

            // If none of the candidates has a right row, the principal's own ID is returned.
            if (bestRight != null)
            {
                deleTo = bestRight.PrincipalID;
            }

            Log.Debug("Exiting GetItemDelegate delegateID: " + deleTo);

            return deleTo;
        }

        /// <summary>
        /// Builds the context handed to every exit-point module from the calling thread's session,
        /// with AccountID as the delegate.
        /// </summary>
        public static SelraNia.Common.ExitPoints.ExitPointContext CreateExitPointContext()
        {
            CommonSessionInfo info = CommonSessionInfo.GetThreadSession();

            SelraNia.Common.ExitPoints.ExitPointContext result = new SelraNia.Common.ExitPoints.ExitPointContext(new SelraNia.Common.ExitPoints.ExitPointAccount()
            {
                UserId = info.UserID,
                DelegateId = info.AccountID
            });

            return result;
        }

        /// <summary>
        /// Runs the data-set modules for an item stored in the database while a client edit is
        /// still pending. The stored item is loaded, the caller's field values are merged in, the
        /// modules run, and if any module reported an update the item is saved. Module changes are
        /// then copied back into fieldsValues in place.
        /// </summary>
        private void RunExitPoint(long delegateID, long docID, SelraNia.Common.ExitPoints.ItemEvent itemEvent, ref List<FieldValue> fieldsValues, bool AfterSave = false)
        {
            Item item = GetItem(delegateID, docID);


            if (item != null && fieldsValues != null)
            {
                WebModal.Modal.MergeItemFieldsValues(item, fieldsValues);
            }


            TemplatesFields templatesFields = null;

            // templatesFields is passed by reference so the templates loaded inside can be reused
            // by SaveItem without loading them again.
            if (RunOldExitPoint(delegateID, ref item, null, ref templatesFields, itemEvent))
            {
                Log.Debug("RunExitPoint has caused item save");
                bool serField;
                SaveItem(delegateID, item, templatesFields, out serField);
            }

            // Fields are matched by GetKey. Caller entries are replaced by the item's versions;
            // fields the item holds but the caller lacks are not added.
            if (item != null && fieldsValues != null)
            {
                Dictionary<string, int> dictionary = new Dictionary<string, int>();

                for (int i = 0; i < item.FieldsValues.Count; i++)
                {
                    dictionary[GetKey(item.FieldsValues[i])] = i;
                }

                for (int i = 0; i < fieldsValues.Count; i++)
                {
                    string key = GetKey(fieldsValues[i]);

                    if (dictionary.ContainsKey(key))
                    {
                        fieldsValues[i] = item.FieldsValues[dictionary[key]];
                    }
                }
            }
        }

        /// <summary>
        /// Runs the item-based modules before or after an item event. Item and subItems are passed
        /// by reference because a module may replace them.
        /// </summary>
        private bool RunExitPoint(ref Item item, ref List<Item> subItems, TemplatesFields templatesFields,
            SelraNia.Common.ExitPoints.ItemEvent itemEvent, bool AfterSave = false, Item prevItem = null)
        {
            // Before-events run the data-set modules first, so item-based modules see their
            // changes; after-events skip them.
            if (!AfterSave)
            {
                RunOldExitPoint(-1L, ref item, subItems, ref templatesFields, itemEvent);
            }

            bool result = false;

            System.Diagnostics.Stopwatch sw = new System.Diagnostics.Stopwatch();
            var modules = SelraNia.Common.ExitPoints.ExitPointsManager.Instance.LoadModules<IItemEvents>();
            var context = CreateExitPointContext();
            long moduleDuration = 0;
            if (modules.Count > 0)
            {
                Log.Debug("RunExitPoint has been called with " + modules.Count + " modules");

                foreach (SelraNia.Common.ExitPoints.IExitPointModule<IItemEvents> module in modules)
                {
                    SelraNia.Common.ExitPoints.IExitPointResult<SelraNia.Shared.Web.Common.ExitPoints.ExitPointItem> result1;
                    try
                    {
                        // Snapshot taken before the swap below, so restoring it also restores the
                        // item's own SubItems.
                        var clone = item.Copy();

                        // Modules see the caller's sub-item list in place of the item's own; the
                        // backup is put back once an update is accepted.
                        var bkpSubItems = item.SubItems;
                        if (subItems != null)
                            item.SubItems = subItems;

                        var exi = new SelraNia.Shared.Web.Common.ExitPoints.ExitPointItem(item, prevItem);

                        if (AfterSave)
                            result1 = module.Instance.AfterItemEvent(context, itemEvent, ref exi);
                        else
                            result1 = module.Instance.BeforeItemEvent(context, itemEvent, ref exi);

                        // On ItemUpdated the module's item is taken, its sub-items go back to the
                        // caller and the original SubItems list is restored. Any other status
                        // discards in-place edits by restoring the snapshot.
                        if (result1.Status == SelraNia.Common.ExitPoints.ExitPointStatus.ItemUpdated)
                        {
                            item = exi.GetItem();
                            subItems = item.SubItems;
                            item.SubItems = bkpSubItems;
                        }
                        else
                        {
                            item = clone;
                        }
                    }

                    catch (Exception exc)
                    {
                        // A failing module is reported and skipped, so its result is not handled
                        // and the next module still runs.
                        StandAloneLogic.HadleExitPointError<IItemEvents>(module, exc);
                        continue;
                    }

                    StandAloneLogic.HandleExitPointResult<IItemEvents>(module, itemEvent, result1);


                }
            }
            sw.Stop();
            moduleDuration += sw.ElapsedMilliseconds;
            StandAloneLogic.TraceExitPointTiming<IItemEvents>(modules, itemEvent, moduleDuration);

            return result;
        }

        /// <summary>
        /// Runs the data-set modules on the parent and on each sub-item. Each one is converted to a
        /// CDocDataSet with its relatives attached, so a module can see the whole tree. Returns
        /// true if any module reported an update for any entry.
        /// </summary>
        private bool RunOldExitPoint(long delegateID, ref Item item, List<Item> subItems,
            ref TemplatesFields templatesFields, SelraNia.Common.ExitPoints.ItemEvent itemEvent)
        {

            bool result = false;

            System.Diagnostics.Stopwatch sw = new System.Diagnostics.Stopwatch();
            var modules = SelraNia.Common.ExitPoints.ExitPointsManager.Instance.LoadModules<SelraNia.Common.ExitPoints.IEntityEvents>();
            var context = CreateExitPointContext();
            long moduleDuration = 0;
            if (modules.Count > 0)
            {
                Log.Debug("RunOldExitPoint has been called with " + modules.Count + " modules");

                // Templates are loaded only when there are modules to run, and are handed back
                // through the ref for the caller to reuse.
                if (templatesFields == null)
                {
                    templatesFields = TemplateModal.Modal.GetTemplates(delegateID, true, false);
                }

                if (subItems == null)
                {
                    subItems = new List<Item>();
                }
                // The parent is placed at index 0 so one loop covers parent and sub-items; the
                // caller's list is modified here and index 0 is removed again at the end.
                subItems.Insert(0, item);


                for (int i = 0; i < subItems.Count; i++)
                {
                    sw.Start();


                    SelraNia.Common.ClientDataSets.CDocDataSet doc = null;

                    // The parent's data set carries every sub-item as a child, while a sub-item's
                    // data set carries the parent. Both are built from the item as it was before
                    // this loop.
                    if (i == 0)
                    {
                        doc = SelraNia.Shared.Web.Common.Converters.CDocDataSetConverter.FromItem(item, templatesFields);

                        for (int j = 1; j < subItems.Count; j++)
                        {
                            var docSub = SelraNia.Shared.Web.Common.Converters.CDocDataSetConverter.FromItem(subItems[j], templatesFields); ;
                            doc.AddDocChild(docSub);
                        }
                    }
                    else
                    {
                        var docParent = SelraNia.Shared.Web.Common.Converters.CDocDataSetConverter.FromItem(item, templatesFields);
                        doc = SelraNia.Shared.Web.Common.Converters.CDocDataSetConverter.FromItem(subItems[i], templatesFields);
                        doc.AddDocParent(docParent);
                    }



                    foreach (SelraNia.Common.ExitPoints.IExitPointModule<SelraNia.Common.ExitPoints.IEntityEvents> module in modules)
                    {
                        SelraNia.Common.ExitPoints.IExitPointResult<DataSet> result1;
                        try
                        {
                            // The data set is passed by reference, so each following module
                            // receives the previous module's changes.
                            result1 = module.Instance.BeforeItemEvent(context, itemEvent, ref doc);

                            if (result1.Status == SelraNia.Common.ExitPoints.ExitPointStatus.ItemUpdated)
                            {
                                // An updated data set is converted back and replaces that entry;
                                // for index 0 this becomes the new parent below.
                                subItems[i] = SelraNia.Shared.Web.Common.Converters.CDocDataSetConverter.ToItem(doc);

                                result = true;
                            }
                        }

                        catch (Exception exc)
                        {
                            StandAloneLogic.HadleExitPointError<SelraNia.Common.ExitPoints.IEntityEvents>(module, exc);
                            continue;
                        }

                        StandAloneLogic.HandleExitPointResult<SelraNia.Common.ExitPoints.IEntityEvents>(module, itemEvent, result1);

                        
                    }

                    sw.Stop();
                    moduleDuration += sw.ElapsedMilliseconds;
                    StandAloneLogic.TraceExitPointTiming<SelraNia.Common.ExitPoints.IEntityEvents>(modules, itemEvent, moduleDuration);

                }
                StandAloneLogic.TraceExitPointTiming<SelraNia.Common.ExitPoints.IEntityEvents>(modules, itemEvent, moduleDuration);

                // The entry at index 0, which modules may have replaced, becomes the parent, and
                // the list goes back to holding only sub-items.
                item = subItems[0];
                subItems.RemoveAt(0);
            }

            return result;
        }

        /// <summary>
        /// Returns the item's Reference as JSON straight away and leaves the save running in the
        /// background. The caller can use the Reference to look up the publish record later.
        /// </summary>
        public string HandleSaveItemAsync(long delegateID, Item item, List<Item> subItems,
            bool dispatcherSubItem, string commentFields, long bindedViewID, string bindedDocIDs, bool createRetroactiveRecurrentItem = false)
        {
            Log.Debug("Entering HandleSaveItemAsync, delegateID: " + delegateID + ", item: " + item.Subject);
            string guid = item.Reference;

            HandleSaveItemAsyncInner(guid, delegateID, item, subItems, dispatcherSubItem, commentFields, bindedViewID, bindedDocIDs, createRetroactiveRecurrentItem);

            Log.Debug("Exiting HandleSaveItem, GUID: " + guid);
            return JSONHelper.ToJSON(guid);
        }

        /// <summary>
        /// Background worker for the save; any exception is caught inside the task and recorded on
        /// the publish record under guid.
        /// </summary>
        private void HandleSaveItemAsyncInner(string guid, long delegateID, Item item, List<Item> subItems,
            bool dispatcherSubItem, string commentFields, long bindedViewID, string bindedDocIDs, bool createRetroactiveRecurrentItem)
        {
            Log.Debug("Entering HandleSaveItemAsyncInner, delegateID: " + delegateID + ", item: " + item.Subject);

            var accessController = AccessController.Instance;

            AsyncHelper.RunAsync(() =>
           {
               try
               {
                   string kt = SerializeItem(item, subItems);

                   // The serialized item is queued under guid before saving starts, so a publish
                   // record exists even if the save fails.
                   InsertToPublishQueue(guid, delegateID, kt);

                   string serMessage;
                   item = HandleSaveItemInner(delegateID, item, subItems, dispatcherSubItem, commentFields, bindedViewID, bindedDocIDs, out serMessage, createRetroactiveRecurrentItem, true);

                   // The saved item is stored only when the save returned no message; otherwise
                   // the record is marked completed without replacing its JSON.
                   SetDocPublishCompleted(guid, string.IsNullOrEmpty(serMessage) ? item : null);
               }
               catch (Exception ex)
               {
                   Log.Error("Error in HandleSaveItemAsyncInner for guid: " + guid, ex);
                   SetDocPublishError(guid, item, ex);
               }
           });

            Log.Debug("Exiting HandleSaveItemAsyncInner, item: " + item.Subject);
        }

        /// <summary>
        /// Records a failed save: status -1 and the serialized exception go to the cache and to the
        /// database row. Saved DocIDs are also copied into the stored JSON.
        /// </summary>
        private void SetDocPublishError(string guid, Item item, Exception ex)
        {
            Log.Debug("Entering SetDocPublishError, guid: " + guid);
            try
            {
                string ser = JsonConvert.SerializeObject(ex);

                // The cache is written first, so the error stays visible even if the database
                // update below fails.
                SetDocPublishErrorToCache(guid, ex);

                var db = GetDB(false);
                var docPublish = db.SingleById<ABDocPublish>(guid);
                docPublish.Status = -1;
                docPublish.Error = ser;
                SetUpdateDocIDs(ref docPublish, item);
                db.Save(docPublish);
            }
            catch (Exception exe)
            {
                Log.Error("error in SetDocPublishError for guid: " + guid, exe);
                // If the database update fails, the cache entry is rewritten with that later
                // exception instead of the original one.
                SetDocPublishErrorToCache(guid, exe);
            }
            Log.Debug("Exiting SetDocPublishError, guid: " + guid);


        }

        /// <summary>
        /// Rewrites the stored JSON so that items and sub-items carry the DocIDs assigned to the
        /// saved item tree, matched by Reference. For example, a stored parent with DocID 0 whose
        /// Reference matches a saved item with DocID 500 becomes 500. On any failure the error is
        /// logged and the JSON is left unchanged.
        /// </summary>
        private void SetUpdateDocIDs(ref ABDocPublish docPublish, Item item)
        {

            try
            {
                Dictionary<string, Item> dic = new Dictionary<string, Item>();
                Item docPublishItem = JSONHelper.ToObject<Item>(docPublish.JSON);

                FillItemByRefDic(ref dic, item);
                SetUpdateItemDocIDFromRefDic(ref docPublishItem, dic);
                docPublish.JSON = JSONHelper.ToJSON(docPublishItem);
            }
            catch (Exception ex)
            {
                Log.Error("Error replacing item JSON in docPublish object", ex);
            }
        }

        /// <summary>
        /// Walks the item tree recursively; items whose Reference is not in the map keep their
        /// current DocID.
        /// </summary>
        private void SetUpdateItemDocIDFromRefDic(ref Item item, Dictionary<string, Item> itemByRefDic)
        {
            if (itemByRefDic.ContainsKey(item.Reference))
            {
                item.DocID = itemByRefDic[item.Reference].DocID;
            }

            if (item.SubItems != null)
            {
                for (int i = 0; i < item.SubItems.Count; i++)
                {
                    Item subItem = item.SubItems[i];
                    SetUpdateItemDocIDFromRefDic(ref subItem, itemByRefDic);
                }
            }
        }

        /// <summary>
        /// Maps Reference to item for the whole tree, depth first; when references repeat, the last
        /// one visited wins.
        /// </summary>
        private void FillItemByRefDic(ref Dictionary<string, Item> dic, Item item)
        {
            dic[item.Reference] = item;
            if (item.SubItems != null)
            {
                foreach (Item sub in item.SubItems)
                {
                    FillItemByRefDic(ref dic, sub);
                }
            }
        }

        /// <summary>
        /// Marks the cached publish record as failed with the serialized exception. When nothing is
        /// cached yet it creates a placeholder with -1 principal and delegate and empty JSON.
        /// </summary>
        private void SetDocPublishErrorToCache(string guid, Exception ex)
        {
            Log.Debug("Entering SetDocPublishErrorToCache, guid: " + guid);
            string ser = JsonConvert.SerializeObject(ex);
            ABDocPublish docPublish = EntityBaseCache<ABDocPublish>.GetItem(guid);
            if (docPublish != null)
            {
                docPublish.Status = -1;
                docPublish.Error = ser;
            }
            else
            {
                docPublish = new ABDocPublish()
                {
                    GUID = guid,
                    Error = ser,
                    JSON = "",
                    PublishDate = DateTime.Now,
                    Status = -1,
                    PrincipalID = -1,
                    DelegateID = -1
                };
            }

            EntityBaseCache<ABDocPublish>.SaveItem(guid, docPublish, 5, false);
            Log.Debug("Exiting SetDocPublishErrorToCache, guid: " + guid);
        }

        /// <summary>
        /// Marks the cached record as completed, adding the saved item's JSON when one is given,
        /// and then deletes the database row. After this the outcome exists only in the cache.
        /// </summary>
        private void SetDocPublishCompleted(string guid, Item item)
        {
            Log.Debug("Entering SetDocPublishCompleted, guid: " + guid);
            ABDocPublish docPublish = EntityBaseCache<ABDocPublish>.GetItem(guid);
            if (docPublish != null)
            {
                docPublish.Status = (int)DocPublishState.Completed;
                if (item != null)
                {
                    docPublish.JSON = JSONHelper.ToJSON(item);
                }
                EntityBaseCache<ABDocPublish>.SaveItem(guid, docPublish, 5, false);
            }

            // The row is deleted even when no cache entry was found, so in that case no completion
            // state is kept at all.
            var db = GetDB(false);
            var docPub = db.SingleById<ABDocPublish>(guid);
            if (docPub != null)
            {
                db.Delete(docPub);
            }

            Log.Debug("Exiting SetDocPublishCompleted, guid: " + guid);
        }
    }
}
