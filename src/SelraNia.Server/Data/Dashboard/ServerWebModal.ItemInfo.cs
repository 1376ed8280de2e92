/*
 * Builds one Item from a multi-result SQL query by reading ten result sets in a fixed order and
 * passing them to SetItemInfo. It then optionally refreshes cached sub items, attaches parent item
 * rows, normalises text fields, and optionally loads activities and sub-item lists.
 * GetUpdatedSubItems parses the cached sub-item JSON and uses GetItemsTStampDic to compare each
 * entry's TStamp with the current one in ABDocs. It reloads the stale entries and saves the
 * refreshed list in the background. SetParentsItemInfo indexes the item and its sub items by DocID
 * so that each parent row reaches its child.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using SelraNia.Common.Types;
using SelraNia.Server.Utilities;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Entities.Templates;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using SelraNia.Shared.Web.Common.Helpers;

namespace SelraNia.Server.Data.Dashboard
{
    public partial class ServerWebModal : BaseModal
    {
        /// <summary>
        /// Any exception is logged and swallowed. If it happens before SetItemInfo returns, the
        /// result is null. If it happens later, the item is returned only partly processed.
        /// </summary>
        private Item GetItemFromSql(string sql, DynamicParameters p, long docID, long userID, PrincipalItem principal, bool ignoreDelegationPermissions, bool? isInArciveDB = null, string archiveDatabaseName = "", bool addItemActivity = false, bool showSubItems = false)
        {
            Item item = null;
            var conn = GetConn();
            try
            {
                // The Read calls must match the order of the result sets the SQL produces, because
                // Dapper consumes the grids one after another.
                using (var multi = conn.QueryMultiple(sql, p))
                {
                    var items = multi.Read<Item>().ToList();
                    var fieldValues = multi.Read<FieldValue>().ToList();
                    var attachments = multi.Read<Attachment>().ToList();
                    var permissions = multi.Read<ABAttachentPermission>().ToList();
                    var locks = multi.Read<AttachmentLock>().ToList();
                    var parentItems = multi.Read<ParentItem>().ToList();
                    // User info rows without a Name are dropped here, so neither the item nor its
                    // parent rows see them.
                    var itemUserInfo = multi.Read<ItemUserInfo>().Where(x => x.Name != null).ToList();
                    var itemUniqueData = multi.Read<ItemUniqueData>().ToList();
                    var itemAdditionalData = multi.Read<ItemAdditionalData>().ToList();
                    var reminders = multi.Read<Reminder>().ToList();

                    item = SetItemInfo(docID, userID, items, fieldValues, attachments, permissions, locks, itemUserInfo, itemUniqueData, itemAdditionalData, reminders);

                    if (item != null)
                    {
                        // Cached sub items are refreshed only when the item has the
                        // GetUpdatedSubItems property and is a draft or a library template draft.
                        if (item.GetProperty(ItemPropertiesEnum.GetUpdatedSubItems, false) == true)
                        {
                            if (item.ItemStatus == (int)ItemStatusEnum.Draft || item.ItemStatus == (int)ItemStatusEnum.LibraryTemplateDraft)
                            {
                                item.SubItems = GetUpdatedSubItems(userID, item);
                                item.SetProperty(ItemPropertiesEnum.SubItemsList, GetSubItemsList(item.SubItems));
                            }
                        }
                        var templatesFields = TemplateModal.Modal.GetTemplates(userID, false, ignoreDelegationPermissions);
                        // This runs after the sub-item refresh, so parent rows whose ChildID is a
                        // refreshed sub item's DocID are attached to that sub item.
                        item = SetParentsItemInfo(item, parentItems, itemUserInfo, itemUniqueData, fieldValues);

                        item.ReCalc();
                        item.Description = HtmlHelper.DecodeHtml(IllegalCharacters.ReplaceStr(item.Description));
                        item.Subject = item.Subject.Replace("\"", "”").Replace("'", "’");
                        // A null or false flag leaves IsInArchiveDB unset rather than writing
                        // false.
                        if ((isInArciveDB.HasValue) && (isInArciveDB == true))
                        {
                            item.SetProperty(ItemPropertiesEnum.IsInArchiveDB, true.ToString());
                        }
                        if (addItemActivity)
                        {
                            var docs = new List<Item> { item };
                            var docIDs = new List<long> { item.DocID };
                            var addSubItems = false;
                            var addActivities = false;
                            // Only sub types of the item's own template decide whether sub items
                            // and their activities are added.
                            var subTypes = templatesFields.SubTypes.Where(s => s.TemplateID == item.Template.ID).ToList();
                            // Without sub items or matching sub types, activities are loaded for
                            // the item alone. For example, with two sub items and one sub type
                            // that has a Comments column, docs and docIDs each hold three entries.
                            if (item.SubItems != null && item.SubItems.Count > 0 && subTypes.Count > 0)
                            {
                                foreach (var subType in subTypes)
                                {
                                    // showSubItems forces the sub-item list on, whatever columns
                                    // the sub types define.
                                    if (showSubItems || subType.Columns.Where(c => c.Type == ColumnEnum.Internal && c.FieldID == (long)ColumnInternalEnum.SubItems && c.Name == "SubItems").FirstOrDefault() != null)
                                    {
                                        addSubItems = true;
                                    }
                                    if (subType.Columns.Where(c => c.Name == "Comments" || c.Name == "Activities").FirstOrDefault() != null)
                                    {
                                        addActivities = true;
                                    }
                                }
                                if (addActivities)
                                {
                                    docs.AddRange(item.SubItems);
                                    docIDs.AddRange(item.SubItems.Select(s => s.DocID));
                                }
                                if (addSubItems)
                                {
                                    Log.Debug("Adding sub items info to items");
                                    var subItems = item.SubItems;
                                    Logic.GridLogic.Modal.AddSubItemsList(ref subItems, subItems.Select(i => i.DocID).ToArray(), "");
                                }
                            }
                            // Activities and comments are loaded for every collected document at
                            // once, from the archive database when a name is given.
                            Logic.GridLogic.Modal.AddItemActivities(principal, userID, docs, docIDs.ToArray(), "ActivitiesAndComments", 0, archiveDatabaseName);
                        }

                    }
                }

            }
            catch (Exception ex)
            {
                Log.Error($"GetItemFromSql failed for item {docID} and timeout {conn.ConnectionTimeout}!!!", ex);
                Log.Error("GetItem SQL: " + sql);
            }

            return item;
        }
        /// <summary>
        /// Returns an empty list when SubItemsJSON is empty. If parsing fails, it returns an empty
        /// list. If a reload fails partway through the loop, it returns the entries updated so far.
        /// </summary>
        private List<Item> GetUpdatedSubItems(long delegateID, Item item)
        {
            Log.Debug("Entering GetUpdatedSubItems item: " + item.DocID);
            var subItems = new List<Item>();
            var needToSave = false;
            if (!string.IsNullOrEmpty(item.SubItemsJSON))
            {
                Log.Debug("SubItemsJSON is not empty, trying to parse");
                try
                {
                    subItems = item.SubItemsJSON.ToObject<List<Item>>();
                    Log.Debug("parsed sub items JSON");
                    var subItemsTStampDic = GetItemsTStampDic(string.Join(",", subItems.Select(s => s.DocID)));
                    Log.Debug("Created sub items TStamp dic");
                    for (int i = 0; i < subItems.Count; i++)
                    {
                        // An entry is stale only when ABDocs holds a newer TStamp. For example, a
                        // cached 5 against 7 in ABDocs triggers GetItem. IDs missing from ABDocs
                        // keep their cached copy.
                        if (subItemsTStampDic.ContainsKey(subItems[i].DocID) && subItemsTStampDic[subItems[i].DocID] > subItems[i].TStamp)
                        {
                            Log.Debug("the TStamp in subItemsTStampDic is bigger than the TStamp in the JSON, getting full sub item");
                            needToSave = true;
                            subItems[i] = GetItem(delegateID, subItems[i].DocID);
                        }
                    }
                }
                catch(Exception ex)
                {
                    Log.Error("Error parsing sub items JSON", ex);
                }                
                // The JSON is cleared whenever it was present, even after a parse error, so it is
                // not carried along with the item.
                item.SubItemsJSON = null;
            }

            if (needToSave)
            {
                // The save runs in the background only when at least one entry was reloaded, so
                // the caller gets its result without waiting for it.
                AsyncHelper.RunAsync(() => SaveQuickDocSubItems(item, subItems));
            }
            Log.Debug("Exiting GetUpdatedSubItems sub items count: " + subItems.Count);
            return subItems;
        }
        /// <summary>
        /// Returns a map from DocID to its current TStamp in ABDocs.
        /// </summary>
        private Dictionary<long,long> GetItemsTStampDic(string docIDsString)
        {
            Log.Debug("Entering GetItemsTStampDic docIDsString: " + docIDsString);
            var res = new Dictionary<long, long>();
            var docIDs = new List<long>();
            // Pieces that do not parse as numbers are skipped. For example, "12, x,34" yields 12
            // and 34, and a null string yields no IDs.
            foreach (var part in (docIDsString ?? string.Empty).Split(','))
            {
                long parsedID;
                if (long.TryParse(part.Trim(), out parsedID))
                {
                    docIDs.Add(parsedID);
                }
            }
            // With no valid IDs, an empty map is returned without querying the database.
            if (docIDs.Count == 0)
            {
                Log.Debug("Exiting GetItemsTStampDic");
                return res;
            }
            var db = GetDB();
            var sql = @"
SELECT DocID AS [ID], TStamp AS [Value]
FROM ABDocs
WHERE DocID IN (@0)
";
            Log.Debug("Fetching TSTamps from sql: " + sql);
            var distinctItems = db.Fetch<IDLong>(sql, docIDs);
            if (distinctItems != null)
            {
                res = distinctItems.ToDictionary(val => val.ID, val => val.Value);
            }
            Log.Debug("Exiting GetItemsTStampDic");
            return res;
        }
        /// <summary>
        /// Dictionary.Add throws if a sub item shares a DocID with the item or with another sub
        /// item. The catch in GetItemFromSql then logs that exception.
        /// </summary>
        private Item SetParentsItemInfo(Item item, List<ParentItem> parentItems, List<ItemUserInfo> itemUserInfo, List<ItemUniqueData> itemUniqueData, List<FieldValue> fieldValues)
        {
            var itemsDic = new Dictionary<long, Item>();
            itemsDic.Add(item.DocID, item);
            if (item.SubItems != null)
            {
                item.SubItems.ForEach(i => itemsDic.Add(i.DocID, i));
            }

            foreach (var parentItem in parentItems)
            {
                SetParentItemInfo(itemUserInfo, itemUniqueData, fieldValues, itemsDic, parentItem);
            }

            return item;
        }
        /// <summary>
        /// Fills one parent row from the shared result lists and attaches it to its child.
        /// </summary>
        private static void SetParentItemInfo(List<ItemUserInfo> itemUserInfo, List<ItemUniqueData> itemUniqueData, List<FieldValue> fieldValues, Dictionary<long, Item> itemsDic, ParentItem parentItem)
        {
            // A user-specific status, when present, replaces the general status.
            parentItem.Status = parentItem.UserStatus ?? parentItem.Status;
            parentItem.ItemUserInfo = itemUserInfo.Where(i => i.DocID == parentItem.DocID).ToList();

            // Only field values with PrincipalID 0 are copied. They are keyed by FieldID text, so
            // a later row with the same FieldID overwrites an earlier one.
            var ifv = fieldValues.Where(fv => fv.DocID == parentItem.DocID && fv.PrincipalID == 0).ToList();
            if (ifv.Count > 0)
            {
                if (parentItem.Fields == null)
                {
                    parentItem.Fields = new Dictionary<string, ParentFieldValue>();
                }
                ifv.ForEach(fv =>
                {
                    parentItem.Fields[fv.FieldID.ToString()] = new ParentFieldValue { DocID = fv.DocID, FieldID = fv.FieldID.ToString(), Key = fv.Key, PrincipalID = fv.PrincipalID, PrincipalName = fv.PrincipalName, Value = fv.Value };
                });
            }
            var itemUniqueDatum = itemUniqueData.Find(u => u.DocID == parentItem.DocID);
            if (itemUniqueDatum != null)
            {
                parentItem.CreatedBy = new IDNameItem() { ID = itemUniqueDatum.CreatedByID, Name = itemUniqueDatum.CreatedBy };
                // A template ID of zero or less becomes an empty entry with ID 0 and a blank name.
                parentItem.Template = itemUniqueDatum.TemplateID > 0 ? new IDNameItem(itemUniqueDatum.TemplateID, itemUniqueDatum.TemplateName) : new IDNameItem(0, "");
            }

            // A parent row whose child is neither the item nor one of its sub items is filled but
            // attached to nothing.
            if (itemsDic.ContainsKey(parentItem.ChildID))
            {
                var item = itemsDic[parentItem.ChildID];
                if (item.ParentItems == null)
                {
                    item.ParentItems = new List<ParentItem>();
                }
                item.ParentItems.Add(parentItem);
            }
        }
    }
}
