/*
 * Carries out user actions on dashboard items: reopen, comment, edit or copy comments, reject,
 * freeze, cancel, archive and forward. Most actions follow one path: bind the thread session to
 * the acting user and account, optionally run a "before" exit point, call the task or activity
 * logic, reload the item through GetItem, and then, for reopen, freeze and cancel, run the
 * AfterSave exit point. The reloaded item then goes to the polling queue, the distribution
 * channel, or both. Archiving can first switch the acting principal to an external-form principal,
 * and that switch needs the draft-item checks in SetArchiveExternalFormData to pass. Exceptions
 * are logged and rethrown, except in MoveComments, which collects failed document IDs.
 */
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Common.API;
using SelraNia.Common;
using SelraNia.Common.Config;
using SelraNia.Common.Entities;
using SelraNia.Common.ExitPoints;
using SelraNia.Common.Logging;
using SelraNia.Common.Types;
using SelraNia.Server.Common.Resources;
using SelraNia.Server.Archive;
using SelraNia.Server.Common.Helpers;
using SelraNia.Shared.Web.Common;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Base;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Entities.Templates;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using SelraNia.Shared.Web.Common.Helpers;
using NPoco;
using Syncfusion.Pdf;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.DirectoryServices;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Web;
using System.Web.Security;

namespace SelraNia.Server.Data.Dashboard
{
    public partial class ServerWebModal : BaseModal
    {
        /// <summary>
        /// Reopens one document and returns the item as reloaded after the commit. userIDs must be
        /// non-null because it is turned into an array for ReopenTask; dispatcherItem is passed
        /// through to the reload.
        /// </summary>
        public Item ReopenItem(long accountID, long userID, long docID, string comment, List<long> userIDs, bool dispatcherItem = false)
        {
            Log.Debug("Entering ReopenItem parameters are: accountID: " + accountID + ", userID: " + userID + ", docIDs: " + docID + ", comment: " + comment);
            // Set before the exit point and the task logic so both run for this user and account.
            PrincipalInfo.SetThreadSession(userID, accountID);

            var fieldValues = new List<FieldValue>();
            // The IPReopen exit point runs before the reopen transaction starts; fieldValues is
            // passed by ref but is not read again in this method.
            RunExitPoint(userID, docID, ItemEvent.IPReopen, ref fieldValues);

            Item item =null;
            using (var Context = ConnectionContext.Current)
            {
                try
                {
                    Context.Open();

                    // Commit is reached only if ReopenTask returns without throwing; on an
                    // exception the error is logged and rethrown, and Close still runs in the
                    // finally block.
                    Context.BeginTransaction("ReopenTasks");
                    TaskComplete[] complete = CreateCompleteParams(CompleteActionEnum.Reopen, comment);
                    // The same comment text is passed as both the plain and the rich comment, and
                    // mail follows the configured settings.
                    Doc d = GlobalSettings.Logic.TaskLogic.ReopenTask(docID, comment, comment, SendMailEnum.AsSettings, userIDs.ToArray(), false);
                    Context.Commit();
                }
                catch (Exception ex)
                {
                    Log.Error("Error in ReopenItem with DocID: " + docID, ex);
                    throw;
                }
                finally
                {
                    Context.Close();
                }
            }

            // Loaded after the connection context is closed, so the item reflects the committed
            // reopen.
            item = GetItem(userID, docID, true, -1, dispatcherItem, null, null, true);

            var subItems = item.SubItems;
            // The AfterSave exit point takes the item and its sub-items by ref, so it may replace
            // the item that gets queued and returned.
            RunExitPoint(ref item, ref subItems, null, ItemEvent.AfterSave, true);            

            AddToPollingQueue(item, FeatureCode.Reopen, DistributionEntityTypeEnum.Doc, DistributionEventTypeEnum.Change);


            Log.Debug("Exiting ReopenItem DocIDs: " + docID);

            return item;
        }

        /// <summary>
        /// Adds a rich-text comment to a document and returns a list holding the reloaded item, or
        /// an empty list when the item cannot be loaded.
        /// </summary>
        public List<Item> CommentItem(long accountID, long userID, long docID, string richComment)
        {
            Log.Debug("Entering CommentItem parameters are: accountID: " + accountID + ", userID: " + userID + ", docID: " + docID + ", comment: " + richComment);
            PrincipalInfo.SetThreadSession(userID, accountID);

            // The stored activity gets both a tag-stripped plain description and the original rich
            // text.
            var activityDescription = HtmlHelper.HtmlStripTags(richComment, true);
            GlobalSettings.Logic.StandAloneLogic.AddDocActivity(docID, ActivityTypeEnum.Comment, activityDescription, richComment);

            Item item = GetItem(userID, docID, true, -1, false, null, null, true);

            //unarchive document if recieved comment
            bool isEntityArchived = item != null && item.GetProperty(ItemPropertiesEnum.IsEntityArchived, false);
            // isEntityArchived is false whenever item is null, so item.DocID is only read for a
            // loaded item.
            if (isEntityArchived)
                ArchiveLogic.Modal.MoveToMainDB(item.DocID);
            List<Item> items = new List<Item>();
            // With no item, nothing is queued or distributed and the exit log lists no IDs.
            if (item != null)
            {
                AddToPollingQueue(item, FeatureCode.AddComment, DistributionEntityTypeEnum.Doc, DistributionEventTypeEnum.Change);
                Distribute(item, DistributionEventTypeEnum.Change);
                items.Add(item);
            }
            Log.Debug("Exiting CommentItem DocIDs: " + string.Join(", ", items.Select(x => x.DocID).ToArray()));

            return items;
        }

        /// <summary>
        /// Applies a batch of activity edits and returns the freshly loaded item, or null if it
        /// cannot be loaded. Unlike the other actions it does not set the thread session itself.
        /// </summary>
        public Item UpdateComments(List<ActivityBatchItem> batch, long delegateID, long docID)
        {
            Log.DebugFormat("Entering UpdateComments parameters are: delegateID: {0}, docID: {1}", delegateID, docID);
            var batchItems = new List<ActivityBatchItem>();
            foreach (var b in batch)
            {
                // Each batch entry is rebuilt with the same fields, except that RichDescription is
                // HTML-decoded before storage.
                var desc = HtmlHelper.DecodeHtml(b.RichDescription);
                batchItems.Add(new ActivityBatchItem()
                {
                    Action = b.Action,
                    Description = b.Description,
                    DocID = b.DocID,
                    ActivityID = b.ActivityID,
                    RichDescription = desc,
                });
            }
            GlobalSettings.Logic.StandAloneLogic.ActivityBatchUpdate(batchItems.ToArray());
            //clear cache and get item with database
            SelraNia.Shared.Web.Common.Entities.EntityBaseCache<Item>.RemoveItem(docID);
            Item item = WebModal.Modal.GetItem(delegateID, docID, false, -1, false, null, null, false);
            var error = string.Empty;
            if (item != null)
            {
                AddToPollingQueue(item, FeatureCode.UpdateComment, DistributionEntityTypeEnum.Doc, DistributionEventTypeEnum.Change);
                Distribute(item, DistributionEventTypeEnum.Change);
            }

            Log.Debug("Exiting UpdateComments");

            return item;
        }
        /// <summary>
        /// Copies the given activities as new comments onto each target document and returns the
        /// IDs of target documents that failed. SourceDocID is only logged. An empty result means
        /// every target succeeded.
        /// </summary>
        public List<long> MoveComments(long delegateID, long SourceDocID, List<long> docIDs, List<long> activitiesIDs)
        {
            Log.DebugFormat("Entering MoveComments, delegateID: {0}, SourceDocID:{1}, docIDs:{2}, activitiesIDs:{3}", delegateID, SourceDocID, string.Join(",", docIDs), string.Join(",", activitiesIDs));

            // The current principal's PrincipalID is used as the account for the session bound to
            // delegateID.
            var principal = PrincipalInfo.GetPrincipal(false, false);
            PrincipalInfo.SetThreadSession(delegateID, principal.PrincipalID);

            // Activities are fetched once and reused for every target document.
            var activities = GlobalSettings.Logic.StandAloneLogic.GetActivities(activitiesIDs.ToArray());

            var failedMoveComments = new List<long>();

            foreach (var docID in docIDs)
            {
                // Failures are isolated per document, so the loop goes on to the next target. A
                // document that fails partway may already have some of the comments added.
                try
                {
                    foreach (var activity in activities)
                    {
                        GlobalSettings.Logic.StandAloneLogic.AddDocActivity(docID, ActivityTypeEnum.Comment, activity.Description, activity.RichDescription);
                    }                    

                    Item item = GetItem(delegateID, docID, true, -1, false, null, null, false);

                    if (item != null)
                    {
                        AddToPollingQueue(item, FeatureCode.MoveComment, DistributionEntityTypeEnum.Doc, DistributionEventTypeEnum.Change);
                        Distribute(item, DistributionEventTypeEnum.Change);
                    }

                }
                catch (Exception ex)
                {                    
                    Log.Error("MoveComments failed!! for docID:" +docID+ ", activitiesIDs:"+ string.Join(",", activitiesIDs), ex);
                    failedMoveComments.Add(docID);
                }
            }
            Log.DebugFormat("Exiting MoveComments{0}", failedMoveComments.Count > 0 ? ", FailedDocIDs:" + string.Join(",", failedMoveComments.ToArray()) : "");
            return failedMoveComments;
        }

        /// <summary>
        /// Rejects one document and returns a one-element list with the reloaded item; the comment
        /// is used as both plain and rich text.
        /// </summary>
        public List<Item> RejectItem(long accountID, long userID, long docID, string comment)
        {
            Log.Debug("Entering RejectItem parameters are: accountID: " + accountID + ", userID: " + userID + ", docID: " + docID + ", comment: " + comment);
            PrincipalInfo.SetThreadSession(userID, accountID);

            Doc d = GlobalSettings.Logic.TaskLogic.RejectTask(docID, comment, comment, SendMailEnum.AsSettings);
            Item item = GetItem(userID, docID, true, -1, false, null, null, false);

            AddToPollingQueue(item, FeatureCode.Reject, DistributionEntityTypeEnum.Doc, DistributionEventTypeEnum.Change);

            var items = new List<Item>() { item };

            Log.Debug("Exiting RejectItem DocID: " + item.DocID);

            return items;
        }

        /// <summary>
        /// Freezes the given documents and returns the reloaded items. docIDs must be non-empty,
        /// since docIDs[0] is read for the exit point.
        /// </summary>
        public List<Item> FreezeItems(long accountID, long userID, long[] docIDs, string comment)
        {
            Log.Debug("Entering FreezeItems parameters are: accountID: " + accountID + ", userID: " + userID + ", docIDs: " + string.Join(", ", docIDs.Select(x => x.ToString()).ToArray()) + ", comment: " + comment);
            PrincipalInfo.SetThreadSession(userID, accountID);

            var fieldValues = new List<FieldValue>();
            // The OnFreezeFlow exit point runs only for the first document ID, not for each one.
            RunExitPoint(userID, docIDs[0], ItemEvent.OnFreezeFlow, ref fieldValues);

            TaskComplete[] complete = CreateCompleteParams(CompleteActionEnum.Freeze, comment);
            // A non-empty comment overrides the comment and rich comment on the first completion
            // entry; otherwise it keeps whatever CreateCompleteParams set.
            if (!String.IsNullOrEmpty( comment))
            {
                complete[0].Comment = comment;
                complete[0].RichComment = comment;
            }
            List<Doc> docs = GlobalSettings.Logic.TaskLogic.CompleteTask(docIDs, complete);
            List<Item> itemList = new List<Item>();
            // Iterates the documents returned by CompleteTask, so the result follows that list,
            // not docIDs. Each item is reloaded by EntityID and passed through the AfterSave exit
            // point.
            docs.ToList().ForEach(d =>
            {
                Item item = GetItem(userID, d.EntityID, true, -1, false, null, null, false);

                var subItems = item.SubItems;
                RunExitPoint(ref item, ref subItems, null, ItemEvent.AfterSave, true);

                itemList.Add(item);
            });
            // Only the first item is queued for polling, with a StatusChanged event.
            if (itemList.Count > 0)
            {
                AddToPollingQueue(itemList[0], FeatureCode.Freeze, DistributionEntityTypeEnum.Doc, DistributionEventTypeEnum.StatusChanged);
            }
            Log.Debug("Exiting FreezeItems DocIDs: " + string.Join(", ", itemList.Select(x => x.DocID).ToArray()));
            return itemList;
        }

        /// <summary>
        /// Cancels the given documents and returns the reloaded items. docIDs must be non-empty,
        /// and the OnCancelFlow exit point runs only for docIDs[0].
        /// </summary>
        public List<Item> CancelItems(long accountID, long userID, long[] docIDs, string comment)
        {
            Log.Debug("Entering CancelItems parameters are: accountID: " + accountID + ", userID: " + userID + ", docIDs: " + string.Join(", ", docIDs.Select(x => x.ToString()).ToArray()) + ", comment: " + comment);
            PrincipalInfo.SetThreadSession(userID, accountID);

            var fieldValues = new List<FieldValue>();
            RunExitPoint(userID, docIDs[0], ItemEvent.OnCancelFlow, ref fieldValues);

            TaskComplete[] complete = CreateCompleteParams(CompleteActionEnum.Cancel, comment);
            if (!String.IsNullOrEmpty( comment))
            {
                complete[0].Comment = comment;
                complete[0].RichComment = comment;
            }
            // With several documents the completion array is widened to one entry per ID, each
            // taken from complete[0]. For example, three docIDs give an array of three entries; a
            // single ID keeps the array as created.
            if (docIDs.Length > 1)
            {
                var l = new List<TaskComplete>();
                foreach (var taskID in docIDs)
                {
                    l.Add(complete[0]);
                }
                complete = l.ToArray();
            }
            List<Doc> docs = GlobalSettings.Logic.TaskLogic.CompleteTask(docIDs, complete);
            List<Item> itemList = new List<Item>();
            docs.ToList().ForEach(d =>
            {
                Item item = GetItem(userID, d.EntityID, true, -1, false, null, null, false);

                var subItems = item.SubItems;
                RunExitPoint(ref item, ref subItems, null, ItemEvent.AfterSave, true);

                itemList.Add(item);
            });
            if (itemList.Count > 0)
            {
                AddToPollingQueue(itemList[0], FeatureCode.Cancel, DistributionEntityTypeEnum.Doc, DistributionEventTypeEnum.StatusChanged);
            }

            Log.Debug("Exiting CancelItems DocIDs: " + string.Join(", ", itemList.Select(x => x.DocID).ToArray()));

            return itemList;
        }

        /// <summary>
        /// Moves the given documents to the recycle area and returns them reloaded. External-form
        /// users may only archive their own draft items, and they act as the external principal.
        /// </summary>
        public List<Item> ArchiveItem(long accountID, long userID, long[] docIDs)
        {
            Log.Debug("Entering ArchiveItem parameters are: accountID: " + accountID + ", userID: " + userID + ", docIDs: " + docIDs);

            long externalFormPrincipalID = -1;
            string loginName = PrincipalInfo.ValidateUser();
            var db = GetDB(false);
            // accountID, userID and externalFormPrincipalID are passed by ref and may be replaced
            // here, so the session set next uses the resulting values.
            SetArchiveExternalFormData(ref accountID, ref userID, docIDs, ref externalFormPrincipalID, loginName, db);

            PrincipalInfo.SetThreadSession(userID, accountID);

            GlobalSettings.Logic.TaskLogic.MoveToRecycle(docIDs);

            // externalFormPrincipalID stays -1 unless SetArchiveExternalFormData found a positive
            // external principal; only then are the draft rows removed.
            if (externalFormPrincipalID > 0)
                DeleteExternalDraftItem(docIDs, loginName, db);

            List<Item> itemList = new List<Item>();
            // Items are reloaded in docIDs order, and only the first one is queued for polling.
            docIDs.ToList().ForEach(d =>
            {
                Item item = GetItem(userID, d, true, -1, false, null, null, true);
                itemList.Add(item);
            });
            if (itemList.Count > 0)
            {
                AddToPollingQueue(itemList[0], FeatureCode.Archive, DistributionEntityTypeEnum.Doc, DistributionEventTypeEnum.StatusChanged);
            }
            Log.Debug("Exiting CancelItems DocIDs: " + string.Join(", ", itemList.Select(x => x.DocID).ToArray()));
            return itemList;
        }

        private void DeleteExternalDraftItem(long[] docIDs, string loginName, Database db)
        {         
            var sql = @"delete from ABExternalDraftItems where ID in (select edi.ID from ABExternalDraftItems edi inner join ABDocs d on edi.DocID = d.DocID
where d.Status = 1 and LoginName = @0 and d.DocID IN(" + string.Join(",", docIDs) + "))";
            db.Execute(sql, loginName);
        }

        /// <summary>
        /// Acts only for a non-empty login name with a positive external-form principal. It counts
        /// the distinct given documents that have a Status 1 draft row for this login and throws
        /// LogicException unless every distinct document matches. For example, docIDs {5, 5, 7}
        /// give two distinct IDs; if only doc 5 matches, the count is 1 and the call throws.
        /// </summary>
        private void SetArchiveExternalFormData(ref long accountID, ref long userID, long[] docIDs, ref long externalFormPrincipalID, string loginName, Database db)
        {
            if (!string.IsNullOrEmpty(loginName))
            {
                SetExternalFormData(out externalFormPrincipalID);
                if (externalFormPrincipalID > 0)
                {
                    var sql = @"select Count(distinct d.DocID) from ABExternalDraftItems edi inner join ABDocs d on edi.DocID = d.DocID
where d.Status = 1 and LoginName = @0 and d.DocID IN(" + string.Join(",", docIDs) + ")";
                    int numberOfIdenticDraftItems = db.ExecuteScalar<int>(sql, loginName);
                    if (numberOfIdenticDraftItems == 0 || numberOfIdenticDraftItems < docIDs.Distinct().Count())
                        throw new LogicException(Strings.DeleteExternalDraftItemError, ServerErrorCodes.DeleteExternalDraftItemError);
                    Log.Debug("ArchiveItem - External form Changed principalID to " + externalFormPrincipalID);
                    // After the check, both the account and the user become the external-form
                    // principal.
                    accountID = userID = externalFormPrincipalID;
                }
            }
        }
        /// <summary>
        /// Forwards a document to recipientIds and returns the resulting item. Whether it goes
        /// through ForwardTask or through a direct save depends on the caller's Rights entry.
        /// </summary>
        public Item ForwardItem(long accountID, long userID, long docID, string comment, List<long> recipientIds, bool dispatcherMode = false, bool addUserAsCC = false, bool addUserToFutureRecipients = false)
        {
            Log.DebugFormat("Entering ForwardItem parameters are: accountID: {0}, userID: {1}, docID: {2}, recipientIds: {3}, addUserAsCC: {4}, addUserToFutureRecipients: {5}", accountID, userID, docID, string.Join(", ", recipientIds.Select(x => x.ToString()).ToArray()), addUserAsCC, addUserToFutureRecipients);
            PrincipalInfo.SetThreadSession(userID, accountID);

            Item item = GetItem(userID, docID, true, -1, dispatcherMode, null, null, false);
            List<IDNameItemWithStatus> toItems = new List<IDNameItemWithStatus>();            
            // Each recipient is resolved to a principal for its display name; the resulting list
            // is used as TO when the item is not reloaded or is saved directly.
            foreach (var recipientId in recipientIds)
            {
                var recepient = DashboardModal.Modal.GetPrincipal(recipientId, false, false);
                toItems.Add(new IDNameItemWithStatus()
                {
                    ID = recipientId,
                    Name = recepient.PrincipalName,
                });
            }
            
            if (addUserToFutureRecipients)            
            {
                var user = DashboardModal.Modal.GetPrincipal(userID, false, false);
                // The feature is off unless the server setting holds a positive field ID; the
                // default is -1.
                long futureRecipientsFieldID = SettingsModal.Modal.GetServerSettings("FutureRecipientsFieldID", -1L);
                if (futureRecipientsFieldID > 0)
                {
                    var itemToRecipient = GetItem(userID, docID, false, -1, false, null, null, false);
                    if (itemToRecipient != null)
                    {
                        var fieldWithFutureRecipients = itemToRecipient.FieldsValues.Find(fv => fv.FieldID == futureRecipientsFieldID);
                        if (fieldWithFutureRecipients != null)
                        {
                            var existingFutureRecipients = (fieldWithFutureRecipients.Key == null ? "" : fieldWithFutureRecipients.Key);                            
                            // The stored value is a comma-separated list of user IDs, with empty
                            // parts dropped. Matching is by exact string, so an entry with spaces
                            // would not match userID.
                            var futureRecipientsList = existingFutureRecipients.Split(new string[]{","}, StringSplitOptions.RemoveEmptyEntries).ToList();
                            // The user is prepended only if absent. For example, userID 5 with Key
                            // "8,12" gives "5,8,12", and with a null or empty Key gives "5".
                            if (!futureRecipientsList.Contains(userID.ToString()))
                            {
                                fieldWithFutureRecipients.Key = userID.ToString().Trim() + (!string.IsNullOrEmpty(fieldWithFutureRecipients.Key) ? "," + fieldWithFutureRecipients.Key : ""); // userID is the new recipient to add to the list 
                                var db = GetDB(false);
                                var customField = new ABCustomField()
                                {
                                    DateValue = null,
                                    DocID = docID,
                                    Extra = null,
                                    FieldID = futureRecipientsFieldID,
                                    FloatValue = null,
                                    IntValue = null,
                                    IsManualCalc = false,
                                    PrincipalID = 0,
                                    PropertiesJSON = null,
                                    StringValue = fieldWithFutureRecipients.Key
                                };
                                // The update writes the new list as StringValue, with the other
                                // value columns set to null, false or zero and PrincipalID set to
                                // 0.
                                db.Update(customField);
                            }
                        }
                    }
                }
            }
            // Callers without a Rights entry with AccessRight 1 go through the task-logic forward;
            // the else branch instead saves the recipients onto the item directly.
            if (!item.Rights.Where(x => x.AccessRight == 1).Select(x => x.ID).Contains(userID))
            {
                PrepareDataAndRunExitPointsForForwardIfNeeded(userID, item, toItems, addUserAsCC, dispatcherMode);

                // Mail is always sent for this forward, regardless of the configured settings.
                GlobalSettings.Logic.TaskLogic.ForwardTask(docID, comment, comment, recipientIds.ToArray(), SendMailEnum.Always, addUserAsCC);

                var itemRefresh = GetItem(userID, docID, true, -1, false, null, null, false);
                // If the reload fails, the earlier item is returned with TO set to the resolved
                // recipients.
                if (itemRefresh == null)
                {
                    item.TO = toItems;
                }
                else
                {
                    item = itemRefresh;
                }

                AddToPollingQueue(item, FeatureCode.Forward, DistributionEntityTypeEnum.Doc, DistributionEventTypeEnum.Change);
                Distribute(item, DistributionEventTypeEnum.Change);
            }
            else
            {
                // The comment is recorded as an activity only when non-empty. This branch does not
                // queue a polling entry; it only distributes the saved item.
                if (!string.IsNullOrEmpty(comment))
                {
                    GlobalSettings.Logic.StandAloneLogic.AddDocActivity(docID, ActivityTypeEnum.Comment, comment, comment);
                }

                item.TO = toItems;
                if (addUserAsCC)
                {
                    if (!item.CC.Select(x => x.ID).Contains(userID))
                    {
                        // The CC entry is added with an empty name, and only if the user is not
                        // already in CC.
                        item.CC.Add(new IDNameItem(userID, ""));
                    }
                }
                string error;
                item = SaveItem(userID, item, out error);

                Distribute(item, DistributionEventTypeEnum.Change);
            }

            Log.Debug("Exiting ForwardItem DocID: " + (item != null ? item.DocID.ToString() : "No Item"));
            return item;
        }
    }
}
