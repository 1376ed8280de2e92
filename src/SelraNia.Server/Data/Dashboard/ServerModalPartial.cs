/*
 * Splits a document item into child items, one for each recipient group taken from the template's
 * split bookmark. When an item that was already split is edited, it appends children only for
 * recipients that were not there before. SplitNewItemToRecipients picks one of three strategies by
 * bookmark prefix. Each strategy copies the item for every recipient group, sets TO from a
 * comma-separated id list, marks the copy as a split child and makes key field values distinct
 * through UpdateFieldsSingelValueToRecipientsBookmark. New children get decreasing negative DocIDs
 * from a counter that the split methods pass along and return.
 */
using SelraNia.Common.Logging;
using SelraNia.Common.Types;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Admin;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Entities.Templates;
using SelraNia.Shared.Web.Common.Entities.Users;
using System;
using System.Collections.Generic;
using System.Data;
using System.DirectoryServices;
using System.Drawing.Imaging;
using System.Linq;
using System.Security.Principal;
using ICSharpCode.SharpZipLib.Zip;
using NetSqlAzMan;
using NetSqlAzMan.Cache;
using NetSqlAzMan.Interfaces;
using NetSqlAzMan.SqlProvider;
using NPoco;
using NPoco.Expressions;
using SelraNia.Shared.Web.Resources;
using SelraNia.Server.Calculations;
using Nest;
using SelraNia.Shared.Web.Common.Entities.Views;
using Aspose.Slides;
using Microsoft.AspNet.SignalR.Client;
using Microsoft.AspNet.SignalR.Client.Hubs;
using Field = SelraNia.Shared.Web.Common.Entities.Templates.Field;

namespace SelraNia.Server.Data.Dashboard
{
    public partial class ServerWebModal : BaseModal
    {
        #region break items parent
        /// <summary>
        /// Looks at each template field whose relation has IsKey greater than 1 and whose type is
        /// Text or Number, and appends the fromDocID value to the item's value for it, so each
        /// split child carries a distinct value. The callers pass the recipient key as fromDocID.
        /// Fields with no value entry, with empty text, or with a zero or unparsable number stay
        /// unchanged. Nothing happens when the template is not found.
        /// </summary>
        private void UpdateFieldsSingelValueToRecipientsBookmark(long delegateID, ref Item item, long fromDocID)
        {
            Log.Debug("Entering UpdateFieldsSingelValueToRecipientsBookmark");

            FullTemplate tmpl = TemplateModal.Modal.GetTemplate(delegateID, item.Template.ID);
            if (tmpl != null)
            {
                // ToDictionary needs each FieldID to occur only once in FieldRelations; a repeated
                // FieldID throws ArgumentException.
                Dictionary<long, FieldsRelation> splitRelationDic = tmpl.FieldRelations.ToDictionary(f => f.FieldID, f => f);
                foreach (Field field in tmpl.Fields)
                {
                    // Relations with IsKey of 0 or 1 are skipped; only values above 1 mark a field
                    // for suffixing.
                    if (splitRelationDic.ContainsKey(field.FieldID) && splitRelationDic[field.FieldID].IsKey > 1)
                    {
                        if (field.DataType == (int)FieldDataTypeEnum.Text ||
                            field.DataType == (int)FieldDataTypeEnum.Number)
                        {
                            FieldValue fv = item.FieldsValues.FirstOrDefault(f => f.FieldID == field.FieldID);
                            if (fv != null)
                            {
                                string oldValue = fv.Value;
                                switch ((FieldDataTypeEnum)field.DataType)
                                {
                                    case FieldDataTypeEnum.Number:
                                        // Number example: value "5" with fromDocID 12 builds
                                        // "0.12", parses it to 0.12 and stores the sum 5.12 as
                                        // text, so the id becomes the fractional part.
                                        float val = 0;
                                        if (float.TryParse(fv.Value, out val) && val != 0)
                                        {
                                            var zero = "0." + fromDocID.ToString();
                                            var num = float.Parse(zero);
                                            fv.Value = (val + num).ToString();
                                        }
                                        break;
                                    case FieldDataTypeEnum.Text:
                                        if (!string.IsNullOrEmpty(fv.Value))
                                        {
                                            // Text example: "Invoice" with fromDocID 12 becomes
                                            // "Invoice - 12".
                                            fv.Value = fv.Value + " - " + fromDocID;
                                        }
                                        break;
                                }
                                Log.Debug("Update fieldID " + splitRelationDic[field.FieldID].FieldID
                                    + " old value:" + oldValue + " newValue:" + fv.Value);
                            }
                        }
                    }
                }
                // The exit message is written only when the template was found.
                Log.Debug("Exiting UpdateFieldsSingelValueToRecipientsBookmark");
            }
        }

        /// <summary>
        /// Strategy for bookmarks on the organizational-unit field.
        /// GetRecipientIDsToItemBookmarkOrganizationalField maps each recipient key to a
        /// comma-separated id list, and one copy of the item is made per key.
        /// ReplaceBookmarkToRecipients runs on the original before the loop. On return, subItems
        /// holds only the new copies, and the returned value is the DocID counter after all copies
        /// were numbered.
        /// </summary>
        private long SplitNewItemToRecipientsBookmarkABAndOrganizationalField(
            long delegateID, ref Item item, ref List<Item> subItems, TemplatesFields templatesFields, long lastDocID)
        {
            Dictionary<long, string> docRecipientsToBeNew = GetRecipientIDsToItemBookmarkOrganizationalField(item, templatesFields);
            List<Item> tmpSubItems = new List<Item>();
            ReplaceBookmarkToRecipients(ref item, delegateID, templatesFields);
            Log.Debug("Entering SplitNewItemToRecipientsBookmarkABAndOrganizationalField");
            int count = 0;
            foreach (long docRecipient in docRecipientsToBeNew.Keys)
            {
                Item saveItem = null;
                Dictionary<long, long> prevAndNewDocIndexNames = new Dictionary<long, long>();
                Dictionary<string, string> prevNewDocSecurity = new Dictionary<string, string>();
                // The first-copy flag is true only on the first recipient group. lastDocID is
                // passed by ref, so each duplicate advances the shared counter. Both dictionaries
                // are created fresh for each copy, so mappings from one duplicate do not carry
                // into the next. subItems is still the incoming list here, because it is replaced
                // only after the loop.
                DuplicateItemsForSplitToRecipients(ref saveItem, item, ref lastDocID, subItems,
                    delegateID, templatesFields, count == 0, true, prevAndNewDocIndexNames, prevNewDocSecurity);
                string recipients = docRecipientsToBeNew[docRecipient];
                var recipientsToItem = new List<IDNameItemWithStatus>();
                // Empty entries are dropped and non-numeric ids are skipped: "12,,34,x" gives TO
                // ids 12 and 34.
                var recipientsToItemList = recipients.Split(new[] { ',' },
                    StringSplitOptions.RemoveEmptyEntries);
                foreach (var sRecipientId in recipientsToItemList)
                {
                    long recipientId;
                    if (long.TryParse(sRecipientId, out recipientId))
                        recipientsToItem.Add(new IDNameItemWithStatus
                        {
                            ID = recipientId,
                        });
                }
                saveItem.TO = recipientsToItem;
                saveItem.SetProperty(ItemPropertiesEnum.Split, SplitItem.Child.ToString());
                // The recipient key, not a DocID, is what gets appended to key field values;
                // organizational field values are then set for the same key.
                UpdateFieldsSingelValueToRecipientsBookmark(delegateID, ref saveItem, docRecipient);
                UpdateOrgFieldsValues(ref saveItem, docRecipient, templatesFields);
                tmpSubItems.Add(saveItem);
                count++;
            }
            // Replacing the list drops the incoming sub-items, so the caller receives only the new
            // split children.
            subItems = tmpSubItems;
            Log.Debug("Exiting SplitNewItemToRecipientsBookmarkABAndOrganizationalField");
            return lastDocID;
        }

        /// <summary>
        /// Same flow as the organizational-field strategy. Here the recipient groups come from
        /// GetRecipientIDsToItemBookmarkABR, and UpdateFieldsValuesBookmarkABR fills each copy's
        /// field values using the recipient key.
        /// </summary>
        private long SplitNewItemToRecipientsBookmarkABR(
            long delegateID, ref Item item, ref List<Item> subItems, TemplatesFields templatesFields, long lastDocID)
        {
            Dictionary<long, string> docRecipientsToBeNew = GetRecipientIDsToItemBookmarkABR(item, templatesFields);
            List<Item> tmpSubItems = new List<Item>();
            ReplaceBookmarkToRecipients(ref item, delegateID, templatesFields);
            Log.Debug("Entering SplitNewItemToRecipientsBookmarkABR");
            int count = 0;
            foreach (long docRecipient in docRecipientsToBeNew.Keys)
            {
                Item saveItem = null;
                Dictionary<long, long> prevAndNewDocIndexNames = new Dictionary<long, long>();
                Dictionary<string, string> prevNewDocSecurity = new Dictionary<string, string>();
                DuplicateItemsForSplitToRecipients(ref saveItem, item, ref lastDocID, subItems,
                    delegateID, templatesFields, count == 0, true, prevAndNewDocIndexNames, prevNewDocSecurity);
                string recipients = docRecipientsToBeNew[docRecipient];
                var recipientsToItem = new List<IDNameItemWithStatus>();
                var recipientsToItemList = recipients.Split(new[] { ',' },
                    StringSplitOptions.RemoveEmptyEntries);
                foreach (var sRecipientId in recipientsToItemList)
                {
                    long recipientId;
                    if (long.TryParse(sRecipientId, out recipientId))
                        recipientsToItem.Add(new IDNameItemWithStatus
                        {
                            ID = recipientId,
                        });
                }
                saveItem.TO = recipientsToItem;
                saveItem.SetProperty(ItemPropertiesEnum.Split, SplitItem.Child.ToString());
                UpdateFieldsSingelValueToRecipientsBookmark(delegateID, ref saveItem, docRecipient);
                // Runs after the key field suffixing, so any key field that
                // UpdateFieldsValuesBookmarkABR rewrites ends with its value rather than the
                // suffixed one.
                UpdateFieldsValuesBookmarkABR(delegateID, ref saveItem, docRecipient, templatesFields);
                tmpSubItems.Add(saveItem);
                count++;
            }
            subItems = tmpSubItems;
            Log.Debug("Exiting SplitNewItemToRecipientsBookmarkABR");
            return lastDocID;
        }

        /// <summary>
        /// Plain AB strategy. GetRecipientIDsToItem returns a list of recipient strings, and one
        /// copy is made per entry, in list order, with the loop index giving the first-copy flag.
        /// There is no recipient key, so key fields are suffixed with the entry itself, and only
        /// when it parses as a single number.
        /// </summary>
        private long SplitNewItemToRecipientsBookmarkAB(
            long delegateID, ref Item item, ref List<Item> subItems, TemplatesFields templatesFields, long lastDocID)
        {
            List<string> recipientsToBeNew = GetRecipientIDsToItem(item, templatesFields);
            ReplaceBookmarkToRecipients(ref item, delegateID, templatesFields);
            List<Item> tmpSubItems = new List<Item>();
            Log.Debug("SplitNewItemToRecipientsBookmarkAB start splitting " + item.DocID + " for " +
                string.Join(",", recipientsToBeNew));
            for (int count = 0; count < recipientsToBeNew.Count; count++)
            {
                Item saveItem = null;
                Dictionary<long, long> prevAndNewDocIndexNames = new Dictionary<long, long>();
                Dictionary<string, string> prevNewDocSecurity = new Dictionary<string, string>();
                DuplicateItemsForSplitToRecipients(ref saveItem, item, ref lastDocID, subItems,
                    delegateID, templatesFields, count == 0, true, prevAndNewDocIndexNames, prevNewDocSecurity);
                string recipients = recipientsToBeNew[count];
                var recipientsToItem = new List<IDNameItemWithStatus>();
                var recipientsToItemList = recipients.Split(new[] { ',' },
                    StringSplitOptions.RemoveEmptyEntries);
                foreach (var sRecipientId in recipientsToItemList)
                {

                    long recipientId;
                    if (long.TryParse(sRecipientId, out recipientId))
                        recipientsToItem.Add(new IDNameItemWithStatus
                        {
                            ID = recipientId,
                        });
                }
                saveItem.TO = recipientsToItem;
                saveItem.SetProperty(ItemPropertiesEnum.Split, SplitItem.Child.ToString());
                long toRecipientID;
                // The whole entry must parse. "7" suffixes key fields with 7, while "7,8" fails
                // TryParse and leaves key field values as copied.
                if (long.TryParse(recipientsToBeNew[count], out toRecipientID))
                    UpdateFieldsSingelValueToRecipientsBookmark(delegateID, ref saveItem, toRecipientID);
                tmpSubItems.Add(saveItem);
            }
            subItems = tmpSubItems;
            Log.Debug("Exiting SplitNewItemToRecipientsBookmarkAB");
            return lastDocID;
        }

        /// <summary>
        /// Entry point for splitting a new item. It cleans the sub-item list, fixes the starting
        /// negative DocID and dispatches on the template's split bookmark. It returns the DocID
        /// counter as the chosen strategy left it, for the caller to continue numbering from.
        /// </summary>
        private long SplitNewItemToRecipients(long delegateID, ref Item item,
            ref List<Item> subItems, TemplatesFields templatesFields, long prevDocID)
        {
            Log.Debug("Entering SplitNewItemToRecipients parameters are: delegateID: " + delegateID
                + ", docID: " + item.DocID);
            RemoveDuplicatedSubItems(ref subItems);
            subItems = GetHeirarchySubItems(item, subItems);
            // The counter starts at the item's own DocID when that is already negative, otherwise
            // at -1, and moves to prevDocID if that is lower. For example, DocID 500 with
            // prevDocID -4 gives -1, then -4.
            long newDocID = item.DocID < 0 ? item.DocID : -1;
            if (prevDocID < newDocID)
                newDocID = prevDocID;
            // GetLastNegativeDocID receives the sub-items and may adjust the counter by ref before
            // any copy is numbered.
            GetLastNegativeDocID(ref newDocID, subItems);
            // A template missing from TemplatesDic falls back to "[ab_to]". A template that is
            // present with an empty SplitBookmark leaves the string empty, and that reaches the
            // plain AB branch.
            string bookmark = templatesFields.TemplatesDic.ContainsKey(item.Template.ID) ?
                templatesFields.TemplatesDic[item.Template.ID].SplitBookmark : "[ab_to]";
            // The prefix checks ignore case through ToLower, so "[ABR..." takes the ABR branch.
            // The organizational prefix embeds the OrganizationalUnitFieldID server setting, which
            // is read on each call with a default of -1; with setting 25, the bookmark must start
            // with "[ab_25_".
            if (!string.IsNullOrEmpty(bookmark) && bookmark.ToLower().StartsWith("[abr"))
            {
                Log.Debug("Split item from bookmark ABR: " + bookmark);
                newDocID = SplitNewItemToRecipientsBookmarkABR(delegateID, ref item, ref subItems, templatesFields, newDocID);
            }
            else if (!string.IsNullOrEmpty(bookmark)
                    && bookmark.ToLower().StartsWith("[ab_"
                    + SettingsModal.Modal.GetServerSettings("OrganizationalUnitFieldID", -1L) + "_"))
            {
                Log.Debug("Split item from bookmark AB with organizational field: " + bookmark);
                newDocID = SplitNewItemToRecipientsBookmarkABAndOrganizationalField(delegateID, ref item, ref subItems, templatesFields, newDocID);
            }
            else
            {
                Log.Debug("Split item from bookmark AB: " + bookmark);
                newDocID = SplitNewItemToRecipientsBookmarkAB(delegateID, ref item, ref subItems, templatesFields, newDocID);
            }
            Log.Debug("Exiting SplitNewItemToRecipients");
            return newDocID;
        }
        #endregion

        #region updateSplitedItems
        /// <summary>
        /// Returns the recipient ids present in the edited item but not in the stored one, for
        /// whatever the bookmark names. Both sides are flattened to comma-joined id strings, and an
        /// unchanged string yields an empty list.
        /// </summary>
        private List<string> GetNewRecipientsToUpdateItem(long delegateID, Item item, TemplatesFields templatesFields)
        {
            // docItem is the stored version of the same DocID and is the baseline for what counts
            // as new.
            Item docItem = GetItem(delegateID, item.DocID, true);
            string recipientIDs = string.Empty;
            string docRecipientIDs = string.Empty;
            var recipientIDsList = new List<string>();
            string bookmark = templatesFields.TemplatesDic.ContainsKey(item.Template.ID) ?
                templatesFields.TemplatesDic[item.Template.ID].SplitBookmark : "[ab_to]";
            if (string.IsNullOrEmpty(bookmark))
                bookmark = "[ab_to]";
            try
            {
                // Parsing example: "[ab_to]" loses its brackets to "ab_to", splits on '_' into
                // "ab" and "to", and the second part selects TO. "[ab_cc]" selects CC, and
                // "[ab_123]" compares the Key of field 123 in both items. A bookmark without '_'
                // leaves a single part, indexing the second part throws, and the catch rethrows it
                // unchanged.
                var bookmarkParts = bookmark.ToLower().Substring(1, bookmark.Length - 2).Split(new char[] { '_' });
                switch (bookmarkParts[1])
                {
                    case "to":
                        recipientIDs = string.Join(",", docItem.TO.Select(x => x.ID));
                        docRecipientIDs = string.Join(",", item.TO.Select(x => x.ID));
                        break;
                    case "cc":
                        recipientIDs = string.Join(",", docItem.CC.Select(x => x.ID));
                        docRecipientIDs = string.Join(",", item.CC.Select(x => x.ID));
                        break;
                    default:
                        long fieldID = 0;
                        // A non-numeric part, or a field missing from either item, leaves both
                        // strings empty, so nothing is reported as new.
                        if (long.TryParse(bookmarkParts[1], out fieldID))
                        {
                            var fieldValueInDocItem = docItem.FieldsValues.FirstOrDefault(f => f.FieldID == fieldID);
                            var fieldValueInItem = item.FieldsValues.FirstOrDefault(f => f.FieldID == fieldID);
                            if (fieldValueInDocItem != null && fieldValueInItem != null)
                            {
                                recipientIDs = fieldValueInDocItem.Key;
                                docRecipientIDs = fieldValueInItem.Key;
                            }
                        }
                        break;
                }
                // This comparison is textual and depends on order, but the filter below does not.
                // "3,5" against "5,3" passes this check yet yields no new ids.
                if (recipientIDs != docRecipientIDs)
                {
                    var oldIDs = recipientIDs.Split(new char[] { ',' });
                    var newRecipientIDs = docRecipientIDs.Split(new char[] { ',' });
                    Log.Debug("Old recipientIDs:" + string.Join(", ", oldIDs)
                            + " new recipientIDs:" + string.Join(", ", newRecipientIDs));
                    // Only additions count. Old "3,5" and new "3,5,9" give ["9"]; removing a
                    // recipient produces nothing.
                    recipientIDsList = newRecipientIDs.Where(id => !oldIDs.Contains(id)).ToList();
                    Log.Debug("New recipient to split:" + string.Join(", ", recipientIDsList));
                }
            }
            catch (Exception)
            {
                throw;
            }
            return recipientIDsList;
        }

        /// <summary>
        /// if the item was editted ans is split by split bookmark in organizational field we add a new items for the
        /// new user only
        /// </summary>
        private void SplitUpdatedItemToRecipientsBookmarkABAndOrganizationalField(
            long delegateID, Item item, TemplatesFields templatesFields,
            long lastDocID, ref List<Item> subItems)
        {
            Log.Debug("Entering SplitUpdatedItemToRecipientsBookmarkABAndOrganizationalField");
            Item docItem = GetItem(delegateID, item.DocID);
            // Both maps are built with the same false argument, so old and new recipient keys are
            // worked out the same way from the stored and the edited item.
            Dictionary<long, string> oldDocRecipientIDs = GetRecipientIDsToItemBookmarkOrganizationalField(docItem, templatesFields, false);
            Dictionary<long, string> docRecipientIDs = GetRecipientIDsToItemBookmarkOrganizationalField(item, templatesFields, false);
            Log.Debug("Old DocRecipientIDs:" + string.Join(", ", oldDocRecipientIDs)
                    + " new docRecipientIDs:" + string.Join(", ", docRecipientIDs));

            // Work happens only if the key count changed or a key appears that the stored item
            // lacked. A pure removal still passes through the count check, but then adds only keys
            // whose group has no child.
            if (oldDocRecipientIDs.Count != docRecipientIDs.Count()
                || docRecipientIDs.Keys.Any(k => !oldDocRecipientIDs.ContainsKey(k)))
            {
                List<long> newDocRecipientsToSplit = new List<long>();
                // Collects each existing child's TO ids as one comma-joined string, used to tell
                // whether a recipient group already has a child.
                HashSet<string> subItemsRecipientsSet = new HashSet<string>();
                if (subItems != null)
                {
                    subItems.ForEach(subItem => {
                        string subItemRecipient = string.Join(",", subItem.TO.Select(x => x.ID));
                        if (!subItemsRecipientsSet.Contains(subItemRecipient))
                        {
                            subItemsRecipientsSet.Add(subItemRecipient);
                        }
                    });
                }
                foreach (long docRecipient in docRecipientIDs.Keys)
                {
                    // A key that was present before is split again only when no current child has
                    // exactly its old recipient string. Keys new to the edited item are always
                    // split.
                    if (oldDocRecipientIDs.ContainsKey(docRecipient))
                    {
                        if (!subItemsRecipientsSet.Contains(oldDocRecipientIDs[docRecipient]))
                        {
                            newDocRecipientsToSplit.Add(docRecipient);
                        }
                    }
                    else
                    {
                        newDocRecipientsToSplit.Add(docRecipient);
                    }
                }
                Log.Debug("New DocRecipient to split:" + string.Join(", ", newDocRecipientsToSplit));
                foreach (long docRecipient in newDocRecipientsToSplit)
                {
                    // Each new child is a copy of the edited item with a fresh 32-character hex
                    // Reference, empty SubItems and ParentItems, and the Split child property.
                    var saveItem = item.Copy(true, false);
                    saveItem.Reference = Guid.NewGuid().ToString().Replace("-", "");
                    // lastDocID is a by-value parameter, so numbering continues from the caller's
                    // value without changing it. For example, -3 gives -4, then -5.
                    saveItem.DocID = --lastDocID;
                    saveItem.SubItems = new List<Item>();
                    saveItem.SetProperty(ItemPropertiesEnum.Split, SplitItem.Child.ToString());
                    string[] recipients = docRecipientIDs[docRecipient].Split(new[] { "," },
                        StringSplitOptions.RemoveEmptyEntries);
                    List<IDNameItemWithStatus> to = new List<IDNameItemWithStatus>();
                    foreach (var recipientID in recipients)
                    {
                        long recipient = 0;
                        if (long.TryParse(recipientID, out recipient))
                        {
                            to.Add(new IDNameItemWithStatus { ID = recipient });
                        }
                    }
                    saveItem.TO = to;
                    UpdateFieldsSingelValueToRecipientsBookmark(delegateID, ref saveItem, docRecipient);
                    UpdateOrgFieldsValues(ref saveItem, docRecipient, templatesFields);
                    saveItem.ParentItems = new List<ParentItem>();
                    subItems.Add(saveItem);
                }
            }
            Log.Debug("Exiting SplitUpdateedItemToRecipientsABR");
        }

        /// <summary>
        /// if the item was editted ans is split by split bookmark in A field value we add a new items for the
        /// new user only
        /// </summary>
        private void SplitUpdateedItemToRecipientsABR(
            long delegateID, Item item, TemplatesFields templatesFields,
            long lastDocID, ref List<Item> subItems)
        {
            Log.Debug("Entering SplitUpdateedItemToRecipientsABR");
            Item docItem = GetItem(delegateID, item.DocID);
            Dictionary<long, string> oldDocRecipientIDs = GetRecipientIDsToItemBookmarkABR(docItem, templatesFields, false);
            Dictionary<long, string> docRecipientIDs = GetRecipientIDsToItemBookmarkABR(item, templatesFields, false);
            Log.Debug("Old DocRecipientIDs:" + string.Join(", ", oldDocRecipientIDs)
                    + " new docRecipientIDs:" + string.Join(", ", docRecipientIDs));

            if (oldDocRecipientIDs.Count != docRecipientIDs.Count()
                || docRecipientIDs.Keys.Any(k => !oldDocRecipientIDs.ContainsKey(k)))
            {
                // Unlike the organizational-field variant, only keys absent from the stored item
                // are split, and the existing sub-items are not checked.
                var newDocRecipientsToSplit = docRecipientIDs.Keys.Where(k => !oldDocRecipientIDs.ContainsKey(k));
                Log.Debug("New DocRecipient to split:" + string.Join(", ", newDocRecipientsToSplit));
                foreach (long docRecipient in newDocRecipientsToSplit)
                {
                    var saveItem = item.Copy(true, false);
                    saveItem.Reference = Guid.NewGuid().ToString().Replace("-", "");
                    saveItem.DocID = --lastDocID;
                    saveItem.SubItems = new List<Item>();
                    saveItem.SetProperty(ItemPropertiesEnum.Split, SplitItem.Child.ToString());
                    string[] recipients = docRecipientIDs[docRecipient].Split(new[] { "," },
                        StringSplitOptions.RemoveEmptyEntries);
                    List<IDNameItemWithStatus> to = new List<IDNameItemWithStatus>();
                    foreach (var recipientID in recipients)
                    {
                        long recipient = 0;
                        if (long.TryParse(recipientID, out recipient))
                        {
                            to.Add(new IDNameItemWithStatus { ID = recipient });
                        }
                    }
                    saveItem.TO = to;
                    UpdateFieldsSingelValueToRecipientsBookmark(delegateID, ref saveItem, docRecipient);
                    // Applies the same per-copy field updates as
                    // SplitNewItemToRecipientsBookmarkABR, keyed by the recipient key.
                    UpdateFieldsValuesBookmarkABR(delegateID, ref saveItem, docRecipient, templatesFields);
                    saveItem.ParentItems = new List<ParentItem>();
                    subItems.Add(saveItem);
                }
            }
            Log.Debug("Exiting SplitUpdateedItemToRecipientsABR");
        }

        /// <summary>
        /// if the item was editted ans is split by split bookmark in key only we add a new items for the
        /// new user only
        /// </summary>
        private void SplitUpdateedItemToRecipientsAB(
            long delegateID, Item item, TemplatesFields templatesFields,
            long lastDocID, ref List<Item> subItems)
        {
            Log.Debug("Entering SplitUpdateedItemToRecipientsAB");
            // Each returned string is one recipient id from the difference between the stored and
            // the edited item.
            List<string> newRecipientsToUpdate = GetNewRecipientsToUpdateItem(delegateID, item, templatesFields);

            foreach (string newRecipient in newRecipientsToUpdate)
            {
                var saveItem = item.Copy(true, false);
                saveItem.Reference = Guid.NewGuid().ToString().Replace("-", "");
                saveItem.DocID = --lastDocID;
                saveItem.SubItems = new List<Item>();
                saveItem.SetProperty(ItemPropertiesEnum.Split, SplitItem.Child.ToString());

                long recipient;
                // When the id does not parse, TO keeps what the copy took from the edited item,
                // and key fields are not suffixed.
                if (long.TryParse(newRecipient, out recipient))
                {
                    saveItem.TO = new List<IDNameItemWithStatus>() { new IDNameItemWithStatus() { ID = recipient } };
                }
                long toRecipientID;
                if (long.TryParse(newRecipient, out toRecipientID))
                    UpdateFieldsSingelValueToRecipientsBookmark(delegateID, ref saveItem, toRecipientID);
                saveItem.ParentItems = new List<ParentItem>();
                subItems.Add(saveItem);
            }

            // Logged after the loop, so the list shows every id considered, including any that
            // failed to parse.
            Log.Debug("New Recipients : " + string.Join(",", newRecipientsToUpdate));
            Log.Debug("Exiting SplitUpdateedItemToRecipientsAB");
        }
        #endregion
    }
}
