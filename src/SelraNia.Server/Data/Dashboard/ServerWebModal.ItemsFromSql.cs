/*
 * Builds fully populated Item objects from one multi-result SQL query. GetItemsFromSql reads nine
 * result sets in a fixed order and passes them to SetItemsInfo. SetItemsInfo indexes the rows by
 * DocID, picks the requested main items, links child items to their parents, and copies fields,
 * attachments, recipients, creator data and flags onto each item. Back in GetItemsFromSql, each
 * main item is then post-processed: quick-doc sub items are refreshed, text is sanitised, an
 * archive flag is set, and activities are optionally added. Any exception is logged and swallowed,
 * so callers get null or whatever result had been built.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using SelraNia.Common.Logging;
using SelraNia.Common.Types;
using Dapper;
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
        /// Runs the query and returns only the items whose DocID is in docIDs, each with its sub
        /// items attached. The caller's sql must yield its result sets in the order they are read
        /// below.
        /// </summary>
        private List<Item> GetItemsFromSql(
             string sql, DynamicParameters p, List<long> docIDs, long userID, PrincipalItem principal,
             bool ignoreDelegationPermissions, bool? isInArciveDB = null, string archiveDatabaseName = "", bool addActivities = false)
        {
            // Stays null if the query throws before SetItemsInfo returns, and that null is what
            // the caller receives.
            List<Item> res = null;
            SqlConnection c = this.GetConn();
            try
            {
                using (var multi = c.QueryMultiple(sql, p, commandType: CommandType.Text))
                {
                    // Dapper reads result sets strictly in sequence, so the order of these Read
                    // calls must match the SELECT order in sql.
                    List<Item> items = multi.Read<Item>().ToList();
                    List<FieldValue> fieldValues = multi.Read<FieldValue>().ToList();
                    List<Attachment> attachments = multi.Read<Attachment>().ToList();
                    List<ABAttachentPermission> attachmentsPermissions = multi.Read<ABAttachentPermission>().ToList();
                    List<AttachmentLock> attachmentLocks = multi.Read<AttachmentLock>().ToList();
                    List<ParentItem> parentItems = multi.Read<ParentItem>().ToList();
                    // User-info rows with a null Name are dropped before they can become rights or
                    // recipients.
                    List<ItemUserInfo> itemUserInfo = multi.Read<ItemUserInfo>().Where(x => x.Name != null).ToList();
                    List<ItemUniqueData> itemUniqueData = multi.Read<ItemUniqueData>().ToList();
                    List<ItemAdditionalData> itemAdditionalData = multi.Read<ItemAdditionalData>().ToList();
                    // isArchiveSubItems is false here, so res contains only main items found in
                    // the first result set, or is null if none matched.
                    res = SetItemsInfo(docIDs, userID, items, fieldValues, attachments, attachmentsPermissions, attachmentLocks, itemUserInfo, itemUniqueData, itemAdditionalData, false, parentItems);
                    //get sub items
                    if (res != null)
                    {
                        for (int i = 0; i < res.Count; i++)
                        {
                            Item item = res[i];

                            //v9 - add actions values For the GetItem
                            bool getActionsValues = item.GetProperty<bool>(ItemPropertiesEnum.IsQuickDoc, false);
                            if (getActionsValues)
                            {
                                // Sub items are refreshed only for quick docs whose status is
                                // Action or Document.
                                if (item.ItemStatus == (int)ItemStatusEnum.Action || item.ItemStatus == (int)ItemStatusEnum.Document)
                                {
                                    item.SubItems = this.GetUpdatedSubItems(userID, item);

                                    //Get detRow for the Open\Delegate
                                    item.SetProperty(ItemPropertiesEnum.SubItems, this.GetSubItemsList(item.SubItems));
                                }
                            }

                            // Fetched inside the loop, once per item, and used below to check
                            // whether the item's template has activity columns.
                            TemplatesFields allTemplates = TemplateModal.Modal.GetTemplates(userID, false, ignoreDelegationPermissions);

                            item.ReCalc();

                            item.Description = IllegalCharacters.ReplaceStr(item.Description);
                            // Straight quotes are swapped for typographic ones, so a subject such
                            // as it's "new" becomes it’s ”new”.
                            item.Subject = item.Subject.Replace("\"", "”").Replace("'", "’");


                            //Arciv DB
                            if (isInArciveDB.HasValue && isInArciveDB.Value)
                            {
                                // Stored as the string "True", matching how other flags are stored
                                // as strings.
                                item.SetProperty(ItemPropertiesEnum.IsInArciveDB, true.ToString());
                            }

                            if (addActivities)
                            {
                                // currItem and docIds always start with the item itself; sub items
                                // are added only when the checks below pass.
                                var currItem = new List<Item>() { item };
                                List<long> docIds = new List<long>() { item.DocID };
                                // Holds the sub types belonging to the item's template; an empty
                                // list means the item's sub items get no activities.
                                List<SubType> hasActivities = allTemplates.SubTypes.Where(s => s.TemplateID == item.Template.ID).ToList();
                                if (item.SubItems != null && item.SubItems.Count > 0 && hasActivities.Count > 0)
                                {
                                    foreach (SubType type in hasActivities)
                                    {
                                        // A sub type counts as having activities if any of its
                                        // columns is named Comments or Activities.
                                        var act = type.Columns.Where(col => col.Name == "Comments" || col.Name == "Activities").FirstOrDefault();
                                        if (act != null)
                                        {
                                            currItem.AddRange(item.SubItems);
                                            docIds.AddRange(item.SubItems.Select(s => s.DocID));
                                            // Stops after the first matching sub type, so sub
                                            // items are added to the lists only once.
                                            break;
                                        }
                                    }
                                }

                                // Activities are requested for the item and, if added above, for
                                // its sub items, from the given archive database name.
                                SelraNia.Server.Logic.GridLogic.Modal.AddItemActivities(principal, userID, currItem, docIds.ToArray(), "ActivitiesAndComments", archiveDatabaseName: archiveDatabaseName);

                               
                            }
                        }
                    }
                }
            }
            catch (Exception dEx)
            {
                // The log line includes every requested DocID and the connection timeout; the
                // exception is not rethrown.
                Log.Error("GetItemFromSql failed for item " + String.Join(",", docIDs) + " and timeout " + c.ConnectionTimeout + "!!!", dEx);
                Log.Error("GetItem SQL: " + sql);
            }
            return res;
        }

        /// <summary>
        /// Joins the flat result-set lists into an object graph keyed by DocID and returns the main
        /// items. Items not in docIDs still receive data through the dictionary, so child items are
        /// populated as well.
        /// </summary>
        private List<Item> SetItemsInfo(List<long> docIDs, long userID, List<Item> items, List<FieldValue> fieldValues, List<Attachment> attachments, List<ABAttachentPermission> attachmentsPermissions,
            List<AttachmentLock> attachmentLocks, List<ItemUserInfo> itemUserInfo, List<ItemUniqueData> itemUniqueData, List<ItemAdditionalData> itemAdditionalData, bool isArchiveSubItems,
            List<ParentItem> parentItems)
        {
            List<Item> res = null;
            List<Item> childItems = new List<Item>();

            if (isArchiveSubItems)
            {
                // In archive mode, res starts with one placeholder Item, so the filling below runs
                // even if no main DocID matches.
                res = new List<Item>() { new Item() { SubItems = childItems } };
            }

            // A set gives constant-time membership checks, and duplicate requested IDs collapse
            // into one entry.
            HashSet<long> mainDocIDsSet = new HashSet<long>();
            foreach (long docID in docIDs)
            {
                mainDocIDsSet.Add(docID);
            }

            if (items.Count > 0)
            {
                Dictionary<long, Item> itemsDic = new Dictionary<long, Item>();
                items.ForEach(i =>
                {
                    // When a DocID repeats, the first row wins, and all later data attaches only
                    // to that instance.
                    if (!itemsDic.ContainsKey(i.DocID))
                        itemsDic.Add(i.DocID, i);

                    if (mainDocIDsSet.Contains(i.DocID))
                    {
                        // Only main items get a fresh SubItems list. The parent link below relies
                        // on this, because it requires the parent DocID to be a main ID.
                        i.SubItems = new List<Item>();
                        if (res == null)
                        {
                            res = new List<Item>();
                        }
                        res.Add(i);
                    }
                });

                parentItems.ForEach(p =>
                {
                    //User Info
                    SetParentItemInfo(itemUserInfo, itemUniqueData, fieldValues, itemsDic, p);
                    // A child is linked only when its parent is a requested item and both rows
                    // were returned. A missing child row is skipped rather than throwing.
                    if (mainDocIDsSet.Contains(p.DocID) && itemsDic.ContainsKey(p.ChildID) && itemsDic.ContainsKey(p.DocID))
                    {
                        itemsDic[p.DocID].SubItems.Add(itemsDic[p.ChildID]);
                    }
                });

                if (res != null)
                {
                    foreach (Item it in res)
                    {
                        if (it.SubItems != null && it.SubItems.Count > 0)
                        {
                            // Encodes sub items as DocID|Subject joined by ||. For example,
                            // children 5 "A" and 7 "B" give "5|A||7|B".
                            string sValue = String.Join("||", it.SubItems.Select(s => s.DocID + "|" + s.Subject));
                            if (!String.IsNullOrEmpty(sValue))
                            {
                                it.SetProperty(ItemPropertiesEnum.SubItems, sValue);
                            }
                        }
                    }

                    //Fields
                    fieldValues.ForEach(f =>
                    {
                        // Parsed for every row, even rows whose DocID has no matching item.
                        f.ParsePropertiesJSON();
                        if (itemsDic.ContainsKey(f.DocID))
                        {
                            Item item = itemsDic[f.DocID];
                            item.FieldsValues.Add(f);
                        }
                    });

                    //Attachments
                    attachments.ForEach(a =>
                    {
                        if (itemsDic.ContainsKey(a.DocID))
                        {
                            Item item = itemsDic[a.DocID];
                            // Every attached attachment gets a non-null Lock: the matching lock
                            // row if one exists, otherwise an empty AttachmentLock.
                            a.Lock = new AttachmentLock();
                            AttachmentLock attLock = attachmentLocks.FirstOrDefault(l => l.AttachID == a.AttachID);
                            if (attLock != null)
                            {
                                a.Lock = attLock;
                            }

                            // Can be an empty list when no permission rows share the AttachID.
                            var permissions = attachmentsPermissions.Where(p => p.AttachID == a.AttachID).ToList();
                            a.ViewAttachment = permissions;
                            item.Attachments.Add(a);
                        }
                    });

                    //ClaimedBy - performers we need a list with performerBy if exists
                    itemUserInfo.ForEach(u =>
                    {
                        if (itemsDic.ContainsKey(u.DocID))
                        {
                            Item item = itemsDic[u.DocID];
                            if (item.ItemUserInfo == null)
                            {
                                item.ItemUserInfo = new List<ItemUserInfo>();
                            }

                            item.ItemUserInfo.Add(u);

                            //Rights
                            if (item.Rights.Find(r => r.ID == u.PrincipalID && r.AccessRight == u.AccessRight) == null)
                                item.Rights.Add(new IDNameItemWithAccessRight(u.PrincipalID, u.Name, u.AccessRight));

                            // Only the TO and CC access rights fill recipient lists; other rights
                            // appear only in Rights and ItemUserInfo.
                            switch (u.AccessRight)
                            {
                                //TO
                                case (int)AccessRightsEnums.PAR_TO:
                                    // TO and CC are de-duplicated by principal alone, so the first
                                    // row's name and status win.
                                    if (item.TO.Find(r => r.ID == u.PrincipalID) == null)
                                        item.TO.Add(new IDNameItemWithStatus() { ID = u.PrincipalID, Name = u.Name, Status = u.UserStatus });
                                    break;
                                //CC
                                case (int)AccessRightsEnums.PAR_CC:
                                    if (item.CC.Find(r => r.ID == u.PrincipalID) == null)
                                        item.CC.Add(new IDNameItem() { ID = u.PrincipalID, Name = u.Name });
                                    break;
                            }

                            //PerformingDelegate
                            if (u.UserStatus == (int)UserItemStatusIcon.Taken || u.UserStatus == (int)UserItemStatusIcon.Suspended)
                            {
                                if (item.PerformingDelegate == null)
                                {
                                    item.PerformingDelegate = new List<IDNameItemNested>();
                                }

                                IDNameItemNested performingDelegate = new IDNameItemNested() { ID = u.PrincipalID, Name = u.Name, Inner = null };
                                // The delegate who acts for the performer is nested as Inner only
                                // when a positive PerformingDelegateID is present.
                                if (u.PerformingDelegateID > 0)
                                {
                                    performingDelegate.Inner = new IDNameItem(u.PerformingDelegateID, u.PerformingDelegateName);
                                }

                                if (item.PerformingDelegate.Find(r => r.ID == u.PrincipalID) == null)
                                    item.PerformingDelegate.Add(performingDelegate);
                            }
                        }
                    });

                    //UniqueData
                    itemUniqueData.ForEach(u =>
                    {
                        if (itemsDic.ContainsKey(u.DocID))
                        {
                            Item item = itemsDic[u.DocID];
                            item.CreatedBy = new IDNameItem(u.CreatedByID, u.CreatedBy);
                            item.CreatedByDelegate = new IDNameItem(u.CreatedByDelegateID, u.CreatedByDelegate);
                            item.From = new IDNameItem(u.FromID, u.From);
                            // A template ID of zero or less becomes an ID 0 entry with an empty
                            // name, so Template is non-null for items with a unique-data row.
                            item.Template = (u.TemplateID > 0) ? new IDNameItem(u.TemplateID, u.TemplateName) : new IDNameItem(0, "");
                        }
                    });

                    //AdditionalData
                    itemAdditionalData.ForEach(d =>
                    {
                        if (itemsDic.ContainsKey(d.DocID))
                        {
                            Item item = itemsDic[d.DocID];
                            // Flags are written only when they differ from their defaults, so an
                            // unset property means Unspecify, false or NONE.
                            if (d.FlowType != FlowType.Unspecify)
                                item.SetProperty(ItemPropertiesEnum.FlowType, d.FlowType.ToString());
                            if (d.IsQuickDoc)
                                item.SetProperty(ItemPropertiesEnum.IsQuickDoc, d.IsQuickDoc.ToString());
                            if (d.SplitToRecipients != SplitItem.NONE)
                                item.SetProperty(ItemPropertiesEnum.SplitToRecipients, d.SplitToRecipients.ToString());
                        }
                    });
                }
            }

            // Null when no main item was found, unless archive mode created the placeholder list.
            return res;
        }

    }
}
