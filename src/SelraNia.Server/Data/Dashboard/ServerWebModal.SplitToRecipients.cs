/*
 * Turns one item tree into recipient copies and rebuilds item hierarchies.
 * DuplicateItemsForSplitToRecipients copies a tree depth-first, giving the copies DocIDs counted
 * down from a shared lastDocID, and records old-to-new DocIDs and References in two maps that the
 * rest of the walk uses to rewrite parent links. GetLastNegativeDocID gives the smallest DocID in
 * a tree, which suits as that counter's start. GetHeirarchySubItems turns a flat sub-item list
 * into a tree: it ensures parent links, groups children by parent Reference through GetDicSubItems
 * and SetDicSubItems, then attaches them with AddSubItems. The remaining methods rewrite a copy's
 * recipients and field values from the template's split bookmark or a server setting.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.DirectoryServices;
using SelraNia.Common.Logging;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Entities.Templates;
using System.Linq;

namespace SelraNia.Server.Data.Dashboard
{
    public partial class ServerWebModal : BaseModal
    {
        /// <summary>
        /// Picks the fields to decode with. For a template ID above zero, it takes the fields
        /// related to that template, from the given templates or ones fetched here. If none are
        /// found, it falls back to the cached template's fields. An ID of zero or less decodes with
        /// an empty list.
        /// </summary>
        public void DecodeHtml(long delegateID, Item item, bool ignoreDelegationPermissions = false, TemplatesFields templateWithFields = null)
        {
            var fields = new List<Field>();
            if (item.Template.ID > 0)
            {
                if (templateWithFields == null)
                    templateWithFields = TemplateModal.Modal.GetTemplates(delegateID, false, ignoreDelegationPermissions);
                if (templateWithFields != null)
                {
                    // Each FieldID may appear only once among this template's relations, or
                    // ToDictionary throws.
                    var fieldRelationsDic = templateWithFields.FieldRelations.Where(fr => fr.TemplateID == item.Template.ID).ToDictionary(fr => fr.FieldID);
                    fields = templateWithFields.Fields.Where(f => fieldRelationsDic.ContainsKey(f.FieldID)).ToList();
                }

                // Also reached when no templates could be had, so the cached template is the
                // second source in both cases.
                if (fields.Count == 0)
                {
                    var template = TemplateModal.Modal.GetCachedTemplate(delegateID, item.Template.ID, ignoreDelegationPermissions);
                    if (template != null)
                        fields = template.Fields;
                }
            }

            item.DecodeHtml(fields);
        }

        /// <summary>
        /// Lowers docID to the smallest DocID anywhere in the tree, recursing into each SubItems.
        /// The value passed in is the starting ceiling: starting at 0 over DocIDs 5, -3 and -7
        /// gives -7. A null list leaves docID unchanged.
        /// </summary>
        private void GetLastNegativeDocID(ref long docID, List<Item> subItems)
        {
            if (subItems != null)
            {
                foreach (var i in subItems)
                {
                    if (i.DocID < docID)
                        docID = i.DocID;
                    GetLastNegativeDocID(ref docID, i.SubItems);
                }
            }
        }

        private void DuplicateItemsForSplitToRecipients(ref Item newItem, Item duplicateItem, ref long lastDocID, List<Item> subItems, long delegateID, TemplatesFields templatesFields, bool isFirstRecipients, bool isParent, Dictionary<long, long> dicIDs, Dictionary<string, string> dicRefernces)
        {
            newItem = duplicateItem.Copy();
            // Gets a fresh Reference and DocID unless this is the first recipients' run and the
            // item is below the top. In that case the copy keeps the source DocID and whatever
            // Reference Copy carried.
            if ((isFirstRecipients & isParent) || !isFirstRecipients)
            {
                newItem.Reference = Guid.NewGuid().ToString().Replace("-", "");
                // Pre-decrement: with lastDocID at -7, this copy gets -8 and the next copy in the
                // walk gets -9.
                newItem.DocID = --lastDocID;
            }
            else
            {
                newItem.DocID = duplicateItem.DocID;
            }
            Log.Debug("DuplicateItemsForSplitToRecipients - old docID: " + duplicateItem.DocID + ", new DocID: " + newItem.DocID + ", is first recipients: " + isFirstRecipients.ToString());
            // Both maps throw if the same source DocID or Reference is reached twice in one run.
            // They are shared across the whole recursion, so later children see every copy made
            // before them.
            dicIDs.Add(duplicateItem.DocID, newItem.DocID);
            dicRefernces.Add(duplicateItem.Reference, newItem.Reference);
            // Cleared so the copy's children come only from the subItems argument, rebuilt below.
            newItem.SubItems = new List<Item>();
            newItem.SetProperty(ItemPropertiesEnum.IsSystemAddedDoc, true.ToString());
            var newAttachments = new List<Attachment>();
            if (duplicateItem.Attachments != null)
            {
                // Taken before the lambda so each attachment is tied to the copy's DocID, not the
                // source's.
                long docID = newItem.DocID;
                duplicateItem.Attachments.ForEach(attach =>
                {
                    newAttachments.Add(new Attachment { AttachID = -1, Name = attach.Name, AttachType = attach.AttachType, BinaryData = attach.BinaryData, Size = attach.Size, DocID = docID });
                });
                // AddAttachments is called only when the source had at least one attachment.
                if (newAttachments.Count > 0)
                {
                    newItem.Attachments = newAttachments;
                    AddAttachments(delegateID, newItem.DocID, newAttachments, newItem.Reference);
                }
            }

            if (subItems != null)
            {
                foreach (var item in subItems)
                {
                    Item newSubItem = null;
                    // Same counter and maps, with isParent false: the whole tree is numbered
                    // consecutively downward in depth-first order.
                    DuplicateItemsForSplitToRecipients(ref newSubItem, item, ref lastDocID, item.SubItems, delegateID, templatesFields, isFirstRecipients, false, dicIDs, dicRefernces);
                    var copyParents = newSubItem.ParentItems;
                    newSubItem.ParentItems = new List<ParentItem>();
                    // Keeps only parents already copied in this run (those in dicIDs), each
                    // switched to its copy's DocID; other parent links are dropped. The list
                    // follows dicIDs' key order, and two parents with one DocID make ToDictionary
                    // throw.
                    if (copyParents != null)
                    {
                        var dicParents = copyParents.ToDictionary(x => x.DocID);
                        foreach (var key in dicIDs.Keys)
                        {
                            if (dicParents.ContainsKey(key))
                            {
                                var parentItem = dicParents[key];
                                parentItem.DocID = dicIDs[key];
                                newSubItem.ParentItems.Add(parentItem);
                            }
                        }
                    }
                    newItem.SubItems.Add(newSubItem);
                }
            }
            // The top copy's parents are remapped the same way. dicNewItemParents starts empty
            // because ParentItems was just reset; it stops two old DocIDs that map to one new
            // DocID from adding that parent twice.
            if (isParent && duplicateItem.ParentItems != null)
            {
                var copyParents = newItem.ParentItems;
                newItem.ParentItems = new List<ParentItem>();
                if (copyParents != null)
                {
                    var dicParents = copyParents.ToDictionary(x => x.DocID);
                    var dicNewItemParents = newItem.ParentItems.ToDictionary(x => x.DocID);
                    foreach (var key in dicIDs.Keys)
                    {
                        if (dicParents.ContainsKey(key) && !dicNewItemParents.ContainsKey(dicIDs[key]))
                        {
                            var parentItem = dicParents[key];
                            parentItem.DocID = dicIDs[key];
                            newItem.ParentItems.Add(parentItem);
                            dicNewItemParents.Add(dicIDs[key], parentItem);
                        }
                    }
                }

                Log.Debug("Old parentIDs:" + (duplicateItem.ParentItems != null ? string.Join(", ", duplicateItem.ParentItems.Select(x => x.DocID)) : "") + " new parentIds:" + string.Join(", ", newItem.ParentItems.Select(x => x.DocID)));
            }
        }

        /// <summary>
        /// Replaces the item's children with those grouped under its Reference, if any, and makes
        /// each child list this item as a parent by DocID. It then recurses. When the Reference has
        /// no group, the existing SubItems are walked, so they must not be null.
        /// </summary>
        private void AddSubItems(Item item, Dictionary<string, List<Item>> allItemsDic)
        {
            if (allItemsDic.ContainsKey(item.Reference))
            {
                Log.Debug("DocID : " + item.DocID + ", subItemsIDs : " + string.Join(", ", allItemsDic[item.Reference].Select(s => s.DocID)));
                item.SubItems = allItemsDic[item.Reference];
            }
            foreach (var subItem in item.SubItems)
            {
                if (subItem.ParentItems == null)
                    subItem.ParentItems = new List<ParentItem>();
                var itemParents = subItem.ParentItems.ToDictionary(x => x.DocID);
                if (!itemParents.ContainsKey(item.DocID))
                {
                    var parentItem = new ParentItem(item);
                    itemParents.Add(item.DocID, parentItem);
                    subItem.ParentItems.Add(parentItem);
                }
                AddSubItems(subItem, allItemsDic);
            }
        }

        private Dictionary<string, List<Item>> GetDicSubItems(Item item, List<Item> subItems)
        {
            Log.Debug("Entering GetDicSubItems for doc " + item.DocID + " with sub items count: " + subItems.Count);
            // The reference chain starts with the item and its own parents; SetDicSubItems matches
            // children against it.
            var parentRefernce = new List<string>();
            parentRefernce.Add(item.Reference);
            if (item.ParentItems != null)
                parentRefernce.AddRange(item.ParentItems.Select(x => x.Reference));
            var dic = new Dictionary<string, List<Item>>();
            var lstSubItems = new List<Item>();

            // The flattened list serves only the log line below.
            GetAllSubItems(lstSubItems, subItems);
            Log.Debug("All sub items: " + string.Join(",", lstSubItems.Select(i => i.DocID)));

            SetDicSubItems(item, subItems, dic, parentRefernce);
            foreach (var str in dic.Keys)
            {
                Log.Debug("Parent Refernce: " + parentRefernce);
                foreach (var i in dic[str])
                {
                    Log.Debug("  -SubItem - id:" + i.DocID + " refernce: " + i.Reference + " parentRefernces:" + string.Join(", ", i.ParentItems.Select(x => x.Reference)));
                }
            }
            Log.Debug("Exiting GetHirarchyItemsToDocID");
            return dic;
        }

        /// <summary>
        /// Groups candidates under the Reference of the parent they match, recursing with the chain
        /// extended by the match's Reference. A candidate with no ParentItems is never matched, and
        /// one matching several parents is added under each.
        /// </summary>
        private void SetDicSubItems(Item item, List<Item> subItems, Dictionary<string, List<Item>> dic, List<string> parentRefernce)
        {
            var parentreferncesorder = parentRefernce.OrderBy(p => p).ToList();

            Log.Debug("Find subItems to parent refernces: " + string.Join(",", parentRefernce));
            foreach (var subItem in subItems)
            {
                if (subItem.ParentItems != null)
                {
                    // Compared as sorted lists, so a chain [A, P] matches a candidate whose
                    // parents are P and A, in any order.
                    var subitemsreferences = subItem.ParentItems.Select(x => x.Reference).OrderBy(p => p).ToList();
                    var equal = false;
                    // A count mismatch leaves equal false, so only the first-parent rule can
                    // match.
                    if (parentreferncesorder.Count == subitemsreferences.Count)
                    {
                        equal = true;
                        for (int i = 0; i < parentreferncesorder.Count && equal; i++)
                        {
                            if (parentreferncesorder[i] != subitemsreferences[i])
                                equal = false;
                        }
                    }
                    // First rule: the candidate's first parent is this item. Second rule: its
                    // parents are exactly the chain.
                    if ((subItem.ParentItems.Count >= 1 && subItem.ParentItems[0].Reference == item.Reference) || equal)
                    {
                        Log.Debug("SubItem info -  docId:" + subItem.DocID + " subItem Reference:" + subItem.Reference + ". parent Item docID" + item.DocID + " parentItem reference:" + item.Reference);

                        var newparentRefernce = new List<string>();
                        newparentRefernce.AddRange(parentRefernce);
                        newparentRefernce.Add(subItem.Reference);

                        if (!dic.ContainsKey(item.Reference))
                            dic.Add(item.Reference, new List<Item>());
                        dic[item.Reference].Add(subItem);

                        SetDicSubItems(subItem, subItems, dic, newparentRefernce);
                    }
                }
            }
        }

        private List<Item> GetHeirarchySubItems(Item item, List<Item> subItems)
        {
            if (subItems != null)
            {
                Log.Debug("Entering GetHirarchyItemsToDocID for doc " + item.DocID + " with sub items count: " + subItems.Count);

                foreach (var i in subItems)
                {
                    if (i.ParentItems == null)
                        i.ParentItems = new List<ParentItem>();
                    // A sub-item with no parents gets this item as its only, and so first, parent,
                    // which the first-parent rule then matches. The check below finds it and adds
                    // nothing more.
                    if (i.ParentItems.Count == 0)
                        i.ParentItems.Add(new ParentItem(item));
                    var itemParents = i.ParentItems.ToDictionary(x => x.DocID);
                    // A sub-item that already has other parents gets this item appended last. At
                    // the top it then matches only if its parents equal the chain as a set.
                    if (!itemParents.ContainsKey(item.DocID))
                    {
                        var parentItem = new ParentItem(item);
                        itemParents.Add(parentItem.DocID, parentItem);
                        i.ParentItems.Add(parentItem);
                    }
                }

                Dictionary<string, List<Item>> dic = GetDicSubItems(item, subItems);

                AddSubItems(item, dic);
                Log.Debug("Exiting GetHirarchyItemsToDocID");
            }
            // When subItems is null, the item's SubItems are returned as they were.
            return item.SubItems;
        }

        private void ReplaceBookmarkToRecipients(ref Item item, long delegateID, TemplatesFields templatesFields)
        {
            // A template missing from TemplatesDic is split as "[ab_to]".
            var bookmark = templatesFields.TemplatesDic.ContainsKey(item.Template.ID) ? templatesFields.TemplatesDic[item.Template.ID].SplitBookmark : "[ab_to]";
            Log.Debug("Entering ReplaceBookmarkToRecipients - split by bookmark: " + bookmark);
            // TO is kept only for a non-empty bookmark other than "[ab_to]", compared
            // case-insensitively. Otherwise, including a null bookmark, TO becomes one entry
            // carrying delegateID.
            item.TO = (!string.IsNullOrEmpty(bookmark) && bookmark.ToLower() != "[ab_to]") ? item.TO : new List<IDNameItemWithStatus>() { new IDNameItemWithStatus() { ID = delegateID } };
            // Splitting by "[ab_cc]" empties CC.
            if (bookmark != null && bookmark.ToLower() == "[ab_cc]")
                item.CC = new List<IDNameItem>();
            Log.Debug("Exiting ReplaceBookmarkToRecipients");
        }

        private void UpdateOrgFieldsValues(ref Item item, long fromDocID, TemplatesFields templatesFields)
        {
            Log.Debug("Entering UpdateOrgFieldsValues");
            try
            {
                // The setting defaults to -1, and any value of zero or less skips the update.
                var orgFieldID = SettingsModal.Modal.GetServerSettings("OrganizationalUnitFieldID", -1L);
                if (orgFieldID > 0)
                {
                    // The field comes from the given templates first, then from TemplateModal.
                    Field field = templatesFields.Fields.Find(f => f.FieldID == orgFieldID);
                    if (field == null)
                        field = TemplateModal.Modal.GetField(orgFieldID);
                    if (field != null && field.LookupValues != null)
                    {
                        // The lookup value is the one whose Key equals fromDocID as text. Its ID
                        // goes into the field value's Key and its Value into Value.
                        LookupValue lookup = field.LookupValues.Find(lv => lv.Key == fromDocID.ToString());
                        if (lookup != null && item.FieldsValues != null)
                        {
                            var fieldValue = item.FieldsValues.Find(fv => fv.FieldID == orgFieldID);

                            if (fieldValue != null)
                            {
                                fieldValue.Key = lookup.ID.ToString();
                                fieldValue.Value = lookup.Value;
                            }
                            else
                                Log.DebugFormat("UpdateOrgFieldsValues - Cannot retrieve field value {0} from item {1}", orgFieldID, item.Reference);
                        }
                        else
                            Log.DebugFormat("UpdateOrgFieldsValues - Cannot retrieve lookup value with key: {0}", fromDocID);
                    }
                    else
                        Log.DebugFormat("UpdateOrgFieldsValues - Cannot retrieve field: {0}", orgFieldID);
                }
                else
                    Log.Debug("UpdateOrgFieldsValues - Organizational unit field ID is -1");
            }
            catch (Exception ex)
            {
                Log.Debug("UpdateOrgFieldsValues failed!!! for item " + item.DocID, ex);
            }

            Log.Debug("Exiting UpdateFieldsValuesBookmarkABR");

        }

        private void UpdateFieldsValuesBookmarkABR(long delegateID, ref Item item, long fromDocID, TemplatesFields templatesFields)
        {
            try
            {
                Log.Debug("Entering UpdateFieldsValuesBookmarkABR");
                var bookmark = templatesFields.TemplatesDic.ContainsKey(item.Template.ID) ? templatesFields.TemplatesDic[item.Template.ID].SplitBookmark : "[ab_to]";
                // Strips the bookmark's first and last characters and splits on '_'. The second
                // segment must parse as a field ID: "[ab_to]" gives "to", which fails to parse and
                // changes nothing. A bookmark with one segment, or null, throws and is caught
                // below.
                var linkBookmarkStrArray = bookmark.Substring(1, bookmark.Length - 2).Split('_');
                var fieldIDStr = linkBookmarkStrArray[1];
                long fieldID;
                if (long.TryParse(fieldIDStr, out fieldID))
                {
                    var field = item.FieldsValues.Where(i => i.FieldID == fieldID).FirstOrDefault();
                    if (field != null && !string.IsNullOrEmpty(field.Value))
                    {
                        // The value holds entries joined by "||", each split on '|' with an ID
                        // second. For "a|5||b|8" and fromDocID 8, the field's Key and Value both
                        // become "b|8".
                        var mainDelegates = field.Value.Split(new string[] { "||" }, StringSplitOptions.None);
                        foreach (var mainDelegate in mainDelegates)
                        {
                            var mainDelegateArray = mainDelegate.Split('|');
                            if (mainDelegateArray.Length > 1)
                            {
                                var key = mainDelegateArray[1];
                                long mainDelegateID;
                                if (long.TryParse(key, out mainDelegateID))
                                {
                                    if (mainDelegateID == fromDocID)
                                    {
                                        Log.Debug("Update fieldID:" + field + " to docID:" + fromDocID + " oldValue:" + (string.IsNullOrEmpty(field.Key) ? field.Value : field.Key) + " newValue:" + mainDelegate);
                                        field.Key = field.Value = mainDelegate;
                                        // Only the first matching entry is kept; returning here
                                        // skips the exit log.
                                        return;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                Log.Debug("UpdateFieldsValuesBookmarkABR failed!!! for item " + item.DocID + ", userid: " + fromDocID);
            }
            Log.Debug("Exiting UpdateFieldsValuesBookmarkABR");
        }
    }
}
