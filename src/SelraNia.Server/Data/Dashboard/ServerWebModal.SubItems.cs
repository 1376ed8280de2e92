/*
 * Handles the parent and child links between items, and a group of smaller item operations:
 * creating a new item under a parent, saving reminders and priority, reading and reordering sub
 * items, deleting activities, and adding attachments. The batch link methods check each
 * parent/child pair, add SQL statements to one string, and run it once. They collect distribution
 * events in a collection from ConnectionContext and send them only after the SQL has run. The
 * single-pair methods instead call DocLogic straight away and distribute each item at once. Most
 * edits load an item with GetItem, change it, and save it back through SaveItem.
 */
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Linq;
using SelraNia.Common.API;
using SelraNia.Shared.Web.Common.Entities;
using NPoco;
using System;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Shared.Resources;
using SelraNia.Common.Config;
using SelraNia.Common.Types;
using SelraNia.Common.Helpers;
using SelraNia.Common.ExitPoints;
using SelraNia.Shared.Web.Common.Entities.Templates;
using SelraNia.Server.Logic;
using SelraNia.Common.Validation;
using SelraNia.Shared.Web.Common.Helpers;
using SelraNia.Shared.Web.Common.Entities.Base;
using Messages = SelraNia.Shared.Resources.Messages;
using SelraNia.Common.Logging;

namespace SelraNia.Server.Data.Dashboard
{
    public partial class ServerWebModal
    {
        #region AddToParent

        /// <summary>
        /// Links each valid pair, where both items are non-null and have DocID &gt; 0, and silently
        /// skips the others. Each pair adds an activity statement (except for draft children) and
        /// an AddToParent call to one batch. For example, two pairs where one has a null SubItem
        /// produce a single EXEC line. A null list throws in the log line below, before the try
        /// block.
        /// </summary>
        public void AddToParents(long delegateID, List<AddToParentData> addToParents)
        {
            Log.DebugFormat("Entering AddToParents, data: [{0}]", string.Join(",", addToParents.Select(x => "{ Parent: " + (x.ParentItem != null ? x.ParentItem.DocID.ToString() : "null") + ", Child: " + (x.SubItem != null ? x.SubItem.DocID.ToString() : "null") + ", Distribute: " + x.Distribute.ToString() + " }")));
            try
            {
                // A hard cast, so an InvalidCastException is raised if the configured DocLogic is
                // another type.
                var docLogic = (DocLogic)GlobalSettings.Logic.DocLogic;
                string sql = "";
                // Events added here are held until Distribute() at the end, so receivers are
                // notified only after the batch has run.
                var distributions = ConnectionContext.GetDistributionCollection();
                foreach (var data in addToParents)
                {
                    if (data.ParentItem != null && data.ParentItem.DocID > 0 && data.SubItem != null && data.SubItem.DocID > 0)
                    {
                        // Draft and external-draft children get no activity record; they are still
                        // linked.
                        if (data.SubItem.Status != (int)StatusEnum.Draft && data.SubItem.Status != (int)StatusEnum.ExternalDraft)
                        {
                            // The first flag is false here and true in RemoveFromParents, so it
                            // selects add or remove wording for the activity.
                            sql += GetAddSubitemActivitySQL(delegateID, data.ParentItem, data.SubItem, false, true, true);
                        }
                        // Arguments are delegate, parent, child and 0. Each statement ends with
                        // CRLF so the batch holds separate statements.
                        sql += "EXEC dbo.[AddToParent] " + delegateID + ", " + data.ParentItem.DocID + ", " + data.SubItem.DocID + ", 0\r\n";
                        // This runs at once for each pair, before the batched SQL runs, so it has
                        // already happened if the batch later fails.
                        docLogic.FixNumeratorParentDocIDBookmark(delegateID, data.ParentItem.DocID, data.SubItem.DocID, data.SubItem.Template.ID);
                        if (data.Distribute)
                        {
                            // Dashboard items report their stored status. Other types are mapped
                            // back through GetOriginalStatus by document type before the cast.
                            var parentStatus = (StatusEnum)(data.ParentItem.DocType == (int)DocTypeEnum.Dashboard ? data.ParentItem.Status : GetOriginalStatus(data.ParentItem.DocType, data.ParentItem.Status));
                            distributions.Add(data.ParentItem.DocID, DistributionEventTypeEnum.Modify, parentStatus);
                            var childStatus = (StatusEnum)(data.SubItem.DocType == (int)DocTypeEnum.Dashboard ? data.SubItem.Status : GetOriginalStatus(data.SubItem.DocType, data.SubItem.Status));
                            distributions.Add(data.SubItem.DocID, DistributionEventTypeEnum.Modify, childStatus);
                        }
                    }
                }
                // Avoids a database round trip when no pair passed the checks.
                if (!string.IsNullOrEmpty(sql))
                {
                    var db = GetDB();
                    db.Execute(sql);
                }
                distributions.Distribute();
            }
            catch (Exception ex)
            {
                // The error is logged and rethrown, so the exit debug line is written only on
                // success.
                Log.Error("Error in AddToParents", ex);
                throw ex;
            }
            Log.Debug("Exiting AddToParents");
        }

        /// <summary>
        /// Links one pair through DocLogic.AddToParent and then, unless distribute is false, sends
        /// a Modify event for both items. The logging treats null items as -1, but a null item
        /// still fails at the DocLogic call, and that failure is logged and rethrown.
        /// </summary>
        public void AddToParent(Item parentItem, Item childItem, bool distribute = true)
        {
            try
            {
                Log.DebugFormat("AddToParent started for parentItem: {0}, childItem: {1}, distribute: {2} ", parentItem != null ? parentItem.DocID : -1, childItem != null ? childItem.DocID : -1, distribute);

                var docLogic = GlobalSettings.Logic.DocLogic;
                docLogic.AddToParent(parentItem.DocID, childItem.DocID, true, false);

                if (distribute)
                {
                    Distribute(parentItem, DistributionEventTypeEnum.Modify);
                    Distribute(childItem, DistributionEventTypeEnum.Modify);
                }

                Log.DebugFormat("AddToParent finished");
            }
            catch (Exception ex)
            {
                Log.Error("AddToParent failed for parentItem: " + (parentItem != null ? parentItem.DocID : -1) + ", childItem: " +
                                                                                                                   (childItem != null ? childItem.DocID : -1) + ", distribute: " +
                                                                                                                                                          distribute, ex);
                throw ex;
            }
        }

        /// <summary>
        /// Mirrors AddToParents, with three differences: the activity flag is true,
        /// RemoveFromParent takes only the parent and child IDs, and no numerator bookmark is
        /// adjusted.
        /// </summary>
        public void RemoveFromParents(long delegateID, List<AddToParentData> removeList)
        {
            Log.DebugFormat("Entering RemoveFromParents, data: [{0}]", string.Join(",", removeList.Select(x => "{ Parent: " + (x.ParentItem != null ? x.ParentItem.DocID.ToString() : "null") + ", Child: " + (x.SubItem != null ? x.SubItem.DocID.ToString() : "null") + ", Distribute: " + x.Distribute.ToString() + " }")));
            try
            {
                var docLogic = (DocLogic)GlobalSettings.Logic.DocLogic;
                string sql = "";
                var distributions = ConnectionContext.GetDistributionCollection();
                foreach (var data in removeList)
                {
                    if (data.ParentItem != null && data.ParentItem.DocID > 0 && data.SubItem != null && data.SubItem.DocID > 0)
                    {
                        if (data.SubItem.Status != (int)StatusEnum.Draft && data.SubItem.Status != (int)StatusEnum.ExternalDraft)
                        {
                            sql += GetAddSubitemActivitySQL(delegateID, data.ParentItem, data.SubItem, true, true, true);
                        }
                        sql += "EXEC dbo.[RemoveFromParent] " + data.ParentItem.DocID + ", " + data.SubItem.DocID + "\r\n";

                        if (data.Distribute)
                        {
                            var parentStatus = (StatusEnum)(data.ParentItem.DocType == (int)DocTypeEnum.Dashboard ? data.ParentItem.Status : GetOriginalStatus(data.ParentItem.DocType, data.ParentItem.Status));
                            distributions.Add(data.ParentItem.DocID, DistributionEventTypeEnum.Modify, parentStatus);
                            var childStatus = (StatusEnum)(data.SubItem.DocType == (int)DocTypeEnum.Dashboard ? data.SubItem.Status : GetOriginalStatus(data.SubItem.DocType, data.SubItem.Status));
                            distributions.Add(data.SubItem.DocID, DistributionEventTypeEnum.Modify, childStatus);
                        }
                    }
                }
                if (!string.IsNullOrEmpty(sql))
                {
                    var db = GetDB();
                    db.Execute(sql);
                }
                distributions.Distribute();
            }
            catch (Exception ex)
            {
                Log.Error("Error in RemoveFromParents", ex);
                throw ex;
            }
            Log.Debug("Exiting RemoveFromParents");
        }

        /// <summary>
        /// Has no logging or try block, so failures reach the caller directly. Both items are
        /// always distributed.
        /// </summary>
        public void RemoveFromParent(Item parentItem, Item childItem)
        {
            var docLogic = GlobalSettings.Logic.DocLogic;
            docLogic.RemoveFromParent(parentItem.DocID, childItem.DocID);
            Distribute(parentItem, DistributionEventTypeEnum.Modify);
            Distribute(childItem, DistributionEventTypeEnum.Modify);
        }

        #endregion AddToParent

        #region New Item

        /// <summary>
        /// Builds a new, unsaved Item under a parent, or returns null when GetItem gives no parent
        /// for this principal. The item copies the parent's data, takes the given status, and gets
        /// the parent as its only parent link. TO, From, CreatedBy and Rights are then derived from
        /// the ID strings or from the parent.
        /// </summary>
        public Item CreateNewItem(long delegateID, long parentDocID, long templateID, int status = (int)StatusEnum.Draft, string fromIds = "", string toIds = "")
        {
            Log.Debug("Entering CreateNewItem, delegateID: " + delegateID + ", parentDocID: " + parentDocID + ", templateID: " + templateID + ", status: " + status);

            Item newItem = null;
            var principal = DashboardModal.Modal.GetPrincipal(delegateID);
            var parentItem = GetItem(principal, delegateID, parentDocID, false, -1, false);
            if (parentItem != null)
            {
                var template = TemplateModal.Modal.GetCachedTemplate(delegateID, templateID);

                newItem = new Item(templateID);
                newItem.CopyDataFromItem(parentItem, true);
                newItem.Status = status;
                newItem.ParentItems = new List<ParentItem>() { new ParentItem(parentItem) };
                List<IDNameItemWithStatus> toList = new List<IDNameItemWithStatus>();
                // With no toIds, recipients are copied from the parent with their names and
                // statuses. Otherwise only bare IDs are set.
                if (string.IsNullOrEmpty(toIds))
                {
                    foreach (var parentTO in parentItem.TO)
                    {
                        toList.Add(
                            new IDNameItemWithStatus()
                            {
                                ID = parentTO.ID,
                                Name = parentTO.Name,
                                Status = parentTO.Status
                            }
                        );
                    }
                }
                else
                {
                    // Empty entries and non-numeric parts are dropped. For example, "5,,x,7" gives
                    // recipients 5 and 7.
                    var tosIdsArr = toIds.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var idStr in tosIdsArr)
                    {
                        long id;
                        if (long.TryParse(idStr, out id))
                        {
                            toList.Add(
                                new IDNameItemWithStatus()
                                {
                                    ID = id
                                }
                            );
                        }
                    }
                }
                newItem.TO = toList;
                List<IDNameItem> from = new List<IDNameItem>();
                // Without fromIds the sender defaults to the first recipient. If both are empty,
                // from stays empty and From ends up null.
                if (string.IsNullOrEmpty(fromIds) && newItem.TO.Count > 0)
                {
                    from.Add(
                       new IDNameItem()
                       {
                           ID = newItem.TO[0].ID,
                           Name = newItem.TO[0].Name
                       }
                   );
                }
                else if (!string.IsNullOrEmpty(fromIds))
                {
                    // Parsed like toIds: only IDs, with bad entries skipped.
                    var fromIdsArr = fromIds.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var idStr in fromIdsArr)
                    {
                        long id;
                        if (long.TryParse(idStr, out id))
                        {
                            from.Add(
                                new IDNameItem()
                                {
                                    ID = id
                                }
                            );
                        }
                    }
                }

                // Only the first parsed sender becomes From, but every entry in from still gets
                // Owner rights below.
                newItem.From = from.FirstOrDefault();
                // CreatedBy is the first recipient, or null when there are none.
                newItem.CreatedBy = newItem.TO.Count > 0 ? new IDNameItem()
                {
                    ID = newItem.TO[0].ID,
                    Name = newItem.TO[0].Name
                } : null;
                // Template ID 0 marks an external document. The -1 value is resolved by setting
                // the template ID to 0 after construction.
                if (templateID == 0)
                {
                    newItem.DocType = (int)DocTypeEnum.ExternalDocument;
                }
                else if (templateID == -1)
                {
                    newItem.Template.ID = 0;
                }
                // Senders are added as Owner and then recipients as Read. With the default sender,
                // TO[0] therefore appears twice, once with each right.
                newItem.Rights = new List<IDNameItemWithAccessRight>();
                newItem.Rights.AddRange(
                    from.Select(x => new IDNameItemWithAccessRight(x.ID, x.Name, (int)DocRightEnum.Owner))
                );
                newItem.Rights.AddRange(
                    toList.Select(x => new IDNameItemWithAccessRight(x.ID, x.Name, (int)DocRightEnum.Read))
                );

            }
            Log.Debug("Exiting CreateNewItem");

            return newItem;
        }

        #endregion New Item

        #region LockFields

        /// <summary>
        /// LockItemAtStatus is a comma-separated list of status numbers compared as exact strings.
        /// For example, "3,5" with status 5 gives true. A missing or null template entry gives an
        /// empty string and so false.
        /// </summary>
        private bool IsItemLocked(long templateID, int status, TemplatesFields templatesFields)
        {
            string lockAtStatus = templatesFields.TemplatesDic.ContainsKey(templateID) && templatesFields.TemplatesDic[templateID] != null ?
                                                        templatesFields.TemplatesDic[templateID].LockItemAtStatus : "";
            return !string.IsNullOrEmpty(lockAtStatus) && lockAtStatus.Split(',').ToList().Find(s => s == status.ToString()) != null;
        }

        #endregion LockFields

        #region Reminders

        /// <summary>
        /// Keeps two reminders on the item. One is account-wide, found by CustomFieldId
        /// ReminderAllColumnHeader with user 0. The other belongs to the delegate, found by
        /// CustomFieldId 0 and UserID equal to delegateID. Each is updated if present or added if
        /// not; a null date is stored as given. The item is then saved and the saved copy is
        /// returned.
        /// </summary>
        public Item SaveReminders(long delegateID, long docID, DateTime? reminderMe, DateTime? reminderAll)
        {
            Log.Debug("Entering SaveReminders parameters are: delegateID: " + delegateID + ", docID: " + docID + ", reminderMe: " + reminderMe + ", reminderMe: " + reminderAll);

            Item item = GetItem(delegateID, docID);
            Reminder reminderAllFlag = item.Reminders.FirstOrDefault(x => x.CustomFieldId == (int)CustomFieldTypeEnum.ReminderAllColumnHeader);
            if (reminderAllFlag == null)
            {
                item.Reminders.Add(new Reminder { AccountID = 0, CustomFieldId = (int)CustomFieldTypeEnum.ReminderAllColumnHeader, DocID = docID, ReminderDate = reminderAll, UserID = 0 });
            }
            else
            {
                reminderAllFlag.ReminderDate = reminderAll;
            }
            Reminder reminderForMe = item.Reminders.FirstOrDefault(x => x.CustomFieldId == 0 && x.UserID == delegateID);
            if (reminderForMe == null)
            {
                item.Reminders.Add(new Reminder { AccountID = delegateID, CustomFieldId = 0, DocID = docID, ReminderDate = reminderMe, UserID = delegateID });
            }
            else
            {
                reminderForMe.ReminderDate = reminderMe;
            }
            string er;
            // The error text returned through er is not checked; the result of SaveItem replaces
            // the loaded item.
            item = SaveItem(delegateID, item, out er, null, false, null, true, false, true, null, 0, false, null);

            Log.Debug("Exiting SaveReminders DocID: " + item.DocID);
            return item;
        }

        #endregion Reminders

        #region Priority

        /// <summary>
        /// Loads the item, overwrites Priority, and saves it with the same SaveItem arguments used
        /// for reminders. The saved item is returned.
        /// </summary>
        public Item SetPriority(long delegateID, long docID, int priority)
        {
            Log.Debug("Entering SetPriority parameters are: delegateID: " + delegateID + ", docID: " + docID + ", priority: " + priority);

            Item item = GetItem(delegateID, docID);
            item.Priority = priority;
            string er;
            item = SaveItem(delegateID, item, out er, null, false, null, true, false, true, null, 0, false, null);

            Log.Debug("Exiting SetPriority DocID: " + item.DocID);
            return item;
        }

        #endregion Priority

        #region Sub Items

        /// <summary>
        /// Starts from the sub items already on the passed item. A reload from the database happens
        /// only when the caller is not a delegate (or is one of the user's own delegates) and the
        /// database has child rows. In every other case the passed list is returned unchanged,
        /// which may be null or empty.
        /// </summary>
        public List<Item> GetSubItems(long delegateID, Item item)
        {
            Log.Debug("Entering GetSubItems parameters are: delegateID: " + delegateID + ", parentDocID: " + item.DocID);

            var subItems = item.SubItems;
            if (!DashboardModal.Modal.IsDelegate(delegateID) || DashboardModal.Modal.IsMyDelegate(delegateID))
            {
                var db = GetDB();
                if (HasSubItemsInDB(item.DocID))
                {
                    // The item is loaded again in full to get its sub items; only SubItems is
                    // taken from the result.
                    Item fullItem = GetItemInner(PrincipalInfo.GetPrincipal(false), delegateID, item.DocID, true);
                    subItems = fullItem.SubItems;
                }
            }

            string subItemsDocIDs = subItems != null && subItems.Count > 0 ?
                LogJoinList(subItems.Select(x => x.DocID.ToString())) : "No SubItems or item has no permission";
            Log.Debug("Exiting GetSubItems DocIDs: "
                + subItemsDocIDs);
            return subItems;
        }

        /// <summary>
        /// Counts ABDocChildren rows for the parent. Any error is logged and swallowed, giving
        /// false, so GetSubItems then keeps the sub items it was given.
        /// </summary>
        private bool HasSubItemsInDB(long docID)
        {
            bool res = false;
            Log.DebugFormat("Entering HasSubItemsInDB, docID: {0}", docID);
            try
            {
                var db = GetDB();
                var sql = "SELECT COUNT(ChildID) FROM ABDocChildren WHERE ParentID = " + docID;
                int childrenCount = db.ExecuteScalar<int>(sql);
                res = childrenCount > 0;
            }
            catch (Exception ex)
            {
                Log.Error("Error in HasSubItemsInDB for docID: " + docID, ex);
            }
            Log.DebugFormat("Exiting HasSubItemsInDB, res: {0}", res);

            return res;
        }

        /// <summary>
        /// A child's position in the list becomes its Ordinal. For example, [42, 17] gives child 42
        /// ordinal 0 and child 17 ordinal 1. Children not in the list keep their ordinal. An empty
        /// list issues no SQL.
        /// </summary>
        private void SaveSubItemsSortOrder(long docID, List<long> subItemsSortOrder)
        {
            Log.Debug("Entering SaveSubItemsSortOrder parameters are: docID: " + docID + ", subItemsOrdinal: " + string.Join(",", subItemsSortOrder.Select(s => s.ToString())));

            string sql = "";
            for (int i = 0; i < subItemsSortOrder.Count; i++)
            {
                // The Ordinal <> i condition skips rows that already hold the right value.
                sql += "UPDATE ABDocChildren SET Ordinal = " + i + " WHERE ParentID = " + docID + " AND ChildID = " + subItemsSortOrder[i] + " AND Ordinal <> " + i + "\n";
            }
            if (!string.IsNullOrEmpty(sql))
            {
                var db = GetDB();
                try
                {
                    // All updates succeed or none do. A failure is rolled back and logged, but not
                    // rethrown to the caller.
                    db.BeginTransaction();
                    db.Execute(sql);
                    db.CompleteTransaction();
                }
                catch (Exception ex)
                {
                    db.AbortTransaction();
                    Log.Error("Error Saving sub items sort order", ex);
                }
            }
            Log.Debug("Exiting SaveSubItemsSortOrder");
        }

        #endregion Sub Items

        #region Remove activities

        /// <summary>
        /// Deletes one activity type for one document through the generated statement. The logged
        /// count is the value returned by Execute.
        /// </summary>
        public void RemoveUnwantedActivities(long docID, ActivityTypeEnum activityType)
        {
            Log.Debug("Entering RemoveUnwantedActivities parameters are: docID: " + docID + ", activityType: " + activityType);

            var db = GetDB();
            var sql = SelraNia.Shared.Web.Common.Entities.TopSql.StoredProcedures.SelraNia.DeleteActivityByActivityType(docID, (int)activityType);
            int totalDeleted = db.Execute(sql);

            Log.Debug("Exiting RemoveUnwantedActivities, " + totalDeleted + " activities were deleted");
        }

        /// <summary>
        /// Deletes several activity types for several documents in one statement. Both the document
        /// IDs and the type codes are passed as tab-separated strings.
        /// </summary>
        public void RemoveUnwantedActivities(List<long> docIDs, List<ActivityTypeEnum> activityTypes)
        {
            Log.DebugFormat("Entering RemoveUnwantedActivities parameters are: docIDs: {0}, activityTypes: {1}", string.Join(",", docIDs.ToArray()),
                                                                                                                 string.Join(",", activityTypes.Select(a => a.ToString()).ToArray()));
            int[] activityTypesInts = activityTypes.Select(a => (int)a).ToArray<int>();

            var db = GetDB();
            var sql = SelraNia.Shared.Web.Common.Entities.TopSql.StoredProcedures.SelraNia.DeleteActivitiesByActivityTypes(string.Join<long>("\t", docIDs.ToArray()),
                                                                 string.Join<int>("\t", activityTypes.Select(a => (int)a).ToArray<int>())
                                                                );
            int totalDeleted = db.Execute(sql);

            Log.Debug("Exiting RemoveUnwantedActivities, " + totalDeleted + " activities were deleted");
        }

        #endregion Remove activities

        #region Attachments

        /// <summary>
        /// Every attachment is size-checked before any is stored, so one oversized attachment
        /// rejects the whole list. A null BinaryData counts as zero bytes. Only attachments with a
        /// negative AttachID are inserted, and each receives its new ID. With docID &gt; 0 the
        /// refreshed item is returned and distributed; otherwise a bare Item carries the
        /// attachments.
        /// </summary>
        public Item AddAttachments(long delegateID, long docID, List<Attachment> attachments, string reference = "", long fieldId = 0)
        {
            PrincipalItem principal = PrincipalInfo.GetPrincipal(false);
            Log.Debug("Entering AddAttachments parameters are: principalID: " + principal.PrincipalID + ", delegateID: " + delegateID + ", docID: " + docID);

            foreach (var attach in attachments)
            {
                long attSize = 0;
                if (attach.BinaryData != null)
                {
                    attSize = attach.BinaryData.Length;
                }
                if (attSize > MaximumAttachmentSize())
                {
                    // The message gives the name, the actual size, the limit, and the amount over
                    // the limit.
                    throw new LogicException(
                                string.Format(Messages.Validations.AttachmentSizeLimitExceeded, attach.Name, BytesHelper.FormatBytes(attSize), BytesHelper.FormatBytes(MaximumAttachmentSize()), BytesHelper.FormatBytes(attSize - MaximumAttachmentSize())),
                                ServerErrorCodes.AttachmentSizeTooBig);
                }
            }
            long principalID = principal.PrincipalID;
            long externalPrincipalID;
            // For an external form, the principal and delegate IDs are both replaced by the
            // external principal, and the item is then loaded as external.
            SetExternalFormData(out externalPrincipalID);
            bool isExternalItem = false;
            if (externalPrincipalID > 0)
            {
                Log.Debug("SaveItem - External form Changed principalID to " + externalPrincipalID);
                principalID = delegateID = externalPrincipalID;
                isExternalItem = true;
            }
            // The thread session takes the IDs that may have been replaced, so the attachment
            // inserts below run under them.
            PrincipalInfo.SetThreadSession(delegateID, principalID);

            PublishItem.LoadPlugins();
            var docLogic = (DocLogic)GlobalSettings.Logic.DocLogic;
            foreach (var attach in attachments) // Insert attachments if they were created now but the item is not saved yet
            {
                if (attach.AttachID < 0)
                {
                    // The last flag tells AddAttachment whether the document already exists, that
                    // is, whether docID is positive.
                    attach.AttachID = docLogic.AddAttachment(docID, attach.Name, attach.AttachType, "", attach.BinaryData, attach.DisplayText, docID > 0, reference, fieldId);
                }
            }
            var atts = attachments.Select(x => x.AttachID.ToString());
            // Logged before the item is reloaded, so this line appears even if the reload or
            // distribution fails.
            Log.Debug("Exiting AddAttachments DocID: " + LogJoinList(atts));

            Item res = null;
            if (docID > 0)
            {
                res = GetItem(delegateID, docID, true, -1, isExternalItem, null, false, true);
                // Existing documents get a polling-queue entry for the attachment change and a
                // Modify distribution.
                AddToPollingQueue(res, FeatureCode.Attachments, DistributionEntityTypeEnum.Attachment, DistributionEventTypeEnum.Modify);
                Distribute(res, DistributionEventTypeEnum.Modify);
            }
            else
            {
                // An unsaved item only gets a placeholder that carries the attachments with their
                // newly assigned IDs.
                res = new Item();
                res.DocID = docID;
                res.Attachments = attachments;
            }
            return res;
        }

        #endregion Attachments
    }
}
