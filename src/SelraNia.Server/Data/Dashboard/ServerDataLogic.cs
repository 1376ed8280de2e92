/*
 * Implements the attachment, email and task-closing operations of the server web modal. Attachment
 * whitelisting checks file extensions against a comma-separated list. The email method resolves
 * recipients, gathers and decompresses attachments, can render the HTML body to a PDF record,
 * sends through the system alert path and logs a document activity. The item methods set the
 * thread session first and run exit points where they apply. They then call the doc or task logic
 * and reload the affected items, and some queue the first item for polling.
 */
using SelraNia.Common.Entities;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Templates;
using System;
using System.Collections.Generic;
using System.Linq;
using SelraNia.Common.Logging;
using SelraNia.Common.ExitPoints;
using System.Data.SqlClient;
using System.Security.Principal;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Common.Utilities;
using NPoco;
using SelraNia.Common.ClientDataSets;
using SelraNia.Common.Types;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using Aspose.Words;
using System.Web;
using System.Diagnostics;
using System.IO;
using Attachment = SelraNia.Shared.Web.Common.Entities.Attachment;
using AttachmentDetails = SelraNia.Common.Types.AttachmentDetails;

namespace SelraNia.Server.Data.Dashboard
{
	public partial class ServerWebModal : BaseModal
	{
        public bool IsLegalAttachment(string fileName)
        {
            Log.Debug("Entering IsLegalAttachment, attachment name is: " + fileName);
            bool isLegal = false;
            // The whitelist is one comma-separated string; empty entries are dropped when it is
            // split, but entries are not trimmed or lowercased.
            string extensions = attachmentsWhiteList();
            List<string> extensionsWhiteList = extensions.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries).ToList();
            // A "*" entry anywhere in the list allows every file name without looking at its
            // extension.
            if (extensionsWhiteList.Contains("*"))
            {
                isLegal = true;
            }
            else
            {
                // The extension is the text after the last dot. For "report.final.PDF" the parts
                // are report, final and PDF, so "PDF" is used. A name with no dot yields its whole
                // name as the extension. An empty name yields no parts and stays illegal.
                List<string> splitByDot = fileName.Split(new string[] { "." }, StringSplitOptions.RemoveEmptyEntries).ToList();
                if (splitByDot != null && splitByDot.Count > 0)
                {
                    string extension = splitByDot[splitByDot.Count - 1];
                    // Only the file's extension is lowercased, so "PDF" matches a whitelist entry
                    // "pdf" but never "PDF".
                    if (extensionsWhiteList.Contains(extension.ToLower()))
                    {
                        isLegal = true;
                    }
                }
            }
            Log.Debug("Exiting IsLegalAttachment, result is: " + isLegal.ToString());
            return isLegal;
        }

        /// <summary>
        /// Sends one email for a document, attaching a chosen attachment or a print preview plus
        /// the item's files, and can record the sent body as a PDF in the item's updates. The to
        /// and cc entries are either numeric principal IDs or literal addresses.
        /// </summary>
        public void SendAttachmentEmail(long delegateID, long docID, long attachID, string subject, List<string> to, List<string> cc, string body,
            bool SendPrintPreviewAsAnAttachedFile = true, bool showEmailSentInUpdates = true, Selected selected = null)
        {
            Log.Debug($"Entering SendAttachmentEmail, delegateID: {delegateID}, docID: {docID}, attachID: {attachID}, subject: {subject}, to: {string.Join(",", to)}, cc: {(cc != null ? string.Join(",", cc) : "null")}");
            // p is the principal of the current session. delegateID is the principal the action is
            // done for, and the two differ when acting on someone's behalf.
            var p = SelraNia.Server.Data.Dashboard.BusinessLogic.PrincipalInfo.GetPrincipal(false);
            var shouldSendFromRealUser = SettingsModal.Modal.GetServerSettings("SendFromRealUser", false);
            var delegatedFrom = DashboardModal.Modal.GetPrincipal(delegateID, false);
            // toEmails and ccEmails hold the addresses actually mailed; to2 and cc2 hold the
            // display names written to the document activity.
            List<string> toEmails = new List<string>();
            List<string> ccEmails = null;

            List<string> to2 = new List<string>();
            List<string> cc2 = new List<string>();
            foreach (var toA in to)
            {
                // A numeric entry is resolved through the principal cache: its primary email is
                // mailed and its name is logged. An ID with no cached principal is dropped from
                // both lists, while a non-numeric entry is used verbatim in both.
                if (long.TryParse(toA, out long id))
                {
                    var principal = PrincipalCache.GetPrincipal(id);
                    if (principal != null)
                    {
                        toEmails.Add(principal.EmailPrimary);
                        to2.Add(principal.PrincipalName);
                    }
                }
                else
                {
                    to2.Add(toA);
                    toEmails.Add(toA);
                }
            }
            if (cc != null)
            {
                foreach (var ccA in cc)
                {
                    // ccEmails is created only when cc has at least one entry, so the alert's CC
                    // stays null for a null or empty cc list.
                    if (ccEmails == null)
                        ccEmails = new List<string>();
                    if (long.TryParse(ccA, out long id))
                    {
                        var principal = PrincipalCache.GetPrincipal(id);
                        if (principal != null)
                        {
                            ccEmails.Add(principal.EmailPrimary);
                            cc2.Add(principal.PrincipalName);
                        }
                    }
                    else
                    {
                        cc2.Add(ccA);
                        ccEmails.Add(ccA);
                    }
                }
            }

            List<Attachment> attachments = new List<Attachment>();
            //  Get attachmet
            if (attachID > 0)
            {
                // With a specific attachment, that attachment goes first, followed by every other
                // non-text attachment of the item.
                attachments.Add(WebModal.Modal.GetAttachment(delegateID, docID, attachID, false));
                
                try
                {
                    // get regular atcahments
                    Item item = GetItem(delegateID, docID, false);
                    foreach (Attachment att in item.Attachments)
                    {
                        if (att.AttachType != AttachmentTypeEnum.Text && att.AttachID != attachID)
                        {
                            attachments.Add(WebModal.Modal.GetAttachment(delegateID, docID, att.AttachID, false));
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure loading the item is logged only, so the email still goes out with
                    // just the chosen attachment.
                    Log.Error($"Error Getting item: {docID} for user {delegateID}", ex);
                }
            }
            else
            {
                // email regular
                if (SendPrintPreviewAsAnAttachedFile)
                {
                    // Without a specific attachment, a print-preview PDF of the item is generated
                    // first, using the selection passed in.
                    PrintPreviewAspose printPreview = new PrintPreviewAspose(delegateID, docID, AttachmentTypeEnum.PrintPreview, selected, "");
                    attachments.Add(printPreview.GetOutputPDF(false));
                }

                Item item = GetItem(delegateID, docID, false, -1, false, selected);
                if (item.Attachments != null)
                {
                    foreach (Attachment att in item.Attachments)
                    {
                        // Text, HtmlWithEdit, PrintPreview and AttachToEmail attachments are
                        // skipped here. The print preview is already covered by the freshly
                        // generated PDF above.
                        if (att.AttachType != AttachmentTypeEnum.Text && att.AttachType != AttachmentTypeEnum.HtmlWithEdit
                            && att.AttachType != AttachmentTypeEnum.PrintPreview && att.AttachType != AttachmentTypeEnum.AttachToEmail)
                        {
                            attachments.Add(GetAttachment(delegateID, docID, att.AttachID, false));
                        }
                    }
                }
            }

            // The body is stripped of tags and line breaks before the check. Markup-only or
            // whitespace-only bodies therefore produce no PDF record.
            if(!string.IsNullOrEmpty(HtmlHelperAspose.HtmlStripTags(body).Replace("\n", " ").Replace("\r", " ").Trim()))
            {
                Document doc = new Document();
                DocumentBuilder builder = new DocumentBuilder(doc);
                // The builder is set to right-aligned, bidirectional paragraphs with a fixed bidi
                // font and size before the HTML is inserted, so the inserted body takes that
                // formatting.
                builder.ParagraphFormat.ClearFormatting();
                builder.Font.LocaleIdBi = 1025;
                builder.ParagraphFormat.Alignment = ParagraphAlignment.Right;
                builder.ParagraphFormat.Bidi = true;
                builder.Font.NameBi = "Arial unicode MS";
                builder.Font.SizeBi = 10;
                builder.Font.Bidi = true;
                builder.InsertHtml(body);
                var outputStreamHTML = new MemoryStream();
                doc.Save(outputStreamHTML, Aspose.Words.SaveFormat.Pdf);
                // The file name date is month-first for an en-US session language and day-first
                // for every other language.
                var now = p.Lang == "en-US" ? DateTime.Now.ToString("MM/dd/yy") : DateTime.Now.ToString("dd/MM/yy");
                // This PDF is never added to the attachments list, so it is stored as an update
                // when showEmailSentInUpdates is set but is not emailed.
                Attachment attr = new Attachment() { AttachID = -1, DocID = 0, AttachedBy = delegateID, AttachType = AttachmentTypeEnum.File, BinaryData = outputStreamHTML.ToArray(), Name = "EmailSent_" + now + ".pdf", DisplayText = null, Size = outputStreamHTML.Length, AttachedOn = DateTime.Now, AttachedByDelegate = p.PrincipalID };
                if (showEmailSentInUpdates)
                {
                    // attach to updates
                    AddAttachments(delegateID, docID, new List<Attachment>() { attr });
                }
            }
            List<AttachmentDetails> attachmentsEmail = new List<AttachmentDetails>();
            foreach (var i in attachments)
            {
                // Null attachments are skipped, and so is any item attachment whose name begins
                // with "EmailSent_", so earlier sent-email records are not re-sent.
                if (i!= null && !i.Name.StartsWith("EmailSent_"))
                {
                    // Compressed data is decompressed from a copy and written back into the same
                    // Attachment object. The mail carries the raw bytes.
                    if (SelraNia.Common.Utilities.Compressors.ABCompressor.Instance.IsCompressed(i.BinaryData))
                    {
                        i.BinaryData = SelraNia.Common.Utilities.Compressors.ABCompressor.Instance.Decompress((byte[])i.BinaryData.Clone());
                    }
                    attachmentsEmail.Add(new AttachmentDetails() { Name = i.Name, Data = i.BinaryData });
                }
            }
            AlertDetails ad = new AlertDetails()
            {
                Subject = subject,
                To = string.Join(",", toEmails),
                CC = ccEmails != null ? string.Join(",", ccEmails) : null,
                From = SelraNia.Server.Logic.UserLogic.GetPrettyEmailAddres(shouldSendFromRealUser ? p : delegatedFrom),
                Body = body,
                Attachments = attachmentsEmail
            };
            // When acting for someone else, replies go back to the session user rather than to the
            // From address.
            if (p.PrincipalID != delegateID)
            {
                ad.ReplyTo = p.Email;
            }

            //  Set the principal so the email will use the correct language.
            SelraNia.Server.AdminConsole.AdminModal.EmailLogic.SendSystemAlert(ad);
            SelraNia.Server.Data.Dashboard.BusinessLogic.PrincipalInfo.SetThreadSession(delegateID, p.PrincipalID);
            if (showEmailSentInUpdates)
            {
                // The activity lists the resolved names and every non-null gathered attachment
                // name, including names starting with "EmailSent_" that were left out of the mail.
                SelraNia.Common.Config.GlobalSettings.Logic.StandAloneLogic.AddDocActivity(docID,
               ActivityTypeEnum.EmailSent,
               "", "", new object[] { string.Join(",", to2), string.Join(",", cc2), string.Join(",", attachments.Where(i => i != null).Select(i => i.Name)) });
            }
            Log.Debug("Exiting SendAttachmentEmail");
        }

        /// <summary>
        /// Moves an attachment row to another document. Nothing is done unless both IDs are
        /// positive, and database errors are logged, not rethrown.
        /// </summary>
        public void UpdateAttachmentDocID(long docID, long attachID)
        {
            Log.Debug($"Entering UpdateAttachmentDocID, docID: {docID}, attachID: {attachID}");
            try
            {
                if (docID > 0 && attachID > 0)
                {
                    Database db = GetDB();
                    var args = new { DocID = docID, AttachID = attachID };
                    string sql = "UPDATE ABAttachments SET DocID = @DocID WHERE AttachID = @AttachID";
                    // The anonymous object supplies the @DocID and @AttachID parameter values by
                    // property name.
                    db.Execute(sql, new[] { args });
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Error in UpdateAttachmentDocID, docID: {docID}, attachID: {attachID}", ex);
            }
            Log.Debug("Exiting UpdateAttachmentDocID");
        }

        /// <summary>
        /// Sets the thread session to the given user and account before loading, so the cache
        /// lookup runs under that identity.
        /// </summary>
        public CDocDataSet[] GetDocs(long accountID, long userID, long[] docIDs)
        {
            Log.Debug("Entering GetDocs parameters are: accountID: " + accountID + ", userID: " + userID + ", docIDs: " + string.Join(", ", docIDs.Select(x => x.ToString()).ToArray()));
            SelraNia.Server.Data.Dashboard.BusinessLogic.PrincipalInfo.SetThreadSession(userID, accountID);
            CDocDataSet[] ret = GetDocs(docIDs);
            Log.Debug("Exiting GetDocs DocIDs: " + string.Join(", ", ret.Select(x => x.PrimaryDoc.DocID.ToString()).ToArray()));
            return ret;
        }

        public CDocDataSet[] GetDocs(long[] docIDs)
        {
            Log.Debug("Entering GetDocs parameters are: docIDs: " + string.Join(", ", docIDs.Select(x => x.ToString()).ToArray()));
            // Documents come from the doc cache and are converted into client datasets. The exit
            // log reads PrimaryDoc, so each converted dataset needs one.
            var docs = DocCache.GetDocs(0, docIDs.ToArray());
            var ret = DataUtil.ConvertToClientDocDataSet(docs);
            Log.Debug("Exiting GetDocs DocIDs: " + string.Join(", ", ret.Select(x => x.PrimaryDoc.DocID.ToString()).ToArray()));
            return ret;
        }

        public List<Item> RestoreItem(long accountID, long userID, long[] docIDs)
        {
            // The documents are restored from the recycle bin before being reloaded, so each
            // returned item reflects its restored state. The result has one item per input ID, in
            // input order.
            SelraNia.Server.Data.Dashboard.BusinessLogic.PrincipalInfo.SetThreadSession(userID, accountID);
            SelraNia.Common.Config.GlobalSettings.Logic.DocLogic.RestoreFromRecycle(docIDs);
            List<Item> ret = new List<Item>();
            docIDs.ToList().ForEach(docID =>
            {
                Item item = GetItem(userID, docID, true);
                ret.Add(item);
            });
            return ret;
        }

        /// <summary>
        /// Starts each document's task and returns the reloaded items. docIDs must be non-empty,
        /// because the first ID drives the BeforeSave exit point.
        /// </summary>
        public List<Item> StartItems(long accountID, long userID, long[] docIDs)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            Log.Debug("Entering StartItems parameters are: accountID: " + accountID + ", userID: " + userID + ", docIDs: " + string.Join(", ", docIDs.Select(x => x.ToString()).ToArray()));

            SelraNia.Server.Data.Dashboard.BusinessLogic.PrincipalInfo.SetThreadSession(userID, accountID);
            
            List<FieldValue> fieldsValues = new List<FieldValue>();
            // The exit point runs once, for the first document only, even when several are
            // started.
            RunExitPoint(userID, docIDs[0], ItemEvent.BeforeSave, ref fieldsValues, false);

            TimeSpan newest = stopwatch.Elapsed;
            // Documents are loaded as client datasets because the doc logic's StartItem takes that
            // form rather than Item.
            CDocDataSet[] docsArr = GetDocs(docIDs);
            TimeSpan newest2 = stopwatch.Elapsed;
            foreach (var docSet in docsArr)
            {
                var updatedDoc = SelraNia.Common.Config.GlobalSettings.Logic.DocLogic.StartItem(userID, docSet);
            }
            TimeSpan newest3 = stopwatch.Elapsed;
            List<Item> ret = new List<Item>();
            docsArr.ToList().ForEach(d =>
            {
                Item item = GetItem(userID, d.PrimaryDoc.DocID, true);
                ret.Add(item);
            });
            TimeSpan newest4 = stopwatch.Elapsed;
            if (ret.Count > 0)
            {
                // Only the first returned item is queued for polling with the Started event,
                // whatever the number of documents.
                AddToPollingQueue(ret[0], FeatureCode.StartItems, DistributionEntityTypeEnum.Doc, DistributionEventTypeEnum.Started);
            }
            TimeSpan newest5 = stopwatch.Elapsed;
            stopwatch.Stop();
            // Each stage time is cumulative from the start and printed as its minutes, seconds and
            // milliseconds components. For example, 1.25 seconds shows as 0:1:250.
            Log.Debug($"Timer execution measures: After EP: {newest.Minutes}:{newest.Seconds}:{newest.Milliseconds}, After getting CDoc: {newest2.Minutes}:{newest2.Seconds}:{newest2.Milliseconds}, After Old logic: {newest3.Minutes}:{newest3.Seconds}:{newest3.Milliseconds}, After getting items: {newest4.Minutes}:{newest4.Seconds}:{newest4.Milliseconds}, After polling: {newest5.Minutes}:{newest5.Seconds}:{newest5.Milliseconds}");
            Log.Debug("Exiting StartItems userID: " + userID + ", DocIDs: " + string.Join(", ", ret.Select(x => x.DocID.ToString()).ToArray()));
            return ret;
        }

        /// <summary>
        /// Completes tasks with the Next action inside one transaction, optionally saving field
        /// values first. The BeforeSave exit point runs for the first document, and fieldsValues
        /// may be filled in by it.
        /// </summary>
        public List<Item> CloseItems(long accountID, long userID, long[] docIDs, string comment, List<FieldValue> fieldsValues = null, bool isWorkWithLowerPermissions = false)
        {
            Log.Debug("Entering CloseItems parameters are: accountID: " + accountID + ", userID: " + userID + ", docIDs: " + string.Join(", ", docIDs.Select(x => x.ToString()).ToArray())
                + ", comment: " + comment);
            SelraNia.Server.Data.Dashboard.BusinessLogic.PrincipalInfo.SetThreadSession(userID, accountID);
            RunExitPoint(userID, docIDs[0], ItemEvent.BeforeSave, ref fieldsValues, false);
            List<Doc> docs = new List<Doc>();
            bool shouldRedo = false;
            using (ConnectionContext connection = ConnectionContext.Current)
            {
                try
                {
                    connection.Open();

                    connection.BeginTransaction("CompleteTasks");

                    Log.Debug("CloseItems fieldsValues Count: " + fieldsValues?.Count);
                    // Field values are merged into each item and saved under the BeforeComplete
                    // event before completion, so the task logic sees the new values in the same
                    // transaction.
                    if (fieldsValues?.Count > 0)
                    {
                        shouldRedo = true;
                        docIDs.ToList().ForEach(i =>
                        {
                            Item item = WebModal.Modal.GetItem(userID, i, false);
                            WebModal.Modal.MergeItemFieldsValues(item, fieldsValues);
                            Log.Debug("CloseItems call SaveItem to save custom fields for DocID: " + i);
                            WebModal.Modal.SaveItem(userID, item, out string errors, null, false, ItemEvent.BeforeComplete, true);
                        });
                    }

                    var completeParams = CreateCompleteParams(CompleteActionEnum.Next, comment);
                    docs = SelraNia.Common.Config.GlobalSettings.Logic.TaskLogic.CompleteTask(docIDs, completeParams, isWorkWithLowerPermissions);

                    // The commit comes before the read-flag refresh. SetIsReadForItem therefore
                    // runs on committed items, and only when fields were saved.
                    connection.Commit();
                    if (shouldRedo)
                    {
                        docIDs.ToList().ForEach(i =>
                        {
                            Item item = WebModal.Modal.GetItem(userID, i, false);
                            SetIsReadForItem(item);
                        });
                    }
                }
                catch (Exception ex)
                {
                    // Any failure is logged and rethrown, and the connection is closed in the
                    // finally block either way.
                    Log.Error("Error in CloseItems with DocIDs: " + string.Join(",", docIDs), ex);
                    throw;
                }
                finally
                {
                    connection.Close();
                }
            }

            List<Item> ret = new List<Item>();
            if (docs != null && docs.Count > 0)
            {
                docs.ToList().ForEach(d =>
                {
                    // Items are reloaded from the documents returned by CompleteTask, using each
                    // document's EntityID. If no documents come back, the result is empty and
                    // nothing is queued.
                    Item item = GetItem(userID, d.EntityID, true, -1, false, null, null, true);
                    ret.Add(item);
                });
            }
            if (ret.Count > 0)
            {
                AddToPollingQueue(ret[0], FeatureCode.CloseItems, DistributionEntityTypeEnum.Doc, DistributionEventTypeEnum.Complete);
            }
            Log.Debug("Exiting CloseItems DocIDs: " + string.Join(", ", ret.Select(x => x.DocID.ToString()).ToArray()));
            return ret;
        }

        /// <summary>
        /// Completes a single dispatcher document and always returns an empty list. The callers get
        /// no reloaded items.
        /// </summary>
        public List<Item> CloseDispatcherItem(long accountID, long userID, long docID, string comment, bool isWorkWithLowerPermissions = false)
        {
            Log.Debug($"Entering CloseDispatcherItem parameters are: accountID: {accountID}, userID: {userID}, docID: {docID}, comment: {comment}");
            SelraNia.Server.Data.Dashboard.BusinessLogic.PrincipalInfo.SetThreadSession(userID, accountID);
            List<FieldValue> fieldsValues = new List<FieldValue>();
            RunExitPoint(userID, docID, ItemEvent.BeforeComplete, ref fieldsValues, false);
            try
            {
                // Completion goes through the TaskComplete stored procedure first.
                Sql sql = StoredProcedures.SelraNia.TaskComplete(
                    docID,
                    userID,
                    accountID,
                    comment,
                    DateTime.Now,
                    false,
                    true,
                    false,
                    isWorkWithLowerPermissions
                );
                Database db = GetDB();
                db.Execute(sql);
            }
            catch (Exception _)
            {
                long newVersionDocID;
                // If the stored procedure path throws, the same completion is run through the
                // basic task command with the same arguments.
                TaskCommands.CompleteTaskBasic(docID, userID, accountID, comment, DateTime.Now, false, true, false, out newVersionDocID, isWorkWithLowerPermissions);
            }
            
            // The Complete activity and route distribution run after either path, so they are
            // recorded whichever one completed the task.
            StandAloneCommands.AddActivity(docID, userID, accountID, ActivityTypeEnum.Complete, string.Empty, string.Empty, "");
            Distribute(docID, StatusEnum.Route, DistributionEventTypeEnum.Complete);
            Log.Debug($"Exiting CloseDispatcherItem DocID: {docID}");
            return new List<Item>();
        }

        /// <summary>
        /// Same field merge and completion as CloseItems, but with no explicit transaction. The
        /// exit point uses BeforeComplete, and the documents are moved to the recycle bin
        /// afterwards.
        /// </summary>
        public List<Item> CloseAndArchiveItem(long accountID, long userID, long[] docIDs, string comment, List<FieldValue> fieldsValues = null)
        {
            Log.Debug("Entering CloseAndArchiveItem parameters are: accountID: " + accountID + ", userID: " + userID + ", docIDs: " + string.Join(", ", docIDs.Select(x => x.ToString()).ToArray())
                + ", comment: " + comment);
            SelraNia.Server.Data.Dashboard.BusinessLogic.PrincipalInfo.SetThreadSession(userID, accountID);
            RunExitPoint(userID, docIDs[0], ItemEvent.BeforeComplete, ref fieldsValues, false);

            Log.Debug("CloseAndArchiveItem fieldsValues Count: " + fieldsValues?.Count);
            if (fieldsValues?.Count > 0)
            {
                docIDs.ToList().ForEach(i =>
                {
                    Item item = WebModal.Modal.GetItem(userID, i, false);
                    WebModal.Modal.MergeItemFieldsValues(item, fieldsValues);
                    Log.Debug("CloseAndArchiveItem call SaveItem to save custom fields for DocID: " + i);
                    WebModal.Modal.SaveItem(userID, item, out string errors, null, false, ItemEvent.BeforeComplete, true);
                });
            }
            var completeParams = CreateCompleteParams(CompleteActionEnum.Next, comment);
            List<Doc> docs = SelraNia.Common.Config.GlobalSettings.Logic.TaskLogic.CompleteTask(docIDs, completeParams);

            // Move To Recycle:
            SelraNia.Common.Config.GlobalSettings.Logic.TaskLogic.MoveToRecycle(docIDs);

            List<Item> ret = new List<Item>();
            docs.ToList().ForEach(d =>
            {
                // The completed documents are reloaded after recycling, so the returned items show
                // their recycled state.
                Item item = GetItem(userID, d.EntityID, true, -1, false, null, null, true);
                ret.Add(item);
            });
            if (ret.Count > 0)
            {
                AddToPollingQueue(ret[0], FeatureCode.CloseAndArchiveItem, DistributionEntityTypeEnum.Doc, DistributionEventTypeEnum.Complete);
            }
            Log.Debug("Exiting CloseItems DocIDs: " + string.Join(", ", ret.Select(x => x.DocID.ToString()).ToArray()));
            return ret;
        }
    }
}
