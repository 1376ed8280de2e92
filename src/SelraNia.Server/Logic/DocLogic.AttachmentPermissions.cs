/*
 * Updates documents inside one transaction per call and keeps caches, change distribution and
 * attachment permissions in step. Each public update checks the license domain, opens the current
 * ConnectionContext and begins a named transaction. It then reads the documents' prior state from
 * DocCache, writes the changes, and queues Update distribution events that carry each document's
 * old status. After committing it logs feature usage and returns freshly converted client data
 * sets; on failure it unwinds through the context and rethrows, and the context is closed in every
 * case. Attachment permissions are rewritten per attachment by clearing them and then inserting
 * rows, with principal IDs resolved from the data set and groups expanded to their members.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SelraNia.Common.API;
using SelraNia.Common.ClientDataSets;
using SelraNia.Common.Entities;
using SelraNia.Common.Entities.Objects.Appointment;
using SelraNia.Common.Logging;
using SelraNia.Common.Types;
using SelraNia.Server.Data;
using SelraNia.Server.License;
using SelraNia.Shared.Web.Common.Helpers;
using SelraNia.Common.DataSets;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Admin;
using SelraNia.Server.AdminConsole;
using GlobalSettings = SelraNia.Common.Config.GlobalSettings;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using SelraNia.Server.Data.Dashboard;

namespace SelraNia.Server.Logic
{
    public partial class DocLogic : StandAloneLogic, IDocLogic
    {

        /// <summary>
        /// Applies new schedule dates to the given calendar references and returns the reloaded
        /// documents; each item's ID is a document ID and its CalendarReference picks the schedule
        /// entry to change.
        /// </summary>
        public CDocDataSet[] UpdateDocsScheduling(long accountID, CalendarReferenceItem[] data)
        {
            ServerLicense.CheckLicenseDomain(true);

            using (ConnectionContext ctx = ConnectionContext.Current)
            {
                try
                {
                    ctx.Open();
                    ctx.BeginTransaction("UpdateDocsScheduling");

                    long[] ids = Array.ConvertAll<CalendarReferenceItem, long>(data, x => x.ID);
                    // Old documents are read before any write so that their prior Status can go
                    // into the distribution events after the update.
                    List<Doc> oldDocs = DocCache.GetDocs(ids);

                    foreach (CalendarReferenceItem d in data)
                    {
                        // Incoming times are local, and subtracting CurrentUtcOffset stores UTC:
                        // 10:00 with a +02:00 offset is saved as 08:00. DateTime.MinValue is
                        // passed through unchanged as the no-date value, since subtracting from it
                        // would throw.
                        DocCommands.UpdateScheduleDate(d.CalendarReference, d.ScheduledTo != DateTime.MinValue ? d.ScheduledTo.Subtract(SelraNia.Common.Entities.Entity.CurrentUtcOffset) : d.ScheduledTo);
                        DocCommands.UpdateDetailsTimestamp(d.ID);
                        // Evicts the document's account cache entry so later reads don't see the
                        // pre-update state.
                        DocCache.Wrapper.AccountCache.Remove(d.ID);
                    }

                    DistributionCollection distribution = ConnectionContext.GetDistributionCollection();
                    foreach (CalendarReferenceItem acr in data)
                    {
                        Doc oldDoc = oldDocs.Find(d => d.EntityID == acr.ID);
                        distribution.Add(acr.ID, DistributionEventTypeEnum.Update, oldDoc.Status);
                    }

                    ctx.Commit();
                    // Feature usage is logged only after the commit succeeded, with the whole
                    // request serialized as JSON.
                    FeatureLogic.Instance.LogFeatureUsage(FeatureCode.BULK_CHANGE_DOC_RECURRENCE, accountID, JSONHelper.ToJSON(data));

                    // Reads the documents again after the commit so the client receives the stored
                    // values, including the new timestamps.
                    return DataUtil.ConvertToClientDocDataSet(DocCache.GetDocs(ids));

                }
                catch (Exception ex)
                {
                    // HandleExceptionWithinContext deals with the open transaction, then the
                    // original exception is rethrown with its stack intact.
                    HandleExceptionWithinContext(ctx, ex);
                    throw;
                }
                finally
                {
                    ctx.Close();
                }
            }


        }

        /// <summary>
        /// Entry point for client edits. SetAffectedFields may replace the cds array, which is
        /// passed by ref, and returns the attachment items to save. The transactional overload runs
        /// with rollbackOnError true, and SaveItems runs only when that overload did not throw.
        /// </summary>
        public CDocDataSet[] UpdateDocs(long accountID, CDocDataSet[] cds)
        {
            var attachmentToUpdate = SetAffectedFields(accountID, ref cds);

            var result = UpdateDocs(accountID, cds, true);
            // Items are tied to the first data set's primary document, or to -1 when the array is
            // empty.
            SaveItems(accountID, attachmentToUpdate, cds.Length > 0 ? cds[0].PrimaryDoc.DocID : -1);
            return result;

        }

        /// <summary>
        /// Maps a permission row's principal ID: a positive ID is returned as is, 0 becomes null,
        /// and a negative ID is matched against cDoc.Users and resolved by that row's email. For
        /// example, -3 with a Users row whose email belongs to principal 812 gives 812, and a
        /// negative ID with no matching row gives 0.
        /// </summary>
        private long? GetAttachmentPrincipalID(long principalID, CDocDataSet cDoc)
        {
            if (principalID > 0)
            {
                return principalID;
            }
            else if (principalID == 0)
            {
                return null;
            }
            foreach (CDocDataSet.UsersRow row in cDoc.Users)
            {
                if (row.PrincipalID == principalID)
                {
                    var email = row.Email;
                    var pr = GlobalSettings.Logic.PrincipalLogic.PrincipalByEmail(email, false);
                    return pr.EntityID;
                }
            }
            return 0;
        }

        private void UpdateAttachmentsPermissions(CDocDataSet cDoc)
        {
            // Groups permission rows by attachment: (A1, read, 5), (A1, write, -2) and (A2, read,
            // 0) become A1 with two entries and A2 with one entry whose principal is null. Missing
            // permissions give an empty map.
            Dictionary<long, List<ABAttachentPermission>> rows = cDoc?.AttachmentPermissions != null
                ? cDoc.AttachmentPermissions.GroupBy(r => r.AttachID)
                .ToDictionary(g => g.Key, g => g.Select(a => new ABAttachentPermission
                {
                    AttachID = a.AttachID,
                    PermissionType = a.PermissionType,
                    PrincipalID = GetAttachmentPrincipalID(a.PrincipalID, cDoc)
                }).ToList()): new Dictionary<long, List<ABAttachentPermission>>();


            var attachments = cDoc.Attachments;
            foreach (CDocDataSet.AttachmentsRow row in attachments)
            {
                // Every attachment row is cleared, deleted ones included, so an attachment with no
                // entries in the map ends with no stored permissions.
                ClearAttachmentPermissions(row.AttachID);
                // Deleted rows get nothing written back.
                if (row.RowState != System.Data.DataRowState.Deleted && rows.ContainsKey(row.AttachID))
                {
                    UpdateAttachmentPermissionsInner(row.AttachID, rows[row.AttachID]);
                }
            }
        }

        /// <summary>
        /// Deletes all stored permissions of one attachment. Failures are logged and swallowed, so
        /// the caller carries on with the next attachment.
        /// </summary>
        public static void ClearAttachmentPermissions(long attachID)
        {
            Log.ServerLog.DebugFormat("Clearing attachment's permissions on attach ID {0}", attachID);
            try
            {
                DocCommands.DeleteOldAttachmentPermission(attachID);
            }
            catch (Exception ex)
            {
                Log.ServerLog.Error("Failed clearing attachment's permissions on attach ID " + attachID, ex);
            }
        }

        /// <summary>
        /// Writes the given permission rows; a null or empty list writes nothing.
        /// </summary>
        public static void UpdateAttachmentPermissionsInner(long attachID, List<ABAttachentPermission> attachmentPermissions)
        {
            Log.ServerLog.DebugFormat("UpdateAttachmentPermissionsInner on attach ID {0} with permissions count {1}",
                attachID, attachmentPermissions != null ? attachmentPermissions.Count : 0);
            if (attachmentPermissions != null && attachmentPermissions.Count > 0)
            {
                try
                {
                    foreach (ABAttachentPermission row in attachmentPermissions)
                    {
                        // Only positive IDs are looked up as possible groups; null or zero IDs
                        // skip the lookup and are written unchanged below.
                        if (row.PrincipalID.HasValue && row.PrincipalID.Value > 0)
                        {
                            FullPrincipal group = AdminModal.UsersLogic.GetFullPrincipal(row.PrincipalID.Value, false, -1L);
                            if (group != null && group.IsGroup)
                            {
                                // A group is expanded into one row per member with the same
                                // permission type, and the continue below skips storing the
                                // group's own ID.
                                group.Members = DashboardModal.Modal.GetGroupMembers(group.PrincipalID, true);
                                foreach (Members member in group.Members)
                                {
                                    DocCommands.UpdateAttachmentPermission(row.AttachID, row.PermissionType, member.ID);
                                }

                                continue;
                            }
                        }
                        // Reached for users, non-group principals and null or zero IDs. It uses
                        // the row's own AttachID, not the attachID parameter.
                        DocCommands.UpdateAttachmentPermission(row.AttachID, row.PermissionType, row.PrincipalID);
                    }
                }
                catch (Exception ex)
                {
                    // An exception stops the remaining rows but is not rethrown, so rows already
                    // written stay and the caller is not told.
                    Log.ServerLog.Error("Failed UpdateAttachmentPermissionsInner " + attachID, ex);
                }
            }
        }

        /// <summary>
        /// Transactional core of the document update; rollbackOnError selects how a failure is
        /// unwound.
        /// </summary>
        public CDocDataSet[] UpdateDocs(long accountID, CDocDataSet[] cds, bool rollbackOnError)
        {
            ServerLicense.CheckLicenseDomain(true);

            using (ConnectionContext ctx = ConnectionContext.Current)
            {
                try
                {
                    ctx.Open();
                    ctx.BeginTransaction("UpdateDocs");

                    // Each data set identifies its document by its first Docs row.
                    long[] ids = Array.ConvertAll<CDocDataSet, long>(cds, x => x.Docs[0].DocID);
                    bool hasResolvedDocsIDs = false;
                    foreach (long nr in ids)
                    {
                        // A single negative DocID switches the whole batch to looking up old
                        // documents by Reference instead of by ID.
                        if (nr < 0)
                        {
                            hasResolvedDocsIDs = true;
                            break;
                        }
                    }

                    List<Doc> oldDocs;
                    if (hasResolvedDocsIDs)
                    {
                        string[] inReferences = Array.ConvertAll<CDocDataSet, string>(cds, x => x.Docs[0].Reference);
                        EntityIDDataSet eIDs = DocIDsByReferences(inReferences);
                        oldDocs = DocCache.GetDocs(eIDs);
                    }
                    else
                    {
                        oldDocs = DocCache.GetDocs(ids);
                    }

                    // The overload taking only the data sets performs the writes and returns the
                    // documents in their updated form.
                    List<Doc> newDocs = UpdateDocs(cds);

                    DistributionCollection distribution = ConnectionContext.GetDistributionCollection();
                    foreach (Doc newDoc in newDocs)
                    {
                        Doc oldDoc = oldDocs.Find(x => x.EntityID == newDoc.EntityID);

                        // An Update event is queued only when the write advanced the timestamp,
                        // and it carries the old status.
                        if (newDoc.Timestamp > oldDoc.Timestamp)
                        {
                            distribution.Add(newDoc.EntityID, DistributionEventTypeEnum.Update, oldDoc.Status);
                        }

                        // A subject change evicts the cache entries of the document's parent
                        // documents.
                        if (!newDoc.Subject.Equals(oldDoc.Subject))
                        {
                            DocCache.Wrapper.AccountCache.Remove(newDoc.ParentDocIDs);
                        }

                        // A document that was finalized and is no longer finalized, while sitting
                        // in the recycle folder both before and after, is restored from recycle.
                        if (oldDoc.IsFinalized && !newDoc.IsFinalized && oldDoc.IsInRecycleFolder && newDoc.IsInRecycleFolder)
                        {
                            RestoreFromRecycle(new long[] { newDoc.EntityID });
                        }
                    }

                    ctx.Commit();
                    foreach (Doc newDoc in newDocs)
                    {
                        FeatureLogic.Instance.LogFeatureUsage(FeatureCode.EDIT_DOCUMENT_USING_API, newDoc.EntityID, JSONHelper.ToJSON(newDoc.Data));
                    }

                    return DataUtil.ConvertToClientDocDataSet(newDocs);
                }
                catch (Exception ex)
                {
                    // With rollbackOnError false the shared handler is skipped and only an open
                    // transaction is ended through FinishTransaction(false). The exception is
                    // rethrown either way.
                    if (rollbackOnError)
                    {
                        HandleExceptionWithinContext(ctx, ex);
                    }
                    else
                    {
                        if (ctx.InTransaction)
                        {
                            ctx.FinishTransaction(false);
                        }
                    }
                    throw;
                }
                finally
                {
                    ctx.Close();
                }
            }
        }
    }
}
