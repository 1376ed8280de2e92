/*
 * Stores, reads, copies, deletes, locks and unlocks document attachments. Reads go through
 * GetAttachment, which checks how the caller relates to the delegate and serves a cached copy
 * keyed by delegate and AttachID only while its TStamp still matches the database row. Otherwise
 * it runs one SQL batch that works out document rights and returns the attachment with its lock.
 * Lock and unlock add or remove ABAttachmentLocks rows and raise TStamp, so cached attachments go
 * stale, and they drop the document's cached Item. URL edits and deletes of saved documents reload
 * the Item, queue it for polling and distribute it.
 */
using SelraNia.Server.Common.Resources;
using SelraNia.Shared.Resources;
using SelraNia.Shared.Web.Resources;
using System;
using System.Collections.Generic;
using System.Linq;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Server.Logic;
using SelraNia.Common.Config;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using SelraNia.Shared.Web.Common.Entities.Base;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using System.Data;
using System.IO;
using NPoco;
using System.Drawing;
using System.Drawing.Imaging;
using SelraNia.Common.Logging;
using SelraNia.Common.Utilities;
using System.Data.SqlClient;
using Dapper;
using SelraNia.Common.Types;
using SelraNia.Server.Common.Helpers;
using SelraNia.Common.Helpers;
using System.Security.Cryptography;
using SelraNia.Common.Utilities.Compressors;
using Messages = SelraNia.Shared.Resources.Messages;
using DbType = System.Data.DbType;
namespace SelraNia.Server.Data.Dashboard
{
    public partial class ServerWebModal : BaseModal
    {
        /// <summary>
        /// Every size is checked before anything is written, so one oversized attachment rejects
        /// the whole batch and nothing is stored. The attachments are mapped to ABAttachment rows,
        /// inserted together, and their generated ids are returned in input order.
        /// </summary>
        public List<long> AddAttachments(long delegateID, List<Attachment> attachments)
        {
            PrincipalItem principalItem = PrincipalInfo.GetPrincipal();

            Log.Debug("Entering AddAttachments " +
                "parameters are: principalID: " + principalItem.PrincipalID + ", " +
                "delegateID: " + delegateID);

            // Check file size before any operation
            for (int i = 0; i < attachments.Count; i++)
            {
                // Null BinaryData counts as zero bytes, so an attachment with no data always
                // passes the size check.
                long fileLength = 0;
                if (attachments[i].BinaryData != null)
                {
                    fileLength = attachments[i].BinaryData.Length;
                }

                // With a limit of 1000 bytes and a 1500-byte file, the message gets the name,
                // 1500, 1000 and the 500-byte excess, each formatted by BytesHelper.FormatBytes.
                if (fileLength > MaximumAttachmentSize())
                {
                    throw new LogicException(string.Format(Messages.Validations.AttachmentSizeLimitExceeded,
                                                            attachments[i].Name, BytesHelper.FormatBytes(fileLength), BytesHelper.FormatBytes(MaximumAttachmentSize()), BytesHelper.FormatBytes(fileLength - MaximumAttachmentSize())),
                                                            ServerErrorCodes.PermissionDenied);
                }
            }

            // New rows start at TStamp 1 with null Hash and DisplayText and the server's local
            // time. Size repeats the byte length, or 0 when there is no data.
            var dbAttachments = attachments.ConvertAll(i => new ABAttachment()
            {
                Name = i.Name,
                DisplayText = null,
                TStamp = 1,
                AttachType = (int)i.AttachType,
                Notes = "",
                AttachedOn = DateTime.Now,
                AttachedBy = principalItem.PrincipalID,
                AttachedByDelegate = delegateID,
                BinaryData = i.BinaryData,
                Hash = null,
                Size = (i.BinaryData != null ? i.BinaryData.Length : 0)
            });

            var db = GetDB();
            // All inserts share one transaction. Complete commits them, and leaving the using
            // block without reaching Complete, for example after a failed insert, rolls every
            // insert back.
            using (var transaction = db.GetTransaction())
            {
                dbAttachments.ForEach(i => db.Insert(i));
                transaction.Complete();
            }

            // The ids are read back from the inserted objects, because Insert stores each
            // generated key on its object.
            List<long> newIDs = dbAttachments.Select(x => x.AttachID).ToList();

            var strDocIDs = attachments.Select(x => x.AttachID.ToString());

            Log.Debug("Exiting AddAttachments DocID: " + LogJoinList(strDocIDs));
            return newIDs;
        }

        /// <summary>
        /// Rewrites the name and content of each listed attachment through DocLogic as a File
        /// attachment, then returns the document reloaded for this delegate.
        /// </summary>
        public Item ReplaceAttachments(long delegateID, long docID, List<Attachment> attachments)
        {
            Log.Debug("Entering ReplaceAttachments, " +
                "delegateID: " + delegateID + ", " +
                "docID: " + docID + ", " +
                "attachIDs: [" + string.Join(",", attachments.Select(a => a.AttachID)) + "]");

            var docLogic = (DocLogic)GlobalSettings.Logic.DocLogic;
            var principalItem = PrincipalInfo.GetPrincipal();
            var commonSession = new CommonSessionInfo(delegateID, principalItem.PrincipalID);
            // The thread session must be set before the loop so that each UpdateAttachment call
            // runs as this delegate and principal.
            CommonSessionInfo.SetThreadSession(commonSession);

            foreach (var attachment in attachments)
            {
                docLogic.UpdateAttachment(attachment.AttachID, attachment.Name, null, attachment.BinaryData, null, AttachmentTypeEnum.File);
            }

            var item = GetItem(delegateID, docID);

            Log.Debug("Exiting ReplaceAttachments");

            return item;
        }

        /// <summary>
        /// Returns null and changes nothing when none of the permission conditions hold. Otherwise
        /// it updates the URL and name through a stored procedure, then reloads and distributes the
        /// document.
        /// </summary>
        public Item EditURLAttachment(long delegateID, long docID, long attachID, string name, string url)
        {
            PrincipalItem principalItem = PrincipalInfo.GetPrincipal();

            Log.Debug("Entering EditURLAttachment " +
                "parameters are: principalID: " + principalItem.PrincipalID + ", " +
                "delegateID: " + delegateID + ", " +
                "docID: " + docID + ", " +
                "attachID: " + attachID + ", " +
                "name: " + name + ", " +
                "url: " + url);

            Item item = null;
            // 1. Check Permissions.
            if (principalItem.IsAdmin == true ||
                !DashboardModal.Modal.IsDelegate(delegateID) ||
                DashboardModal.Modal.IsMyDelegate(delegateID) ||
                DashboardModal.Modal.IsMyEmployee(delegateID) ||
                DashboardModal.Modal.IsMyIndirectEmployee(delegateID) ||
                DashboardModal.Modal.IsMyPerformingDelegate(delegateID))
            {
                var db = GetDB();
                var sql = StoredProcedures.SelraNia.EditUrlAttachment(delegateID, docID, attachID, url, name);
                db.Execute(sql);

                // 4. Update DistributionDocStack
                item = GetItem(delegateID, docID, true);
                AddToPollingQueue(item, FeatureCode.UrlAttachment, DistributionEntityTypeEnum.Doc, DistributionEventTypeEnum.Edit);

                Distribute(item, DistributionEventTypeEnum.Edit);
            }

            Log.Debug("Exiting EditURLAttachment");

            return item;
        }

        /// <summary>
        /// Deletes through DocLogic after setting the thread session and loading publish plugins,
        /// so that logic runs in this delegate's context.
        /// </summary>
        public Item DeleteAttachment(long delegateID, long docID, long attachID)
        {
            PrincipalItem principalItem = PrincipalInfo.GetPrincipal();

            Log.Debug("Entering DeleteAttachment " +
                        "parameters are: " +
                        "PrincipalID: " + principalItem.PrincipalID + ", " +
                        "DelegateID: " + delegateID + ", " +
                        "DocID: " + docID + ", " +
                        "AttachID " + attachID);
            
            PrincipalInfo.SetThreadSession(delegateID, principalItem.PrincipalID);
            
            PublishItem.LoadPlugins();

            var docLogic = (DocLogic)GlobalSettings.Logic.DocLogic;

            docLogic.DeleteAttachment(attachID, true);

            Log.Debug("Exiting DeleteAttachment DocID: AttachID " + attachID);

            Item item;
            // Only a saved document (docID above 0) is reloaded, queued and distributed. For zero
            // or negative ids, a stub Item with just the docID and the deleted AttachID is
            // returned, so the caller can still tell what was removed.
            if (docID > 0)
            {
                item = GetItem(delegateID, docID, true, isDispatcherItem: true);
                // 4. Update DistributionDocStack
                AddToPollingQueue(item, FeatureCode.DeleteAttachment, DistributionEntityTypeEnum.Doc, DistributionEventTypeEnum.Edit);

                Distribute(item, DistributionEventTypeEnum.Edit);
            }
            else
            {
                item = new Item();
                item.DocID = docID;
                item.Attachments = new List<Attachment>
                {
                    new Attachment
                    {
                        AttachID = attachID
                    }
                };
            }

            return item;
        }

        /// <summary>
        /// Returns null without touching the database unless the access gate passes.
        /// isDispatcherItem or ignoreSecurity bypass the relationship checks entirely, and the SQL
        /// filter below then decides whether a row comes back.
        /// </summary>
        public Attachment GetAttachment(long delegateID, long docID, long attachID, bool isDispatcherItem = false, bool ignoreSecurity = false)
        {
            Log.Debug("Entering GetAttachment " +
                        "parameters are: " +
                        "delegateID: " + delegateID + ", " +
                        "docID: " + docID + ", " +
                        "attachID: " + attachID);

            Attachment attachment = null;

            // The gate passes when delegateID is not a delegate, is the caller's delegate or
            // performing delegate, when delegateID and docID are both 0, or when the caller is
            // application administrator.
            if (((DashboardModal.Modal.IsDelegate(delegateID) == false ||
            DashboardModal.Modal.IsMyDelegate(delegateID) ||
            DashboardModal.Modal.IsMyPerformingDelegate(delegateID) ||
            (delegateID == 0 && docID == 0) ||
            global::SelraNia.Server.Common.StaticFields.StaticFields.ServerStaticFields.IsApplicationAdministrator) || isDispatcherItem || ignoreSecurity))
            {
                // A delegateID of -1 means the current principal, in both the cache key and the
                // query. Example: delegate -1, principal 42, attachment 7 gives the key "42_7".
                attachment = EntityBaseCache<Attachment>.GetItem((delegateID == -1 ? PrincipalInfo.GetPrincipal().PrincipalID : delegateID) + "_" + attachID);
                if (attachment != null)
                {
                    var db = GetDB();
                    // The cached copy is returned only while its TStamp equals the row's. Lock,
                    // unlock and other updates raise TStamp, which forces a reload.
                    var tstamp = db.ExecuteScalar<int>("SELECT TOP (1) TStamp FROM ABAttachments WHERE AttachID = @0", attachID);
                    if (tstamp == attachment.TStamp)
                        return attachment;
                }

                PrincipalItem principalItem = PrincipalInfo.GetPrincipal();

                DynamicParameters parameters = new DynamicParameters();
                // All three ids are sent as Int32, so they must fit in that range.
                parameters.Add("@DelegateID", delegateID == -1 ? principalItem.PrincipalID : delegateID, DbType.Int32, ParameterDirection.Input);
                parameters.Add("@DocID", docID, DbType.Int32, ParameterDirection.Input);
                parameters.Add("@AttachID", attachID, DbType.Int32, ParameterDirection.Input);
                // #Items collects the delegate's rights on the document. DocID 0 gets a
                // placeholder row so attachments of document 0 pass. For a positive DocID with no
                // direct right, an implicit right and then group membership (through the group
                // field setting) each add a row with AccessRight 3. The attachment is returned
                // only if its DocID is negative or listed in #Items. A second result set returns
                // its lock rows with principal and delegate names.
                var sql =
                    @"
	SELECT * INTO #Items FROM dbo.V_ABDocRights DR 
	WHERE DR.DocID = @DocID AND DR.PrincipalID = @DelegateID
	
    IF (@DocID = 0)
    BEGIN
        INSERT INTO #Items (DocID, PrincipalID, AccessRight, SortIndex, IsProcessManager) VALUES (0, 0, 1, 1, 0)
    END
	
    -- Check Implicit Rights
    IF ((SELECT TOP (1) AccessRight FROM #Items WHERE PrincipalID = @DelegateID) IS NULL AND @DocID > 0)
    BEGIN
		DECLARE @HasImplicitRight INT
		EXEC @HasImplicitRight = dbo.HasImplicitRight @DocID, @DelegateID
	
		IF (@HasImplicitRight > 0)
		BEGIN
			INSERT INTO #Items (DocID, PrincipalID, AccessRight, SortIndex, IsProcessManager) VALUES (@DocID, @DelegateID, 3, 2, 0)
		END
	END

	-- Check Group right
	IF ((SELECT TOP (1) AccessRight FROM #Items WHERE PrincipalID = @DelegateID) IS NULL AND @DocID > 0)
	BEGIN
		DECLARE @GroupFieldID BIGINT
		SELECT @GroupFieldID = SettingValue FROM ABSettings WHERE SettingSection = N'SelraNia.Server' AND SettingKey = N'GroupFieldID' 

		IF ((SELECT COUNT(*) FROM ABGroupMembers where memberID = @DelegateID and GroupID = (
			select SUBSTRING(ExternalSourceKey, 9, LEN(ExternalSourceKey) - 8) from ABLookupValues WHERE FieldID = @GroupFieldID AND LookupID = (select TOP 1 IntValue from ABCustomFields WHERE DocID = @DocID AND FieldID = @GroupFieldID)
			)) > 0)
		BEGIN
			INSERT INTO #Items (DocID, PrincipalID, AccessRight, SortIndex , IsProcessManager) VALUES (@DocID, @DelegateID, 3, 2 ,0)
		END
	END

	SELECT 
		AttachID
		,Name
		,AttachType
		,AttachedOn
		,AttachedBy
		,AttachedByDelegate
		,BinaryData
		,Hash
		,DisplayText
        ,Size
        ,TStamp
	FROM dbo.ABAttachments A
	WHERE A.AttachID = @AttachID
	AND
	(
		A.DocID < 0
		OR
		A.DocID IN
		(
			SELECT I.DocID FROM #Items I
		)
	)
	DROP TABLE #Items

    SELECT AL.*, P1.PrincipalName, P2.PrincipalName AS DelegateName
    FROM ABAttachmentLocks AL
    INNER JOIN ABPrincipals P1 ON P1.PrincipalID = AL.PrincipalID
    INNER JOIN ABPrincipals P2 ON P2.PrincipalID = AL.DelegateID
    WHERE AttachID = @AttachID
				";

                SqlConnection dbConnection = GetConn();
                // Result sets must be read in order: the attachment first, then the locks. The
                // lock set is read only when an attachment row came back.
                using (var reader = dbConnection.QueryMultiple(sql, parameters, null, null, CommandType.Text))
                {
                    try
                    {
                        attachment = reader.Read<Attachment>(true).ToList().FirstOrDefault();
                        if (attachment != null)
                        {
                            // Only the first lock row is attached.
                            var locks = reader.Read<AttachmentLock>(true).ToList();
                            if (locks.Count > 0 && attachment != null)
                                attachment.Lock = locks[0];

                            // A Link attachment holds a file path in Name, so its bytes come from
                            // disk and are null if the file is missing or unreadable. Other data
                            // is decompressed only when the compressor recognises it as
                            // compressed, and the compressor receives a copy of the array.
                            if (attachment.AttachType == AttachmentTypeEnum.Link)
                            {
                                attachment.BinaryData = getBinaryDataFromLinkAttachment(attachment);
                            }
                            else if (ABCompressor.Instance.IsCompressed(attachment.BinaryData))
                            {
                                attachment.BinaryData = ABCompressor.Instance.Decompress((byte[])attachment.BinaryData.Clone());
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Error($"Failed retrieving attachment {attachID} for doc {docID}, requested by principal {delegateID}", ex);
                        throw ex;
                    }
                }
                // Only found attachments are cached, under the same key as the lookup. A miss is
                // not cached, so the next request queries again.
                if (attachment != null)
                    EntityBaseCache<Attachment>.SaveItem((delegateID == -1 ? principalItem.PrincipalID : delegateID) + "_" + attachID, attachment);
            }

            Log.Debug("Exiting GetAttachment " +
                        "AttachID: " + (attachment == null ? -1 : attachment.AttachID));

            return attachment;
        }

        /// <summary>
        /// Reads the row directly with no access gate, no cache and no decompression. It returns
        /// null when no row exists, and null AttachedBy or AttachedByDelegate values become -1.
        /// </summary>
        public Attachment GetAttachment(long attachID)
        {
            Log.Debug("Entering GetAttachment " +
                        "parameters are: " +
                        "attachID: " + attachID);

            Attachment attachment = null;

            var db = GetDB();
            var att = db.FirstOrDefault<ABAttachment>("SELECT * FROM ABAttachments WHERE AttachID = @AttachID", new { AttachID = attachID });
            if (att != null)
            {
                attachment = new Attachment()
                {
                    AttachID = att.AttachID,
                    Name = att.Name,
                    AttachType = (AttachmentTypeEnum)att.AttachType,
                    BinaryData = att.BinaryData,
                    Size = att.Size,
                    AttachedBy = att.AttachedBy ?? -1,
                    AttachedByDelegate = att.AttachedByDelegate ?? -1,
                    AttachedOn = att.AttachedOn,
                    DisplayText = att.DisplayText,
                    DocID = att.DocID,
                    Hash = att.Hash,
                    TStamp = att.TStamp,
                    FieldId = att.FieldId
                };
            }

            Log.Debug("Exiting GetAttachment " +
                        "AttachID: " + (attachment == null ? -1 : attachment.AttachID));

            return attachment;
        }

        /// <summary>
        /// Uses the current principal as the acting principal and forwards to the four-id overload.
        /// </summary>
        public int CopyAttachments(long delegateID, long oldDocID, long newDocID)
        {
            PrincipalItem principalItem = PrincipalInfo.GetPrincipal();

            long principalID = principalItem.PrincipalID;

            return CopyAttachments(principalID, delegateID, oldDocID, newDocID);
        }

        /// <summary>
        /// Runs the WEBCopyAttachments stored procedure on the connection from WebModal.Modal and
        /// returns the row count that Dapper's Execute reports for it.
        /// </summary>
        public int CopyAttachments(long principalID, long delegateID, long oldDocID, long newDocID)
        {
            DynamicParameters parameters = new DynamicParameters();
            parameters.Add("@PrincipalID", principalID, DbType.Int32, ParameterDirection.Input);
            parameters.Add("@DelegateID", delegateID, DbType.Int32, ParameterDirection.Input);
            parameters.Add("@OldDocID", oldDocID, DbType.Int32, ParameterDirection.Input);
            parameters.Add("@NewDocID", newDocID, DbType.Int32, ParameterDirection.Input);

            SqlConnection dbConnection = WebModal.Modal.GetConn();

            int result = dbConnection.Execute("WEBCopyAttachments", parameters, null, null, CommandType.StoredProcedure);

            return result;
        }

        /// <summary>
        /// The returned Item always has DocID -1. Its Attachments list is filled with the copies
        /// returned by the stored procedure only when the source document is readable, reference is
        /// non-empty and at least one id is given. Ids [3, 8] are passed as "3,8".
        /// </summary>
        public Item CopyAttachments(long delegateID, long oldDocID, string reference, List<long> attachIDs)
        {
            string attachIDsString = string.Join(",", attachIDs);

            Item item = new Item();
            item.DocID = -1;
            Log.Debug("Entering CopyAttachments, " +
                "delegateID: " + delegateID + ", " +
                "oldDocID: " + oldDocID + ", " +
                "new doc reference: " + reference + ", " +
                "attachIDs: " + attachIDsString);

            List<long> newAttachIDs = new List<long>();

            Log.Debug("Getting item " + oldDocID + " to check permissions");
            PrincipalItem principalItem = PrincipalInfo.GetPrincipal();
            // Here GetItem acts as the permission check: a null result means nothing is copied.
            var oldItem = GetItem(delegateID, oldDocID);
            if (oldItem != null && !string.IsNullOrEmpty(reference) && attachIDs.Count > 0)
            {
                Database db = GetDB();
                Sql copyAttachmentsSql = StoredProcedures.SelraNia.CopyAttachmentsByReference(principalItem.PrincipalID, delegateID, oldDocID, reference, attachIDsString);
                item.Attachments = db.Query<Attachment>(copyAttachmentsSql).ToList();
            }

            Log.Debug("Exiting CopyAttachments, newAttachIDs: " + string.Join(",", newAttachIDs));

            return item;
        }

        /// <summary>
        /// Checks visibility and lock state before inserting. A hidden attachment raises permission
        /// denied, and an existing lock raises AttachmentAlreadyLocked.
        /// </summary>
        public void LockAttachment(long principalID, long delegateID, long attachID, long docID)
        {
            Log.Debug("Entering LockAttachment " +
                        "parameters are: " +
                        "principalID: " + principalID + ", " +
                        "delegateID: " + delegateID + ", " +
                        "docID: " + docID + ", " +
                        "attachID: " + attachID);

            // Goes through the gated GetAttachment, so a caller who cannot read the attachment
            // cannot lock it.
            var attachment = WebModal.Modal.GetAttachment(delegateID, docID, attachID);
            if (attachment == null)
            {
                throw new LogicException(Strings.NoPermissionToPerformActionsOnItem, ServerErrorCodes.PermissionDenied);
            }

            if (attachment.Lock != null)
            {
                throw new LogicException(Strings.AttachmentAlreadyLocked, ServerErrorCodes.AttachmentAlreadyLocked);
            }

            Database db = GetDB();

            ABAttachmentLock attachmentLock = new ABAttachmentLock();
            attachmentLock.AttachID = attachID;
            attachmentLock.DelegateID = delegateID;
            attachmentLock.LockedOn = DateTime.Now;
            attachmentLock.PrincipalID = principalID;

            db.Insert(attachmentLock);

            // Raising TStamp makes cached copies stale. A cached TStamp of 4 against a row now at
            // 5 forces the next GetAttachment to reload and pick up the new lock.
            db.Execute("UPDATE ABAttachments SET TStamp = TStamp + 1 WHERE AttachID = @0", attachID);

            // The document's cached Item is dropped so later reads show the lock.
            EntityBaseCache<Item>.RemoveItem(docID);

            Log.Debug("Exiting LockAttachment");
        }

        /// <summary>
        /// Never returns null. With no lock row it returns an AttachmentLock that carries only the
        /// AttachID, and with several it returns the first.
        /// </summary>
        public AttachmentLock GetLockAttachment(long attachID)
        {
            string sql = @"
SELECT AL.*, P1.PrincipalName, P2.PrincipalName AS DelegateName 
FROM ABAttachmentLocks AL 
INNER JOIN ABPrincipals P1 ON P1.PrincipalID = AL.PrincipalID
INNER JOIN ABPrincipals P2 ON P2.PrincipalID = AL.DelegateID
where AL.AttachID = @AttachID";

            DynamicParameters parameters = new DynamicParameters();
            parameters.Add("@AttachID", attachID, DbType.Int64, ParameterDirection.Input);

            SqlConnection dbConnection = GetConn();
            List<AttachmentLock> attachmentLocks;
            using (var reader = dbConnection.QueryMultiple(sql, parameters, null, null, CommandType.Text))
            {
                attachmentLocks = reader.Read<AttachmentLock>(true).ToList();
            }

            if (attachmentLocks.Count > 0)
            {
                return attachmentLocks[0];
            }

            return new AttachmentLock { AttachID = attachID };
        }

        /// <summary>
        /// Removes a lock when the caller created the document, is admin or process manager for it,
        /// or is the same delegate and principal that took the lock. The lock row named by lockID
        /// must exist and belong to attachID.
        /// </summary>
        public void UnlockAttachment(long principalID, long delegateID, long lockID, long attachID, long docID)
        {
            Log.Debug("Entering UnlockAttachment " +
                "parameters are: " +
                "principalID: " + principalID + ", " +
                "delegateID: " + delegateID + ", " +
                "lockID: " + lockID + ", " +
                "docID: " + docID + ", " +
                "attachID: " + attachID);

            var attachment = WebModal.Modal.GetAttachment(delegateID, docID, attachID);
            var principal = DashboardModal.Modal.GetPrincipal(delegateID);

            // An admin who cannot see the attachment gets past this check but is stopped by the
            // next one with AttachmentNotLocked.
            if (attachment == null && (principal.IsAdmin == false))
            {
                throw new LogicException(Strings.NoPermissionToPerformActionsOnItem, ServerErrorCodes.PermissionDenied);
            }

            if (attachment == null || attachment.Lock == null)
            {
                throw new LogicException(Strings.AttachmentNotLocked, ServerErrorCodes.AttachmentAlreadyLocked);
            }

            Item item = GetItem(delegateID, docID);

            // item may be null, in which case only the admin, process-manager and lock-owner
            // conditions can grant the unlock.
            if ((item != null && item.CreatedBy.ID == delegateID) ||
                (principal.IsAdmin == true ||
                DashboardModal.Modal.IsProcessManagerByDocID(principal, docID) ||
                (attachment.Lock.DelegateID == delegateID &&
                attachment.Lock.PrincipalID == principalID)))
            {
                Database db = GetDB();

                // Looking the lock up by lockID and comparing its AttachID keeps one attachment's
                // lock from being removed through a request for another.
                var attachmentLock = db.SingleOrDefaultById<ABAttachmentLock>(lockID);
                if (attachmentLock == null || attachmentLock.AttachID != attachID)
                {
                    throw new LogicException(Strings.NoPermissionToPerformActionsOnItem, ServerErrorCodes.PermissionDenied);
                }

                db.Delete<ABAttachmentLock>(lockID);

                // TStamp is raised so cached attachments still showing the lock get reloaded.
                db.Execute("UPDATE ABAttachments SET TStamp = TStamp + 1 WHERE AttachID = @0", attachID);
            }
            else
            {
                throw new LogicException(Strings.NoPermissionToPerformActionsOnItem, ServerErrorCodes.PermissionDenied);
            }
            // Reached only on success, because the failure branch throws first.
            EntityBaseCache<Item>.RemoveItem(docID);
            Log.Debug("Exiting UnlockAttachment");
        }

        /// <summary>
        /// Treats the attachment's Name as a file system path. It returns null when the file does
        /// not exist or reading it throws, and the exception is logged rather than rethrown.
        /// </summary>
        private byte[] getBinaryDataFromLinkAttachment(Attachment attachment)
        {
            Log.Debug("Entering getBinaryDataFromLinkAttachment " +
                    "parameters are: " +
                    "attachID: " + attachment.AttachID);

            byte[] data = null;
            try
            {
                Log.Debug($"Trying to get the binary data of the file '{attachment.Name}'");
                if (System.IO.File.Exists(attachment.Name))
                {
                    Log.Debug($"The file '{attachment.Name}' exists, reading binary data..");
                    data = System.IO.File.ReadAllBytes(attachment.Name);
                }
                else
                {
                    Log.Debug($"The file '{attachment.Name}' does not exists");
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Error in reading binary data from '{attachment.Name}'", ex);
            }
            Log.Debug("Exiting getBinaryDataFromLinkAttachment");

            return data;
        }
    }
}
