/*
 * Handles setting a doc's user properties, removing users from a doc, and adding, updating,
 * deleting, copying and reading attachments. Most operations take the calling account from the
 * thread session, check the doc or attachment and the caller's rights, write through DocCommands
 * and then refresh DocCache or AttachmentCache so later reads see the change. File attachments
 * pass an extension white list, may be compressed, and are hashed with SHA-256 when the security
 * setting asks for it. Reads recompute that hash to detect altered data. When a change alters a
 * doc's status, its parents get an activity and are redistributed.
 */
#region Usings
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;
using System.Xml.XPath;
using System.Xml.Xsl;
using SelraNia.Common;
using SelraNia.Common.API;
using SelraNia.Common.Config;
using SelraNia.Common.Entities;
using Activity = SelraNia.Common.Entities.Activity;
using SelraNia.Common.Logging;
using SelraNia.Common.Types;
using SelraNia.Common.Utilities;
using SelraNia.Common.Utilities.Compressors;
using SelraNia.Server.Calculations;
using SelraNia.Server.Data;
using SelraNia.Server.Data.Dashboard;
using ICSharpCode.SharpZipLib.Zip;
using Aspose.Words;
using Aspose.Words.Drawing;

using Aspose.Words.Reporting;
using Aspose.Words.Saving;
#endregion

namespace SelraNia.Server.Logic
{
    public partial class DocLogic: StandAloneLogic, IDocLogic
    {
        #region SetUserProperty/SetUserProperties
                /// <summary>
                /// Sets the caller-supplied property collection on a doc for one principal and
                /// returns the doc as read from DocCache after the write. A before-event can veto
                /// the call, and an after-event and an entity-updated notification follow a
                /// successful write.
                /// </summary>
                public Doc SetUserProperties(long docID, long principalID, SettingsCollection properties)
        {
            CommonSessionInfo session = CommonSessionInfo.GetThreadSession();
            // Wrapping the log with the session text ties every entry written inside this block to
            // the calling session.
            using (Log.GetLog().AddWrapperText(session.ToString()))
            {
                try
                {
                    #region BeforeSetUserProperties
                    // Subscribers get the raw arguments and can cancel. Their message is formatted
                    // into a LogicException with CancelByLogic, so nothing is written.
                    if (OnBeforeSetUserProperties != null)
                    {
                        BeforeSetUserPropertiesEventArgs args = new BeforeSetUserPropertiesEventArgs(docID, principalID, properties);
                        OnBeforeSetUserProperties(this, args);
                        if (args.Cancel)
                            throw new LogicException(string.Format(SelraNia.Shared.Resources.Messages.Errors.ErrorCancelByLogic, args.Message), ServerErrorCodes.CancelByLogic);
                    }
                    #endregion

                    Doc item = GetValidEntity(docID);

                    // The principal may act if it created the doc, is its From principal, or holds
                    // the Update or Admin right. Any one of these is enough; otherwise the call
                    // fails with NoPermission.
                    if (item.CreatedBy != principalID && item.From != principalID &&
                        !item.HasRight(principalID, DocRightsEnum.Update) &&
                                !item.HasRight(principalID, DocRightsEnum.Admin))
                        throw new LogicException(SelraNia.Shared.Resources.Messages.Errors.ErrorDocNoPermissionSetUserProperty, ServerErrorCodes.NoPermission);

                    // A null collection is replaced by an empty one, so DocCommands never receives
                    // null here.
                    DocCommands.SetUserProperties(docID, properties ?? new SettingsCollection(), principalID);

                    // The doc is read again after the write. That instance, not item, goes to
                    // handlers and to the caller.
                    Doc res = DocCache.GetDoc(docID, true);

                    #region AfterSetUserProperties
                    if (OnAfterSetUserProperties != null)
                        OnAfterSetUserProperties(this, new AfterSetUserPropertiesEventArgs(res));
                    #endregion
                    RaiseEntityUpdated(res);
                    return res;
                }
                catch (LogicException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    Log.GetLog().Error("SetUserProperties failed\ndocID: " + docID + ",\tprincipalID: " + principalID + ",\tproperties: " + properties, ex);
                    throw;
                }
            }
        }

        public Doc SetUserProperty(long docID, long principalID, string propertiesSection, string propertiesKey, string propertiesValue)
        {
            return null;
        }
        #endregion

        /// <summary>
        /// Removes the given users from one role on a doc. It checks the before-event, user
        /// existence and a per-doc-type permission rule. It then records a RemoveUsers activity
        /// listing the role's user names before and after the removal, deletes through DocCommands
        /// and returns the refreshed doc.
        /// </summary>
        public Doc RemoveUsers(long docID, long[] users, DocRightsEnum role, bool addActivity = true)
        {
            CommonSessionInfo session = CommonSessionInfo.GetThreadSession();
            using (Log.GetLog().AddWrapperText(session.ToString()))
            {

                try
                {
                    #region ON_BEFORE Event
                    if (OnBeforeRemoveUsers != null)
                    {
                        BeforeRemoveUsersEventArgs args = new BeforeRemoveUsersEventArgs(docID, users, role);
                        OnBeforeRemoveUsers(this, args);
                        if (args.Cancel)
                            throw new LogicException(
                                string.Format(SelraNia.Shared.Resources.Messages.Errors.ErrorCancelByLogic, args.Message), ServerErrorCodes.CancelByLogic);
                    }
                    #endregion

                    Doc item = GetValidEntity(docID);

                    item.ParentDocs.TrimExcess();
                    // CheckUserExist returns the users it cannot find as a string. Anything other
                    // than "" aborts with NoUsersFound, and that text is inserted into the
                    // message.
                    string notExists = CheckUserExist(users);
                    if (!notExists.Equals(""))
                        throw new
                            LogicException(string.Format(SelraNia.Shared.Resources.Messages.Errors.ErrorUserNotExist, notExists), ServerErrorCodes.NoUsersFound);

                    // The permission rule depends on DocType. CC docs defer to CanModifyCC for the
                    // session account. Free docs block non-owners while Frozen, and block
                    // non-owner admins unless bit 256 of Flags is set. All other types block
                    // non-owners holding Update or Admin unless bit 8 of Flags is set.
                    if (item.DocType == DocTypeEnum.CC)
                    {
                        if (!CanModifyCC(docID, session.AccountID))
                            throw new LogicException(SelraNia.Shared.Resources.Messages.Errors.ErrorDocNoPermissionRemoveUser, ServerErrorCodes.NoPermission);
                    }
                    else
                        if (item.DocType == DocTypeEnum.Free)
                    {
                        if (!item.IsOwner && item.Status == StatusEnum.Frozen)
                            throw new LogicException(SelraNia.Shared.Resources.Messages.Errors.ErrorDocNoPermissionUpdate, ServerErrorCodes.NoPermission);

                        // Example: Flags = 264 (256 + 8) has bit 256 set, so a non-owner admin
                        // passes. With Flags = 8 the same caller is rejected.
                        if (item.HasRight(session.AccountID, DocRightsEnum.Admin) && ((int)item.Flags & 256) == 0 && !item.IsOwner)
                            throw new LogicException(SelraNia.Shared.Resources.Messages.Errors.ErrorDocNoPermissionUpdate, ServerErrorCodes.NoPermission);
                    }
                    else
                    {
                        // A non-owner with neither Update nor Admin skips this check entirely.
                        // Only those two rights are gated by bit 8.
                        if (!item.IsOwner && (item.HasRight(session.AccountID, DocRightsEnum.Update) || item.HasRight(session.AccountID, DocRightsEnum.Admin)))
                        {
                            if (((int)item.Flags & 8) == 0)
                                throw new LogicException(SelraNia.Shared.Resources.Messages.Errors.ErrorDocNoPermissionUpdate, ServerErrorCodes.NoPermission);
                        }
                        
                    }

                    // These three strings feed the activity details: a category label, the role's
                    // current user names, and the names left after removal. For a role other than
                    // the four handled below, all three stay empty.
                    String fromUserIDList = "", activityBuilderCategory = "", toUsersExceptSelectedUsers = "";
                    if (role == DocRightsEnum.Admin)
                    {
                        activityBuilderCategory = "CC_RECIPIENTS";
                        fromUserIDList = GetUserNameList(item.DocUsers(DocRightsEnum.Admin));
                        toUsersExceptSelectedUsers = GetUserNameAfterRemove(users, item.DocUsers(DocRightsEnum.Admin));

                    }
                    if (role == DocRightsEnum.Update)
                    {
                        activityBuilderCategory = "TO_RECIPIENTS";
                        fromUserIDList = GetUserNameList(item.DocUsers(DocRightsEnum.Update));
                        toUsersExceptSelectedUsers = GetUserNameAfterRemove(users, item.DocUsers(DocRightsEnum.Update));

                    }//meeting participants remove
                    if (role == DocRightsEnum.MeetingParticipant)
                    {
                        activityBuilderCategory = "MEETING_PARTICIPANT";
                        fromUserIDList = GetUserNameList(item.DocUsers(DocRightsEnum.MeetingParticipant));
                        toUsersExceptSelectedUsers = GetUserNameAfterRemove(users, item.DocUsers(DocRightsEnum.MeetingParticipant));
                    }
                    if (role == DocRightsEnum.MeetingAbsent)
                    {
                        activityBuilderCategory = "MEETING_ABSENT";
                        fromUserIDList = GetUserNameList(item.DocUsers(DocRightsEnum.MeetingAbsent));
                        toUsersExceptSelectedUsers = GetUserNameAfterRemove(users, item.DocUsers(DocRightsEnum.MeetingAbsent));
                    }
                    long customInstanceID = 0;
                    // The details XML is built before DocCommands removes anything, so the "from"
                    // list reflects the users as they were.
                    string detailsXml = Activity.CreateParamsXML(session.AccountID, ActivityTypeEnum.RemoveUsers, activityBuilderCategory, fromUserIDList, toUsersExceptSelectedUsers);
                    DocCommands.RemoveDocUsers(docID, session.AccountID, users, role, detailsXml, session.UserID, addActivity, out customInstanceID);

                    Doc res = DocCache.GetDoc(docID, true);

                    // Parents are updated only when an activity was requested and the removal
                    // changed the doc's status. They are passed the pre-removal item, not res.
                    if (addActivity && res.Status != item.Status)
                    {
                        // update doc parents
                        AddParentActivity(item);

                        DistributeParents(ConnectionContext.GetDistributionCollection(), item);
                    }

                    #region AfterRemoveUsers
                    if (OnAfterRemoveUsers != null)
                        OnAfterRemoveUsers(this, new AfterRemoveUsersEventArgs(res));
                    #endregion
                    
                    RaiseEntityUpdated(res);
                    return res;
                }
                catch (LogicException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    // Only the user IDs are logged here; docID and role are not part of the
                    // message.
                    Log.GetLog().Error("Remove Users failed\n\tdetails: "
                        + users.ArrayToString(), ex);
                    throw;
                }
            }
        }



        #region  SetDocDirty

        /// <summary>
        /// The error flag on Obsolete makes any call to this method a compile-time error. The body
        /// is kept but cannot be reached from compiled callers.
        /// </summary>
        [Obsolete("SetDocDirty method is depricated.", true)]
        public void SetDocDirty(long docID)
        {
            CommonSessionInfo session = CommonSessionInfo.GetThreadSession();
            using (Log.GetLog().AddWrapperText(session.ToString()))
            {
                try
                {
                    Doc item = GetValidEntity(docID);
                    if(!item.IsOwner && !item.HasRight(session.AccountID, DocRightsEnum.Update) && !item.HasRight(session.AccountID, DocRightsEnum.Admin))
                        throw new LogicException(SelraNia.Shared.Resources.Messages.Errors.ErrorDocNoPermissionUpdate, ServerErrorCodes.NoPermission);

                    DocCommands.DocSetDirty(docID, session.UserID);
                }
                catch (LogicException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    Log.GetLog().Error("SetDirty failed\n\tdetails: " + docID, ex);
                    throw;
                }
            }
        }

        #endregion

        #region Attachments hashing

        private bool HashAttachmentRequired()
        {
            // Reads HashAttachment from the SelraNia.Security server settings. When the key is
            // absent, hashing is on (default true).
            return GlobalSettings.ServerSettings["SelraNia.Security"].AsBool("HashAttachment", true);
        }

		/// <summary>
		/// Hashes the whole array with SHA-256, giving a 32-byte digest. Being static, it is shared
		/// by the add, update and read paths below.
		/// </summary>
		public static byte[] GetAttachmentHash(byte[] data)
		{
			return new SHA256Managed().ComputeHash(data);
		}

        #endregion Attachments hashing

        #region Attachments

        

        public void DeleteAttachment(long attachID)
        {
            // Plain deletion always records an activity.
            DeleteAttachment(attachID, true);
        }

        /// <summary>
        /// Deletes one attachment. A lock on it must first be cleared by an authorised caller.
        /// Deletion goes through DocCommands, and the doc's details timestamp is bumped for
        /// non-local attachments. The attachment is then evicted from the account cache.
        /// </summary>
        public void DeleteAttachment(long attachID, bool addActivity)
        {
            Attachment attachment = AttachmentCache.GetAttachment(attachID);
            CommonSessionInfo session = CommonSessionInfo.GetThreadSession();
            Doc item = null;
            long customInstanceID;

            // An ID that the cache cannot resolve fails with GeneralError before any lock or doc
            // is touched.
            if (attachment == null)
                throw new LogicException("Failed retrieving attachment " + attachID,
                    ServerErrorCodes.GeneralError);

            // Attachments with DocID 0 or less have no owning doc, so item stays null and the
            // doc-related steps below are skipped.
            if (attachment.DocID > 0)
            {
                item = DocCache.GetDoc(attachment.DocID);
                item.ParentDocs.TrimExcess();
            }
            
            NPoco.Database db = BaseModal.GetStaticDB();

            // Only the first lock row is considered.
            List<Shared.Web.Common.Entities.TopSql.ABAttachmentLock> attachLockRow = db.FetchWhere<Shared.Web.Common.Entities.TopSql.ABAttachmentLock>(at => at.AttachID == attachID);
            if (attachLockRow.Count > 0)
            {
                Shared.Web.Common.Entities.TopSql.ABAttachmentLock attachmentLockObj = attachLockRow[0];
                var principal = DashboardModal.Modal.GetPrincipal(session.UserID, false, false);
                // The lock can be cleared by its holder (same user and same delegate account), by
                // a doc owner, by a principal with RoleID 1, or by a process manager of the doc.
                // The lock row is deleted before the attachment; any other caller gets
                // NoPermission and nothing is removed.
                if ((session.UserID == attachmentLockObj.PrincipalID && session.AccountID == attachmentLockObj.DelegateID) ||
                   (item != null && item.HasRight(session.AccountID, DocRightsEnum.Owner)) || principal.RoleID == 1 ||
                        DashboardModal.Modal.IsProcessManagerByDocID(principal, attachment.DocID))
                {
                    db.Execute("DELETE FROM ABAttachmentLocks WHERE AttachID = @0", attachmentLockObj.AttachID);
                }
                else
                {
                    throw new LogicException(SelraNia.Server.Common.Resources.Strings.DeleteLockedAttachment, ServerErrorCodes.NoPermission);
                }
            }
            string detailsXml;
            // XBRL attachments are named in the activity by DisplayText; every other type uses
            // Name.
            if(attachment.AttachType == AttachmentTypeEnum.XBRL)
                detailsXml = Activity.CreateParamsXML(session.AccountID, ActivityTypeEnum.DeleteAttachment, attachment.DisplayText, (int)attachment.AttachType, attachment.EntityID);
            else detailsXml = Activity.CreateParamsXML(session.AccountID, ActivityTypeEnum.DeleteAttachment, attachment.Name, (int)attachment.AttachType, attachment.EntityID);

            DocCommands.DeleteAttachment(attachment.DocID, attachment.EntityID, session.AccountID, session.UserID,
                detailsXml, out customInstanceID, addActivity);
            // The details timestamp moves only when an activity is recorded and the attachment
            // type's context is not Local.
            if(addActivity)
            {
                AttachmentContextEnum context = AttachmentInfo.GetContext(attachment.AttachType);
                if(context != AttachmentContextEnum.Local)
                    DocCommands.UpdateDetailsTimestamp(attachment.DocID);
            }
                      
            if (attachment.DocID > 0)
            {
                Doc res = DocCache.GetDoc(attachment.DocID, true);

                // item is non-null here because it was loaded under the same DocID > 0 condition.
                if (res.Status != item.Status)
                {
                    // update doc parents
                    AddParentActivity(item);

                    DistributeParents(ConnectionContext.GetDistributionCollection(), item);
                }
            }
            // Evicting the ID keeps later AttachmentCache lookups from serving the deleted
            // attachment.
            AttachmentCache.Wrapper.AccountCache.Remove(new long[] { attachID });
        }

        public void CopyAttachments(long delegateID, long sourceID, long targetID)
        {
            CommonSessionInfo session = CommonSessionInfo.GetThreadSession();

            // Passes straight through to DocCommands with the session's account and the given
            // delegate.
            DocCommands.CopyAttachments(session.AccountID, delegateID, sourceID, targetID);
        }

        /// <summary>
        /// Stores a new attachment and returns its ID. When docID &gt; 0, reference is replaced by
        /// the doc's own Reference, whatever the caller passed.
        /// </summary>
        public long AddAttachment(long docID, string fullFileName, AttachmentTypeEnum attachType,
                                  string notes, byte[] data, string displayText, bool addActivity, string reference = "", long fieldId=0)
        {            
            CommonSessionInfo session = CommonSessionInfo.GetThreadSession();
            Doc item = null;
            if (docID > 0)
            {
                item = GetValidEntity(docID);
                // A doc in the recycle folder is moved back to the main database before anything
                // is attached to it.
                if (item.IsInRecycleFolder)
                    SelraNia.Server.Archive.ArchiveLogic.Modal.MoveToMainDB(docID);
                item.ParentDocs.TrimExcess();
                reference = item.Reference;
                if (!item.CanAddAttachments)
                    throw new LogicException("User " + session.AccountID +
                                             " has no permission to add an attachment to doc " + docID,
                                             ServerErrorCodes.NoPermission);
            }

            // The extension white list applies only to File and Unspecified attachments; other
            // types skip it.
            if (attachType == AttachmentTypeEnum.File || attachType == AttachmentTypeEnum.Unspecified)
            {

                // Example: a setting of " PDF, docx ,," loses its spaces and is lowercased to
                // "pdf,docx,,". Splitting with RemoveEmptyEntries then yields ["pdf", "docx"]. An
                // unset value gives an empty list, which rejects every extension unless the name
                // is exempt.
                string collfind = GlobalSettings.ServerSettings["SelraNia.Server"].AsString("AttachmentsWhiteList", "").Replace(" ", "").ToLower();


                List<string> coll = collfind.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries).ToList();
                // A "*" entry disables the extension check.
                if (!coll.Contains("*"))
                {
                    // The last dot-separated piece is taken as the extension. Example:
                    // "report.final.DOCX" gives "DOCX", compared as "docx". A dotless "readme" is
                    // compared as "readme" itself. "." splits into nothing, so the check is
                    // skipped.
                    List<string> fileend = fullFileName.Split(new string[] { "." }, StringSplitOptions.RemoveEmptyEntries).ToList();

                    if (fileend != null && fileend.Count > 0)
                    {
                        string lastFile = fileend[fileend.Count - 1];
                        if (!coll.Contains(lastFile.ToLower()))
                        {
                            // A file named exactly as the DuplicateSuspects caption in en-US or
                            // he-IL is exempt from the white list.
                            if (fullFileName != SelraNia.Shared.Resources.Captions.ResourceManager.GetString("DuplicateSuspects", new CultureInfo("en-US")) &&
                                fullFileName != SelraNia.Shared.Resources.Captions.ResourceManager.GetString("DuplicateSuspects", new CultureInfo("he-IL")))
                                throw new LogicException("The Attachment " + fullFileName + " was not added to the item because it is not in the white list", ServerErrorCodes.AttachmentExtentionNotWhiteList);
                        }
                    }
                }
                
            }

            byte[] attachHash = null;

            Stopwatch sw = new Stopwatch();
            // Compression and hashing apply only to File and Unspecified data. Other types are
            // stored with a null hash.
            if (attachType == AttachmentTypeEnum.File || attachType == AttachmentTypeEnum.Unspecified)
            {
                if (GlobalSettings.ServerSettings["SelraNia.Server"].AsBool("CompressAttachments", true))
                {
                    // Data already recognised as compressed is left untouched, so it is never
                    // compressed twice.
                    if (!ABCompressor.Instance.IsCompressed(data))
                    {
                        // Compress data
                        sw.Start();
                        byte[] compressedData = ABCompressor.Instance.Compress(data);
                        sw.Stop();
                        ServerDebug.Log(DebugFlags.Attachments,
                            "Compressing of {0} bytes attachment for item {1} took {2} ms.",
                            data.Length, docID, sw.ElapsedMilliseconds);
                        // The compressed form is kept only when it is smaller. Example: 1000 bytes
                        // compressing to 1200 keeps the original 1000; compressing to 400 stores
                        // the 400.
                        if (compressedData.Length < data.Length)
                            data = compressedData;
                    }
                }
                // Hashing follows compression, so the hash covers exactly the bytes handed to
                // DocCommands.
                attachHash = HashAttachmentData(data, docID);
            }

            long customInstanceID;
            // Resetting the stopwatch makes the later log line time only the store, not the
            // compression.
            sw.Reset();
            sw.Start();
            long result = DocCommands.AddAttachment(docID, session.AccountID, session.UserID, fullFileName,
                                                    attachType, notes, data, attachHash, displayText, addActivity, reference, out customInstanceID, fieldId);
            sw.Stop();
            if (addActivity)
            {
                AttachmentContextEnum context = AttachmentInfo.GetContext(attachType);
                if (context != AttachmentContextEnum.Local)
                    DocCommands.UpdateDetailsTimestamp(docID);
            }

            if (attachType == AttachmentTypeEnum.File || attachType == AttachmentTypeEnum.Unspecified)
            {
                ServerDebug.Log(DebugFlags.Attachments,
                            "Storing of {0} bytes attachment for item {1} took {2} ms.",
                            data.Length, docID, sw.ElapsedMilliseconds);
            }

            // Refresh and parent updates run only for attachments on a doc with an activity. item
            // is non-null here because docID > 0.
            if (docID > 0 && addActivity)
            {
                Doc res = DocCache.GetDoc(docID, true);

                if (res.Status != item.Status)
                {
                    // update doc parents
                    AddParentActivity(item);

                    DistributeParents(ConnectionContext.GetDistributionCollection(), item);
                }
            }

            // Loading the new ID with the refresh flag puts the stored attachment into the cache
            // before the ID is returned.
            AttachmentCache.GetAttachment(result, true);
            return result;
        }

        /// <summary>
        /// Returns null when hashing is disabled, so callers must accept a null hash. Timing goes
        /// to the attachments debug log.
        /// </summary>
        public byte[] HashAttachmentData(byte[] data, long docID)
        {
            Stopwatch sw = new Stopwatch();
            byte[] attachHash = null;
            if(HashAttachmentRequired())
            {
                // Hash Attachment
                sw.Start();
                attachHash = GetAttachmentHash(data);
                sw.Stop();
                ServerDebug.Log(DebugFlags.Attachments,
                    "Hashing of {0} bytes attachment for item {1} took {2} ms.",
                    data.Length , docID, sw.ElapsedMilliseconds);
            }
            return attachHash;
        }

        /// <summary>
        /// Updates an attachment's name, notes, display text, type and optionally its data. It
        /// requires CanEdit and clears any lock the caller may remove, then records an
        /// EditAttachment activity unless the new type suppresses it.
        /// </summary>
        public void UpdateAttachment(long attachID, string name, string notes, byte[] data, string displayText,
                                     AttachmentTypeEnum attachType)
        {
            Attachment attachment = AttachmentCache.GetAttachment(attachID);
            CommonSessionInfo session = CommonSessionInfo.GetThreadSession();

            if (attachment == null)
                throw new LogicException("Failed retrieving attachment " + attachID,
                    ServerErrorCodes.GeneralError);

            if (!attachment.CanEdit)
                throw new LogicException("User " + session.AccountID +
                                         " has no permission to update attachment " + attachment.EntityID +
                                         " (" + attachment.Name + ")", ServerErrorCodes.NoPermission);

            long customInstanceID;

            byte[] attachHash = null;
            // Null data yields a null hash; data is not compressed on this path.
            if (HashAttachmentRequired() && data != null)
            {
                // Hash Attachment
                attachHash = GetAttachmentHash(data);
            }

            // Whether an activity is recorded depends on the new attachType argument. Unspecified,
            // Reference and Meeting suppress it and leave detailsXml empty.
            bool addActivity = attachType != AttachmentTypeEnum.Unspecified && attachType != AttachmentTypeEnum.Reference && attachType != AttachmentTypeEnum.Meeting;
            string detailsXml;
            if (addActivity)
            {
                // The display name follows the attachment's existing type: DisplayText for XBRL,
                // Name otherwise.
                var displayValue = attachment.AttachType == SelraNia.Common.Types.AttachmentTypeEnum.XBRL ? attachment.DisplayText : attachment.Name;
                detailsXml = Activity.CreateParamsXML(session.AccountID, ActivityTypeEnum.EditAttachment, displayValue, (int)attachment.AttachType, attachment.EntityID);
            }
            else
            {
                detailsXml = string.Empty;
            }

            var doc = DocCache.GetDoc(attachment.DocID);
            NPoco.Database db = BaseModal.GetStaticDB();
            List<Shared.Web.Common.Entities.TopSql.ABAttachmentLock> attachLockRow = db.FetchWhere<Shared.Web.Common.Entities.TopSql.ABAttachmentLock>(at => at.AttachID == attachID);
            if (attachLockRow.Count > 0)
            {
                Shared.Web.Common.Entities.TopSql.ABAttachmentLock attachmentLockObj = attachLockRow[0];
                var principal = DashboardModal.Modal.GetPrincipal(session.UserID, false, false);
                // Allowed to clear the lock: its holder, a doc owner, or a principal with RoleID
                // 1. Unlike DeleteAttachment, process managers are not included.
                if ((session.UserID == attachmentLockObj.PrincipalID && session.AccountID == attachmentLockObj.DelegateID) ||
                   (doc != null && doc.HasRight(session.AccountID, DocRightsEnum.Owner)) || principal.RoleID == 1)
                {
                    db.Execute("DELETE FROM ABAttachmentLocks WHERE AttachID = @0", attachmentLockObj.AttachID);
                }
                else
                {
                    throw new LogicException(SelraNia.Server.Common.Resources.Strings.UpdateLockedAttachment, ServerErrorCodes.NoPermission);
                }
            }

            DocCommands.UpdateAttachment(attachment.EntityID, attachment.DocID, session.AccountID,
                session.UserID, name, notes, data, attachHash, displayText, (int)attachType, detailsXml,
                addActivity, out customInstanceID);
            if(addActivity)
            {
                // The timestamp decision uses the stored attachment's type, not the attachType
                // argument.
                var context = AttachmentInfo.GetContext(attachment.AttachType);
                if(context != AttachmentContextEnum.Local)
                    DocCommands.UpdateDetailsTimestamp(attachment.DocID);
            }
             
            // Reloads the attachment into the cache so the update is visible to later reads.
            AttachmentCache.GetAttachment(attachID, true);
        }

        /// <summary>
        /// Returns an attachment's stored bytes. A doc-bound attachment requires the caller to be
        /// able to view the doc; an attachment with DocID 0 skips that check.
        /// </summary>
        public byte[] GetAttachmentData(long attachID)
        {
            Attachment attachment = AttachmentCache.GetAttachment(attachID);

            if (attachment == null)
                throw new LogicException("Failed retrieving attachment " + attachID, ServerErrorCodes.GeneralError);

            Doc doc = null;
            if (attachment.DocID != 0)
            {
                doc = DocCache.GetDoc(attachment.DocID);
                if (doc == null)
                    throw new LogicException("Failed retrieving doc " + attachment.DocID + " for attachment " +
                                             attachment.EntityID + " (" + attachment.Name + ")", ServerErrorCodes.NoDocFound);

                if (!doc.CanViewDoc)
                    throw new LogicException("User " + CommonSessionInfo.GetThreadSession().AccountID +
                                             " doesn't have permission to view attachment " + attachment.EntityID + " (" +
                                             attachment.Name + ") in doc " + doc.EntityID + " (" + doc.Subject + ")", ServerErrorCodes.NoPermission);
            }
            AttachmentData attachmentData = DocCommands.GetAttachmentData(attachID);
            byte[] data = attachmentData.Data;

            // Verification runs only when hashing is enabled, the attachment is a File, and a hash
            // was stored. Attachments saved with a null hash pass unchecked; a mismatch fails with
            // HashMismatch.
            if (HashAttachmentRequired())
            {
                if (attachment.AttachType == AttachmentTypeEnum.File && attachmentData.Hash != null)
                {
                    if (!CompareHashes(GetAttachmentHash(data), attachmentData.Hash))
                        throw new LogicException(SelraNia.Shared.Resources.Messages.Errors.ErrorAttachmentHashMismatch, ServerErrorCodes.HashMismatch);
                }
            }

            // Meeting documents on a doc get their timestamp updated before return. Any error
            // there is logged and the unmodified bytes are returned instead.
            if (doc != null && attachment.AttachType == AttachmentTypeEnum.Meeting)
            {
                try
                {
                    data = GlobalSettings.Logic.MeetingLogic.UpdateDocumentTimestamp(doc, data);
                }
                catch (Exception ex)
                {
                    Log.GetLog()
                        .Error(
                            "There was an error updating the document timestamp. The error will be ignored and the original document will be returned.",
                            ex);
                }
            }

            return data;
        }

        /// <summary>
        /// Compares byte by byte over hash1's length and returns false at the first difference.
        /// With two 32-byte SHA-256 digests, every position is checked when they match.
        /// </summary>
        private bool CompareHashes(byte[] hash1, byte[] hash2)
        {
            for (int i = 0; i < hash1.Length; i++)
            {
                if (hash1[i] != hash2[i])
                {
                    return false;
                }
            }
            return true;
        }

        #endregion
    }

}
