/*
 * Queues and carries out automatic creation of sub items for a document. AddToQueue serializes a
 * SubItemsAutoInsertionInfo to JSON and enqueues it, unless a walk up the parent chain finds a
 * template repeating. QueueItem later deserializes that JSON. With a view, it rewrites the view's
 * query from the document's field values and duplicates every matching document as a sub item,
 * adjusting sender, recipients, public field values and status. It then attaches a PDF print
 * preview of the document to the document's first parent. Without a view, a DocLibrary document
 * whose template allows auto insertion gets one new item per recipient, and IsAutoInsertionDoc
 * searches the queue table for an open entry naming a document.
 */
using SelraNia.Common.Entities;
using SelraNia.Common.ExitPoints;
using SelraNia.Common.Logging;
using SelraNia.Common.Types;
using SelraNia.Common.Utilities;
using SelraNia.Server.Calculations;
using SelraNia.Server.Common.Helpers;
using SelraNia.Server.Common.Resources;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Server.Logic;
using SelraNia.Shared.JobScheduler.Helpers;
using SelraNia.Shared.Resources;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Entities.Templates;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using SelraNia.Shared.Web.Common.Entities.Views;
using SelraNia.Shared.Web.Common.Helpers;
using Aspose.Words;
using NPoco;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using static SelraNia.Server.Logic.GridLogic;
using Field = SelraNia.Shared.Web.Common.Entities.Templates.Field;
using static SelraNia.Common.Logging.Log;
using Attachment = SelraNia.Shared.Web.Common.Entities.Attachment;

namespace SelraNia.Server.Data.Dashboard
{
    /// <summary>
    /// Queue handler for sub item auto insertion, built on QueueLogic, which supplies the
    /// four-argument AddToQueue overload and GetDB used below.
    /// </summary>
    public class SubItemsAutoInsertionLogic: QueueLogic
    {
        /// <summary>
        /// Backing field for Modal, filled on the first read of Modal.
        /// </summary>
        private static SubItemsAutoInsertionLogic _Modal { get; set; }
        /// <summary>
        /// Shared instance, created lazily on first access and then reused, so UseDateTime is read
        /// from settings only once for that instance.
        /// </summary>
        public static SubItemsAutoInsertionLogic Modal
        {
            get
            {
                if (_Modal == null)
                {
                    _Modal = new SubItemsAutoInsertionLogic();
                }
                return _Modal;
            }
        }

        /// <summary>
        /// When true, copied items start at DateTime.Now; otherwise they start at midnight of the
        /// current day (DateTime.Today).
        /// </summary>
        public bool UseDateTime { get; set; }

        public SubItemsAutoInsertionLogic()
        {
            // Server setting "UseDateTime", defaulting to false when absent.
            UseDateTime = SettingsModal.Modal.GetServerSettings("UseDateTime", false);
        }

        /// <summary>
        /// Enqueues an auto insertion request for info.DocID. It is skipped without an error when
        /// CheckAutoInsertionRecurssion reports a loop. Exceptions roll back the transaction and
        /// are rethrown to the caller.
        /// </summary>
        public void AddToQueue(long principalID, long delegateID, Shared.Web.Common.Entities.Views.SubItemsAutoInsertionInfo info)
        {
            using (ConnectionContext context = ConnectionContext.Current)
            {
                try
                {
                    // The connection must be opened and the transaction begun before the check and
                    // the insert, so both run under one Commit or Rollback.
                    context.Open();
                    context.BeginTransaction();
                    ServerLog.Debug("AddToQueue Started with PrincipalID: " + principalID + ", DelegateID: " + delegateID);
                    // The JSON string is the queue entry's Info payload, which QueueItem and
                    // IsAutoInsertionDoc later read back.
                    string infoJSON = JSONHelper.ToJSON(info);
                    ServerLog.Debug("AddToQueue infoJSON: " + infoJSON);
                    // A fresh empty list starts the ancestor walk; the check also returns true
                    // when it fails, so a failed check suppresses the enqueue.
                    bool autoInsertionRecurssion = CheckAutoInsertionRecurssion(delegateID, info.DocID, new List<Item>());
                    if (!autoInsertionRecurssion)
                    {
                        // Base-class overload that records the queue type together with the
                        // serialized info.
                        AddToQueue(principalID, delegateID, QueueTypeEnum.SubItemsAutoInsertion, infoJSON);
                    }
                    // Reached even when nothing was enqueued, so a skipped request still ends the
                    // transaction cleanly.
                    context.Commit();
                }
                catch (Exception)
                {
                    // Rollback only when a transaction is open, since the failure may have come
                    // from Open or BeginTransaction.
                    if (context.InTransaction)
                    {
                        context.Rollback();
                    }
                    throw;
                }
                finally
                {
                    // Runs on success and on failure, so the connection is closed before the final
                    // debug line or the rethrow leaves the block.
                    context.Close();
                }
                ServerLog.Debug("AddToQueue Ended");
            }
        }

        /// <summary>
        /// Walks up from docid through every parent recursively and returns true if a parent
        /// appears twice in the walk. It also returns true if a collected ancestor uses the same
        /// template as docid while the current parent is set to NoSplit. heirarchyParents is one
        /// shared list for all branches, so ancestors found through one parent also count when
        /// checking the siblings.
        /// </summary>
        private bool CheckAutoInsertionRecurssion(long delegateID, long docid, List<Item> heirarchyParents)
        {
            ServerLog.Debug("CheckAutoInsertionRecurssion started for doc: " + docid);
            bool result = false;
            try
            {
                // The starting document is read as delegateID; a null result or one with no
                // parents ends the walk with false.
                Item currentDoc = WebModal.Modal.GetItem(delegateID, docid, false, -1, false, null);
                Item parentDoc = null;
                if (currentDoc != null && currentDoc.ParentItems != null && currentDoc.ParentItems.Count > 0)
                {
                    foreach (ParentItem parentItem in currentDoc.ParentItems)
                    {
                        // Parents are read with principal 1 rather than delegateID.
                        parentDoc = WebModal.Modal.GetItem(1, parentItem.DocID, false, -1, false, null);
                        if (parentDoc != null)
                        {
                            // A parent already on the list means the chain revisits a document,
                            // which counts as a loop.
                            if (heirarchyParents.Contains(parentDoc))
                            {
                                return true;
                            }
                            // The parent is added before the template test, so a direct parent
                            // with the same template as currentDoc triggers it. Example: sub item
                            // on template 7 whose parent is also on template 7 and has no split
                            // gives true.
                            heirarchyParents.Add(parentDoc);
                            // The split property of this parent, compared as a string with
                            // NoSplit, decides whether a same-template ancestor is treated as a
                            // loop.
                            string splitToRecipients = parentDoc.GetProperty(ItemPropertiesEnum.AssignSplitToRecipints, SplitItem.NoSplit.ToString());
                            if (heirarchyParents.Where(d => d.Template.ID == currentDoc.Template.ID && splitToRecipients == SplitItem.NoSplit.ToString()).ToArray().Length > 0)
                            {
                                return true;
                            }
                            // The results of all parents are combined with OR, so one looping
                            // branch is enough; the early returns above stop the walk at once.
                            result = CheckAutoInsertionRecurssion(delegateID, parentItem.DocID, heirarchyParents) || result;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ServerLog.Debug("CheckAutoInsertionRecurssion failed!!! for doc: " + docid, ex);
                // Any exception is reported as a loop, which makes AddToQueue skip the entry.
                result = true;
            }
            ServerLog.Debug("CheckAutoInsertionRecurssion finished for doc: " + docid + " with value: " + result.ToString());
            return result;
        }

        /// <summary>
        /// Processes one queue entry and returns whether it succeeded. ViewID &gt; 0 runs the view
        /// duplication path, and any other value runs the DocLibrary per-recipient path. The
        /// DocLibrary path returns directly and skips the closing debug line.
        /// </summary>
        public bool QueueItem(ABQueue queue)
        {
            ServerLog.Debug("SubItemsAutoInsertionLogic.QueueItem Started for QueueID: " + queue?.QueueID + ", info:" + queue?.Info);
            bool res = false;
            // Info is the JSON written by AddToQueue; a null queue or null Info leads to the final
            // error branch.
            var info = JSONHelper.ToObject<SubItemsAutoInsertionInfo>(queue?.Info);
            if (info != null)
            {
                // Sets the thread session to the entry's creator, so the calls below run with that
                // account.
                CommonSessionInfo.SetThreadSession(new CommonSessionInfo(queue.CreatedBy));
                
                if (info.ViewID > 0)
                {
                    ServerLog.Debug("SubItemsAutoInsertionLogic.QueueItem Info viewID: " + info.ViewID);
                    // Both view and item are read as the creator; the view's query is mutated
                    // below, so this object must not be reused elsewhere afterwards.
                    ViewItem currentView = DashboardModal.Modal.GetView(queue.CreatedBy, info.ViewID, false);
                    Item item = WebModal.Modal.GetItem(queue.CreatedBy, info.DocID, false, -1, false, null);
                    ServerLog.Debug("SubItemsAutoInsertionLogic.QueueItem item: " + info.DocID);

                    if (currentView != null && currentView.ViewID > 0 && item != null)
                    {
                        // fieldValuesDic holds every field value of the document, keyed by
                        // FieldID, with the last value winning on duplicate IDs. It drives the
                        // query rewrite. localFieldsDic holds only the non-private, non-empty
                        // values that get copied onto each sub item.
                        Dictionary<long, FieldValue> fieldValuesDic = new Dictionary<long, FieldValue>();
                        Dictionary<long, FieldValue> localFieldsDic = new Dictionary<long, FieldValue>();
                        if (item.FieldsValues != null && item.FieldsValues.Count > 0)
                        {
                            foreach (FieldValue fieldValue in item.FieldsValues)
                            {
                                ServerLog.Debug("SubItemsAutoInsertionLogic.QueueItem adding field value: " + fieldValue.ToString() + " to fieldValuesDic");
                                fieldValuesDic[fieldValue.FieldID] = fieldValue;
                                SelraNia.Common.Entities.Field field = FieldCache.GetField(fieldValue.FieldID);
                                // Private fields and empty values stay out of localFieldsDic, so
                                // they never overwrite values on the copies.
                                if (!field.IsPrivate && !string.IsNullOrEmpty(fieldValue.Value))
                                {
                                    ServerLog.Debug("SubItemsAutoInsertionLogic.QueueItem adding field value: " + fieldValue.ToString() + " to localFieldsDic");
                                    localFieldsDic[fieldValue.FieldID] = fieldValue;
                                }
                            }
                        }
                        //Check query condition for fields that have value in parent
                        if (currentView.Query != null && currentView.Query.Conditions != null && currentView.Query.Conditions.Count > 0)
                        {
                            // FixCondition and FixConditionGroup change the condition objects in
                            // place, so the view query is updated even though the returned value
                            // is only kept in a local.
                            for (int i = 0; i < currentView.Query.Conditions.Count; i++)
                            {
                                ConditionBase condition = currentView.Query.Conditions[i];
                                if (condition is Condition)
                                {
                                    Condition innerCondition = (condition as Condition);
                                    condition = FixCondition(innerCondition, item, fieldValuesDic);
                                }
                                else if (condition is QueryGroupItem)
                                {
                                    QueryGroupItem conditionGroup = (condition as QueryGroupItem);
                                    condition = FixConditionGroup(conditionGroup, item, fieldValuesDic);
                                }
                            }
                        }
                        // Gets the IDs of all documents the rewritten view matches; each one
                        // becomes the source of one sub item.
                        List<long> docIds = GridLogic.Modal.GetDocIDsByView(queue.CreatedBy, currentView,
                            -1, false, -1, null, 0, 0);
                        bool archiveEnabled = SettingsModal.Modal.GetServerSettings("ArchiveEnabled", false);
                        // Archived documents are added only when archiving is on and the view does
                        // not already include archived items. The second query runs against the
                        // archive database named in the settings.
                        if (archiveEnabled && currentView.Query.ShowArchived != ArchiveEnum.Allways)
                        {
                            string archivedDBName = SettingsModal.Modal.GetServerSettings("ArchiveDatabaseName", "");
                            if (!string.IsNullOrWhiteSpace(archivedDBName))
                            {
                                // The trailing dot makes the setting usable as a database-name
                                // prefix in the generated SQL. Example: "Arch" becomes "Arch.".
                                currentView.Query.ArchiveDB = archivedDBName + ".";
                                List<long> archDocIds = GridLogic.Modal.GetDocIDsByView(queue.CreatedBy, currentView,
                                        -1, false, -1, null, 0, 0);
                                // Archive results are appended after the live ones, so the order
                                // of subItems follows live documents first.
                                docIds.AddRange(archDocIds);
                            }
                        }
                        List<DuplicateViewLogic.DuplicateLog> duplicateLogs = new List<DuplicateViewLogic.DuplicateLog>();
                        // duplicateLogs is passed by ref and shared across every duplication;
                        // itemsDic is the template copied into each duplication's own map.
                        Dictionary<long, long> itemsDic = new Dictionary<long, long>();
                        // Copies all items from the view, with -1 for the field and target lookup.
                        // StartDate follows UseDateTime.
                        CopyViewInfo duplicateInfo = new CopyViewInfo()
                        {
                            CopyItemsType = CopyItemsTypeEnum.CopyAll,
                            FieldID = -1,
                            FieldTargetLookupID = -1,
                            SourceViewID = currentView.ViewID,
                            StartDate = UseDateTime ? DateTime.Now : DateTime.Today
                        };

                        List<Item> subItems = new List<Item>();
                        FullTemplate template = TemplateModal.Modal.GetCachedTemplate(queue.CreatedBy, item.Template.ID, false);
                        // The document's sender becomes sender and creator of every copy; if it
                        // has none, the creator of the queue entry is used instead.
                        IDNameItem from = item.From != null && item.From.ID > 0 ? item.From : new IDNameItem(queue.CreatedBy, "");
                        // isQuickDoc and the flow type decide how each copy's status is adjusted
                        // and whether the copies are saved as quick doc sub items.
                        bool isQuickDoc = item.GetProperty(ItemPropertiesEnum.QuickDoc, false);
                        string isLinearProgress = item.GetProperty(ItemPropertiesEnum.FlowType, FlowType.NoProgress.ToString());
                        ServerLog.Debug("SubItemsAutoInsertionLogic.QueueItem get from user: " + from.ID);
                        // Tells the status logic whether the copy being made is the first; it is
                        // cleared after the first DuplicateItem call returns.
                        bool isFirst = true;
                        // temporary check for quick doc with status inprogress
                        // task 72039 Enabling Auto Sub Item Insertion for Quick Sub Item Iteration process
                        
                        docIds.ForEach(i =>
                        {
                            // Each source document gets a fresh copy of itemsDic, so whatever
                            // DuplicateItem writes through ref tmpItemsDic does not carry over to
                            // the next source.
                            Dictionary<long, long> tmpItemsDic = null;
                            tmpItemsDic = new Dictionary<long, long>();
                            foreach (long key in itemsDic.Keys)
                            {
                                tmpItemsDic[key] = itemsDic[key];
                            }
                            // The boolean argument is false only for a quick doc that is
                            // InProgress or Finished, which is the same case that later saves the
                            // copies through SaveQuickDocSubItems. The callback adjusts each new
                            // copy before it is returned.
                            Item duplicatedItem = DuplicateViewLogic.Modal.DuplicateItem(queue, duplicateInfo, i,
                                ref duplicateLogs, ref tmpItemsDic, info.DocID, !isQuickDoc || (item.Status != (int)StatusEnum.InProgress && item.Status != (int)StatusEnum.Finished),
                                newItem =>
                                {
                                    newItem.From = from;
                                    // Recipients come from the queued AutoInsertionData; the
                                    // document's own TO is the fallback when no rule applies or
                                    // resolution fails.
                                    newItem.TO = GetAutoInsertionRecipient(queue.CreatedBy, item, newItem, info.AutoInsertionData, template, item.TO);
                                    newItem.CreatedBy = from;
                                    // Each copied field whose ID is in localFieldsDic is replaced
                                    // by the document's value object. Fields the document lacks or
                                    // keeps private keep the value of the source copy.
                                    for (int j = 0; j < newItem.FieldsValues.Count; j++)
                                    {
                                        if (localFieldsDic.ContainsKey(newItem.FieldsValues[j].FieldID))
                                        {
                                            newItem.FieldsValues[j] = localFieldsDic[newItem.FieldsValues[j].FieldID];
                                        }
                                    }
                                    // check if temporary QD (not Ready & not in process)
                                    if (item.Status != (int)StatusEnum.InProgress && item.Status != (int)StatusEnum.Finished)
                                    {
                                        // Applies only when the document is neither InProgress nor
                                        // Finished. An active copy then becomes Ready, except in a
                                        // Linear flow after the first copy, where it becomes
                                        // InProgress. Example: Linear flow with three sources
                                        // gives Ready, InProgress, InProgress, provided the
                                        // callback runs inside its DuplicateItem call.
                                        if (newItem.Status == (int)StatusEnum.InProgress || newItem.Status == (int)StatusEnum.Finished)
                                        {
                                            newItem.Status = (isLinearProgress == FlowType.Linear.ToString() && !isFirst) ? (int)StatusEnum.InProgress : (int)StatusEnum.Ready;
                                        }
                                    }
                                    return newItem;
                                });
                            isFirst = false;
                            subItems.Add(duplicatedItem);
                        });
                        // For a quick doc that is InProgress or Finished, the copies are saved as
                        // its sub items and also placed on the in-memory item.
                        if (isQuickDoc)
                        {
                            // temporary check for quick doc with status inprogress
                            if (item.Status == (int)StatusEnum.InProgress || item.Status == (int)StatusEnum.Finished)
                            {
                                WebModal.Modal.SaveQuickDocSubItems(item, subItems);
                                item.SubItems = subItems;
                            }
                        }
                        // A print preview is produced only when the document has a parent, and the
                        // result goes to the first parent only.
                        if (item.ParentItems != null && item.ParentItems.Count() > 0)
                        {
                            ParentItem parentItem = item.ParentItems.FirstOrDefault();
                            ServerLog.Debug("SubItems Attachment: Load PrintPreview for TemplateID: " + item.Template.ID);

                            Principal principal = PrincipalCache.GetPrincipal(queue.CreatedBy);
                            // Looks up the PrintPreview attachment for the document's template,
                            // matching the creator's interface and the document's type.
                            Attachment attachment = TemplateModal.Modal.GetAttachment(queue.CreatedBy, item.Template.ID,
                                principal.Interface, item.DocType, AttachmentTypeEnum.PrintPreview);
                            // With no preview on the template, a Word document holding only the
                            // placeholder text "[AB_DocSubItemsFull]" is built with Aspose.Words
                            // and saved as Docx bytes to serve as the layout.
                            if (attachment == null)
                            {
                                ServerLog.Debug("SubItems Attachment: not exist PrintPreview for TemplateID: " + item.Template.ID);
                                Aspose.Words.Document doc = new Document();
                                DocumentBuilder builder = new DocumentBuilder(doc);
                                builder.Write("[AB_DocSubItemsFull]");
                                byte[] docByte;
                                using (MemoryStream msDoc = new MemoryStream())
                                {
                                    doc.Save(msDoc, Aspose.Words.SaveFormat.Docx);
                                    docByte = msDoc.ToArray();
                                }
                                attachment = new Shared.Web.Common.Entities.Attachment();
                                attachment.BinaryData = docByte;
                                attachment.Size = docByte.Length;
                            }
                            // AttachID -1 together with the fields below turns the attachment into
                            // a template for rendering, whether it was loaded or built above.
                            attachment.AttachID = -1;
                            attachment.AttachType = AttachmentTypeEnum.Template;
                            attachment.Name = Strings.SubItems;
                            attachment.AttachedOn = DateTime.Now;
                            attachment.DisplayText = null;
                            CultureHelper.SetCurrentCulture(principal, false); // support increased precision of numeric fields
                            // Renders the document's preview as a PDF and adds it to the first
                            // parent's attachments as the creator.
                            PrintPreviewAspose logic = new PrintPreviewAspose(queue.CreatedBy, item.DocID, attachment, AttachmentTypeEnum.PrintPreview, null, "");
                            Attachment temp = logic.GetOutputPDF(false);
                            WebModal.Modal.AddAttachments(queue.CreatedBy, parentItem.DocID, new List<Attachment> { temp }, "", 0);
                        }
                        // Success once the view path has run, whatever subItems or the attachment
                        // contain.
                        res = true;
                    }
                    else
                    {
                        ServerLog.Error("Error in SubItemsAutoInsertionLogic.QueueItem view or item is null");
                        res = false;
                    }
                }
                else
                {
                    // Starts as true, so a document that is not a DocLibrary, or whose template
                    // does not allow auto insertion, still counts as processed.
                    bool result = true;
                    try
                    {
                        // This path also carries the delegate of the creator in the session.
                        CommonSessionInfo csInfo = new CommonSessionInfo(queue.CreatedBy, queue.CreatedByDelegate);
                        CommonSessionInfo.SetThreadSession(csInfo);
                        Doc docEntity = DocCache.GetDoc(info.DocID);
                        // A document missing from DocCache fails the entry straight away.
                        if (docEntity == null)
                        {
                            Log.GetLog().Error("Failed getting item in auto insertion doc " + info.DocID + " - delegateID: " + queue.CreatedBy + ", prinmcipalID: " + queue.CreatedByDelegate);
                            return false;
                        }
                        // The template comes from the document's custom template ID, and its
                        // AutoInsertion settings drive everything below.
                        FullTemplate template = TemplateModal.Modal.GetCachedTemplate(queue.CreatedBy, docEntity.CustomTemplateID, false);
                        if (docEntity.DocType == DocTypeEnum.DocLibrary && template != null && template.AutoInsertion != null && template.AutoInsertion.Allowed)// to use on only DocLibrary items
                        {
                            // create new item for each recipient
                            long[] recipients = docEntity.Recipients;
                            // One new item is created for each recipient of the document. An empty
                            // list creates nothing and still returns true.
                            foreach (var recipient in recipients)
                            {
                                // The session is switched to the recipient, both account and
                                // delegate, so the item is created and saved as that recipient.
                                csInfo = new CommonSessionInfo(recipient, recipient);
                                CommonSessionInfo.SetThreadSession(csInfo);
                                // The new item uses the auto insertion template and status, with
                                // the recipient's ID as a string for both user arguments.
                                Item newItem = WebModal.Modal.CreateNewItem(csInfo.AccountID, docEntity.EntityID, 
                                    template.AutoInsertion.TemplateID, template.AutoInsertion.Status, recipient.ToString(), recipient.ToString());
                                // Set before recipients are resolved and the item is saved, and
                                // not reset inside this method.
                                PrincipalInfo.IsApplicationAdministrator = true;
                                // set recipients by to option: ToOption, ToUser, ToUserField, ToBookmark
                                List<IDNameItemWithStatus> newTO = new List<IDNameItemWithStatus> { new IDNameItemWithStatus() { ID =  recipient } };
                                // The recipient alone is the default TO; the Doc overload replaces
                                // it when the template's ToOption rule yields recipients.
                                newItem.TO = GetAutoInsertionRecipient(queue.CreatedBy, docEntity, newItem, template, newTO);
                                string warnings;
                                // Save warnings are collected but not checked; only an exception
                                // marks the entry as failed.
                                WebModal.Modal.SaveItem(csInfo.AccountID, newItem, out warnings);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // An exception ends the loop, so items already saved for earlier
                        // recipients remain while the result is false.
                        Log.GetLog().Error("Auto insertion Failed for doc: " + info.DocID, ex);
                        result = false;
                    }
                    return result;
                }
            }
            else
            {
                // Deserialization gave nothing, so the entry fails without touching any document.
                ServerLog.Error("Error in SubItemsAutoInsertionLogic.QueueItem info is null");
                res = false;
            }
            ServerLog.Debug("SubItemsAutoInsertionLogic.QueueItem Ended, result: " + res.ToString());
            return res;
        }

        private long GetFromUserID(string fromIds, string from)
        {
            long fromID = 0;
            List<string> fromIdsArr = fromIds.Split(',').ToList();
            if (fromIdsArr.Count > 0)
            {
                fromIdsArr.ForEach(fi => {
                    if (long.TryParse(fi.Trim(), out long fiL))
                    {
                        Principal principal = PrincipalCache.GetPrincipal(fiL);
                        if (principal != null && principal.PrincipalName.Trim().ToLower() == from.Trim().ToLower())
                        {
                            fromID = fiL;
                        }
                    }
                });
            }
            if (fromID == 0)
            {
                fromID = Convert.ToInt64(fromIdsArr[0]);
            }
            return fromID;
        }

        /// <summary>
        /// Resolves sub item recipients when the parent is a Doc entity. The rules are read from
        /// template.AutoInsertion.AutoInsertionData. Any ToOption other than 2 or 3, and any rule
        /// that cannot be applied, returns to unchanged. An exception also returns to.
        /// </summary>
        private static List<IDNameItemWithStatus> GetAutoInsertionRecipient(long delegateID, Doc item, Item subItem, FullTemplate template, List<IDNameItemWithStatus> to)
        {
            ServerLog.Debug("Entering GetAutoInsertionRecipient, doc: " + item.EntityID + ", template: " + template.TemplateID
                + ", AutoInsertionData: " + JSONHelper.ToJSONReadOnly(template.AutoInsertion.AutoInsertionData, true));
            // res starts as the caller's list, so each branch that cannot resolve anything simply
            // leaves it.
            List<IDNameItemWithStatus> res = to;
            try
            {
                if (template.AutoInsertion.AutoInsertionData.ToOption == 2) // task 70951, 70953, In Auto insertion options, if you select Sub-Item - user defined recipients, it does not insert
                {
                    // A sub item without a template ID keeps the default recipients.
                    if (subItem.Template.ID > 0)
                    {
                        // get subitem template defaults of TO value and use it as recipients
                        FullTemplate subTemplate = TemplateModal.Modal.GetTemplate(delegateID, subItem.Template.ID, false);
                        // The sub item template's default for the field named "TO" supplies the
                        // recipients; an empty default or a missing template logs a warning.
                        FieldDefaults toFieldDefaults = subTemplate?.FieldDefaults.Find(i => i.Name == "TO");
                        if (toFieldDefaults != null && toFieldDefaults.Value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Length > 0)
                        {
                            // Each comma-separated entry must contain a '|'. The part after the
                            // first '|' is kept. An entry without one makes [1] throw, which is
                            // caught and returns to.
                            string[] toDefaultValue = toFieldDefaults.Value.Split(',');
                            List<string> toIDs = new List<string>();
                            foreach (var toDefault in toDefaultValue)
                            {
                                toIDs.Add(toDefault.Split('|')[1]);
                            }
                            // Numeric parts become recipient IDs; others become ID -1 with the
                            // text as Name. Example: "a|12,b|xyz" gives [12] and [-1, "xyz"].
                            res = toIDs.Select(u => {
                                IDNameItemWithStatus iensi = new IDNameItemWithStatus();
                                if (long.TryParse(u, out long uL))
                                {
                                    iensi.ID = uL;
                                }
                                else
                                {
                                    iensi.ID = -1;
                                    iensi.Name = u;
                                }
                                return iensi;
                            }).ToList();
                        }
                        else
                        {
                            Log.ServerLog.Warn("GetAutoInsertionRecipient invalid value from template");
                        }
                    }
                }
                else if (template.AutoInsertion.AutoInsertionData.ToOption == 3) // task 70951, 70953, In Auto insertion options, if you select Sub-Item - user defined recipients, it does not insert
                {
                    string toBookmark = template.AutoInsertion.AutoInsertionData.ToBookmark;
                    // The first and last characters are dropped, and the rest must split on '_'
                    // into exactly two parts, entity and field. Example: "{ABP_57}" gives ["ABP",
                    // "57"]. A bookmark shorter than two characters throws and falls back to to.
                    string[] recipientValues = toBookmark.Substring(1, toBookmark.Length - 2).Split('_');
                    if (recipientValues.Length == 2)
                    {
                        // Both parts are compared upper-cased, so lower-case bookmarks match too.
                        string entity = recipientValues[0].ToUpper();
                        string fieldID = recipientValues[1].ToUpper();
                        if (fieldID == "CC")
                        {
                            // For CC, "AB" uses the sub item's CC and "ABP" the document's CC
                            // users. Any other entity gives an empty list, which only logs a
                            // warning.
                            List<IDNameItem> copyTO = entity == "AB" ? subItem.CC : entity == "ABP" ? item.DocUsers(DocRightsEnum.CC).Select(x => new IDNameItem(x, "")).ToList() : new List<IDNameItem>();
                            if (copyTO != null && copyTO.Count > 0)
                            {
                                res = copyTO.Select(x => new IDNameItemWithStatus { ID = x.ID }).ToList();
                            }
                            else
                            {
                                Log.ServerLog.Warn("GetAutoInsertionRecipient invalid value CC");
                            }
                        }
                        else if (fieldID == "TO")
                        {
                            // For TO, "AB" takes the sub item's TO list itself and "ABP" the
                            // document's TO users; other entities keep res.
                            res = entity == "AB" ? subItem.TO : entity == "ABP" ? item.DocUsers(DocRightsEnum.TO).Select(x => new IDNameItemWithStatus { ID = x }).ToList() : res;
                        }
                        else if (long.TryParse(fieldID, out long fieldIDL))
                        {
                            Field field = null;
                            // A numeric field part names a field: "AB" reads it from the sub item,
                            // "ABP" from the parent document.
                            if (entity == "AB")
                            {
                                FullTemplate abTemplate = TemplateModal.Modal.GetTemplate(delegateID, subItem.Template.ID, false);
                                // The field definition comes from the sub item's template, fetched
                                // again as delegateID.
                                field = abTemplate.Fields.Find(f => f.FieldID == fieldIDL);
                                FieldValue fieldValue = subItem.FieldsValues.Find(i => i.FieldID == fieldIDL);
                                // Only fields of User data type are accepted; the value's Key
                                // holds the comma-separated user IDs.
                                if (fieldValue != null && field != null && field.DataType == (int)FieldTypeEnum.User)
                                {
                                    if (!string.IsNullOrEmpty(fieldValue.Key) && fieldValue.Key.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Length > 0)
                                    {
                                        string keys = fieldValue.Key;
                                        if (!string.IsNullOrEmpty(keys))
                                        {
                                            // Non-numeric entries in Key are skipped. Example:
                                            // "3,x,8" gives IDs 3 and 8. If none parse, res
                                            // becomes an empty list rather than to.
                                            var fields = keys.Split(new String[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                                            List<IDNameItemWithStatus> res2 = new List<IDNameItemWithStatus>();
                                            foreach (string field2 in fields)
                                            {
                                                if (long.TryParse(field2, out long fl))
                                                {
                                                    res2.Add(new IDNameItemWithStatus { ID = fl });
                                                }
                                            }
                                            res = res2;
                                        }
                                    }
                                    else
                                    {
                                        Log.ServerLog.Warn("GetAutoInsertionRecipient invalid value from template");
                                    }
                                }
                                else
                                {
                                    Log.ServerLog.Warn("GetAutoInsertionRecipient invalid value from template");
                                }
                            }
                            else if (entity == "ABP")
                            {
                                DocCustomField customField = null;
                                // The first custom field on the document with the matching ID is
                                // used.
                                foreach (DocCustomField docCustomField in item.DocCustomFields)
                                {
                                    if (docCustomField.FieldID == fieldIDL)
                                    {
                                        customField = docCustomField;
                                        break;
                                    }
                                }
                                // For "ABP" the field definition comes from the parent template
                                // passed in, and the user IDs come from the custom field's
                                // StringValue.
                                field = template.Fields.Find(f => f.FieldID == fieldIDL);
                                // If any condition here fails, res stays unchanged and, unlike the
                                // "AB" branch, no warning is logged.
                                if (customField != null && field != null && field.DataType == (int)FieldTypeEnum.User && !string.IsNullOrEmpty(customField.StringValue) && customField.StringValue.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Length > 0)
                                {
                                    string keys = customField.StringValue;
                                    if (!string.IsNullOrEmpty(keys))
                                    {
                                        var fields = keys.Split(new String[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                                        List<IDNameItemWithStatus> res2 = new List<IDNameItemWithStatus>();
                                        foreach (string field2 in fields)
                                        {
                                            if (long.TryParse(field2, out long fl))
                                            {
                                                res2.Add(new IDNameItemWithStatus { ID = fl });
                                            }
                                        }
                                        res = res2;
                                    }
                                }
                            }
                        }
                        else
                        {
                            Log.ServerLog.Warn("GetAutoInsertionRecipient invalid value from template");
                        }
                    }
                    else
                    {
                        Log.ServerLog.Warn("GetAutoInsertionRecipient invalid value from template");
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure in resolution restores the caller's default list.
                Log.ServerLog.Error("GetAutoInsertionRecipient failed", ex);
                res = to;
            }
            ServerLog.Debug("Exiting GetAutoInsertionRecipient, res: " + res);
            return res;
        }

        /// <summary>
        /// Same rules as the Doc overload, but the parent is an Item and the rules come from the
        /// autoInsertionData argument. For "ABP", CC and TO come straight from item.CC and item.TO,
        /// and field IDs are looked up in item.FieldsValues.
        /// </summary>
        private static List<IDNameItemWithStatus> GetAutoInsertionRecipient(long delegateID, Item item, Item subItem, AutoInsertionData autoInsertionData, FullTemplate template, List<IDNameItemWithStatus> to)
        {
            ServerLog.Debug("Entering GetAutoInsertionRecipient, item: " + item.DocID + ", template: " + template.TemplateID 
                + ", AutoInsertionData: " + JSONHelper.ToJSONReadOnly(autoInsertionData, true));
            // Unmatched options and invalid settings leave this default in place.
            List<IDNameItemWithStatus> res = to;
            try
            {
                // Reads the sub item template's "TO" default in the same format as the Doc
                // overload, including the '|' requirement on each entry.
                if (autoInsertionData.ToOption == 2) // task 70951, 70953, In Auto insertion options, if you select Sub-Item - user defined recipients, it does not insert
                {
                    if (subItem.Template.ID > 0)
                    {
                        // get subitem template defaults of TO value and use it as recipients
                        FullTemplate subTemplate = TemplateModal.Modal.GetTemplate(delegateID, subItem.Template.ID, false);
                        FieldDefaults toFieldDefaults = subTemplate?.FieldDefaults.Find(i => i.Name == "TO");
                        if (toFieldDefaults != null && toFieldDefaults.Value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Length > 0)
                        {
                            string[] toDefaultValue = toFieldDefaults.Value.Split(',');
                            List<string> toIDs = new List<string>();
                            foreach (var toDefault in toDefaultValue)
                            {
                                toIDs.Add( toDefault.Split('|')[1]);
                            }
                            res = toIDs.Select(u => {
                                IDNameItemWithStatus iensi = new IDNameItemWithStatus();
                                if (long.TryParse(u, out long uL))
                                {
                                    iensi.ID = uL;
                                }
                                else
                                {
                                    iensi.ID = -1;
                                    iensi.Name = u;
                                }
                                return iensi;
                            }).ToList();
                        }
                        else
                        {
                            Log.ServerLog.Warn("GetAutoInsertionRecipient invalid value from template");
                        }
                    }
                }
                else if (autoInsertionData.ToOption == 3) // task 70951, 70953, In Auto insertion options, if you select Sub-Item - user defined recipients, it does not insert
                {
                    string toBookmark = autoInsertionData.ToBookmark;
                    // Strips the first and last characters and splits on '_'; only a two-part
                    // result is used.
                    string[] recipientValues = toBookmark.Substring(1, toBookmark.Length - 2).Split('_');
                    if (recipientValues.Length == 2)
                    {
                        string entity = recipientValues[0].ToUpper();
                        string fieldID = recipientValues[1].ToUpper();
                        if (fieldID == "CC")
                        {
                            // "ABP" uses the parent item's CC list directly; an empty or unknown
                            // list logs a warning and keeps res.
                            List<IDNameItem> copyTO = entity == "AB" ? subItem.CC : entity == "ABP" ? item.CC : new List<IDNameItem>();
                            if (copyTO != null && copyTO.Count > 0)
                            {
                                res = copyTO.Select(x => new IDNameItemWithStatus { ID = x.ID }).ToList();
                            }
                            else
                            {
                                Log.ServerLog.Warn("GetAutoInsertionRecipient invalid value CC");
                            }
                        }
                        else if (fieldID == "TO")
                        {
                            // Returns the chosen item's TO list itself, not a copy, so changes to
                            // the result show on that item.
                            res = entity == "AB" ? subItem.TO : entity == "ABP" ? item.TO : res;
                        }
                        else if (long.TryParse(fieldID, out long fieldIDL))
                        {
                            FieldValue fieldValue = null;
                            Field field = null;
                            // The field definition and value come from the sub item for "AB" and
                            // from the parent item for "ABP". Any other entity leaves both null
                            // and reaches the warning.
                            if (entity == "AB")
                            {
                                FullTemplate abTemplate = TemplateModal.Modal.GetTemplate(delegateID, subItem.Template.ID, false);
                                field = abTemplate.Fields.Find(f=>f.FieldID == fieldIDL);
                                fieldValue = subItem.FieldsValues.Find(i => i.FieldID == fieldIDL);
                            }
                            else if (entity == "ABP")
                            {
                                field = template.Fields.Find(f=>f.FieldID == fieldIDL);
                                fieldValue = item.FieldsValues.Find(i => i.FieldID == fieldIDL);
                            }
                            // Requires a User-type field whose Key lists at least one non-empty
                            // entry. Only the numeric entries become recipients.
                            if (fieldValue != null && field != null && field.DataType == (int)FieldTypeEnum.User && !string.IsNullOrEmpty(fieldValue.Key) && fieldValue.Key.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Length > 0)
                            {
                                string keys = fieldValue.Key;
                                if (!string.IsNullOrEmpty(keys))
                                {
                                    var fields = keys.Split(new String[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                                    List<IDNameItemWithStatus> res2 = new List<IDNameItemWithStatus>();
                                    foreach (string field2 in fields)
                                    {
                                        if (long.TryParse(field2, out long fl))
                                        {
                                            res2.Add(new IDNameItemWithStatus { ID = fl });
                                        }
                                    }
                                    res = res2;
                                }
                            }
                            else
                            {
                                Log.ServerLog.Warn("GetAutoInsertionRecipient invalid value from template");
                            }
                        }
                        else
                        {
                            Log.ServerLog.Warn("GetAutoInsertionRecipient invalid value from template");
                        }
                    }
                    else
                    {
                        Log.ServerLog.Warn("GetAutoInsertionRecipient invalid value from template");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.ServerLog.Error("GetAutoInsertionRecipient failed", ex);
                res = to;
            }
            ServerLog.Debug("Exiting GetAutoInsertionRecipient, res: " + res);
            return res;
        }

        /// <summary>
        /// Walks a condition group depth-first, passing plain conditions to FixCondition and nested
        /// groups back into this method, so groups of any depth are rewritten. Each slot receives
        /// the same object, changed in place.
        /// </summary>
        private ConditionBase FixConditionGroup(QueryGroupItem conditionGroup, Item item, Dictionary<long, FieldValue> fieldValuesDic)
        {
            for (int i = 0; i < conditionGroup.CriteriaConditions.Count; i++)
            {
                ConditionBase innerCondition = conditionGroup.CriteriaConditions[i];
                if (innerCondition is Condition)
                {
                    conditionGroup.CriteriaConditions[i] = FixCondition(innerCondition as Condition, item, fieldValuesDic);
                }
                else if (innerCondition is QueryGroupItem)
                {
                    conditionGroup.CriteriaConditions[i] = FixConditionGroup(innerCondition as QueryGroupItem, item, fieldValuesDic);
                }
            }
            return conditionGroup;
        }

        /// <summary>
        /// Replaces a condition's values with the parent's value for the same field, so the view
        /// matches documents sharing it. Non-numeric field names, fields missing from the
        /// dictionary, empty values and unknown types leave the condition as it was.
        /// </summary>
        private Condition FixCondition(Condition innerCondition, Item item, Dictionary<long, FieldValue> fieldValuesDic)
        {
            if (Int64.TryParse(innerCondition.Field, out long fieldID))
            {
                // The check uses Value even for types that are filled from Key below.
                if (fieldValuesDic.ContainsKey(fieldID) && !string.IsNullOrEmpty(fieldValuesDic[fieldID].Value))
                {
                    switch (innerCondition.Type)
                    {
                        // Boolean conditions use the stored Key as their single value, and the
                        // operator is left as it was.
                        case "Bool":
                        case "Boolean":
                            innerCondition.Values = new List<string>() { fieldValuesDic[fieldID].Key };
                            break;
                        case "Date":
                            // The date must match Config.JSONDate exactly. On success the
                            // condition becomes an exact-date match with the same start and end;
                            // otherwise it is unchanged.
                            if (DateTime.TryParseExact(fieldValuesDic[fieldID].Value, Config.JSONDate, null, System.Globalization.DateTimeStyles.None, out DateTime value))
                            {
                                innerCondition.Values = new List<string>() { PeriodEnum.IsExact.ToString() };
                                innerCondition.StartDate = value;
                                innerCondition.EndDate = value;
                            }
                            break;
                        case "Float":
                            // The value is parsed as float and written back through ToString with
                            // operator "="; an unparsable value leaves the condition unchanged.
                            if (Single.TryParse(fieldValuesDic[fieldID].Value, out float fl))
                            {
                                innerCondition.Values = new List<string>() { fl.ToString() };
                                innerCondition.Operator = "=";
                            }
                            break;
                        case "Text":
                            // Text matches the display value exactly.
                            innerCondition.Values = new List<string>() { fieldValuesDic[fieldID].Value.ToString() };
                            innerCondition.Operator = "=";
                            break;
                        case "Lookup":
                            // A single lookup key is matched with IN.
                            innerCondition.Values = new List<string>() { fieldValuesDic[fieldID].Key };
                            innerCondition.Operator = "IN";
                            break;
                        case "MultiLookup":
                        case "User":
                            // The comma-separated keys become separate values for IN, with empty
                            // entries dropped. Example: Key "4,,9" gives ["4", "9"].
                            innerCondition.Values = fieldValuesDic[fieldID].Key.Split(new[] { ","},
                                        StringSplitOptions.RemoveEmptyEntries).ToList();
                            innerCondition.Operator = "IN";
                            break;
                    }
                }
            }
            return innerCondition;
        }

        /// <summary>
        /// Returns true when the queue table holds an entry with Type 3, Status below 3 and Info
        /// naming entityID as DocID. Any query failure returns false.
        /// </summary>
        public bool IsAutoInsertionDoc(long entityID)
        {
            bool result = false;
            try
            {
                Database db = GetDB();
                // The doubled quotes produce "DocID": in the pattern, and [^0-9] requires a
                // non-digit right after the ID. Example: 42 matches "DocID":42, but not
                // "DocID":421.
                string sql = @"
                SELECT
	                TOP 1 * 
                FROM ABQueue (NOLOCK) Q
                WHERE Q.Type = 3 AND 
                    Q.Info LIKE '%""DocID"":" + entityID + @"[^0-9]%' AND Q.Status < 3";
                // TOP 1 makes this an existence test, so only the first matching row is read.
                ABQueue item = db.FirstOrDefault<ABQueue>(sql);
                result = item != null;
            }
            catch (Exception ex)
            {
                Log.GetLog().Error("IsAutoInsertionDoc check failed! ", ex);
                result = false;
            }
            return result;
        }
    }
}
