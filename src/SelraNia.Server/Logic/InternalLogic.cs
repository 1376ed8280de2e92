// ---------------------------------------------
// Type   : SelraNia.Server.Logic.InternalLogic
// Date Last  Mod: 04/08/09
// ---------------------------------------------
using SelraNia.Common.API;
using SelraNia.Common.Config;
using SelraNia.Common.DataSets;
using SelraNia.Common.Entities;
using SelraNia.Common.Logging;
using SelraNia.Common.Types;
using SelraNia.Server.Data;
using SelraNia.Shared.Resources.Messages;
using System;

namespace SelraNia.Server.Logic
{
	/// <summary>
    /// This class contains internal AB2 functions
    /// </summary>
    public class InternalLogic
    {
        #region instance
        public static readonly InternalLogic Instance = new InternalLogic();
        #endregion instance

        /// <summary>
        /// Copies an existing attachment onto a doc for the session's account and user, and returns
        /// the new attachment's ID. Throws NoPermission if the doc refuses attachments, and
        /// FileNotExist if the attachment is not cached.
        /// </summary>
        public long CopyAttachment(long attachID, long docID, string attachName, string notes, string displayText, bool addActivity)
        {
            //Check whether user has access to doc
            Doc doc = DocLogic.GetValidEntity(docID);
            doc.ParentDocs.TrimExcess();

            if (!doc.CanAddAttachments)
            {
                throw new LogicException("Cannot add attachments to doc " + docID, ServerErrorCodes.NoPermission);
            }
            //Check whether user has access to attachment
            Attachment attachment = AttachmentCache.GetAttachment(attachID);
            if (attachment == null)
            {
                throw new LogicException("Attachment " + attachID + " not found", ServerErrorCodes.FileNotExist);
            }

            long attachmentID = DocCommands.CopyAttachment(attachID, docID, CommonSessionInfo.GetThreadSession().AccountID, CommonSessionInfo.GetThreadSession().UserID, attachName, attachment.AttachType, notes, displayText, addActivity);

            //Get new doc status
            Doc currentDoc = DocCache.GetDoc(docID);

            //Update details timestamp
            DocCommands.UpdateDetailsTimestamp(docID);

            // doc was read before the copy and currentDoc after it. Parents are updated only when
            // the copy changed the doc's status and activity was requested.
            if (docID != 0 & addActivity && currentDoc.Status != doc.Status)
            {
                StandAloneLogic.AddParentActivity(doc);

                //Update detail timestamp for all parents and for ondist parents
                StandAloneLogic.DistributeParents(ConnectionContext.GetDistributionCollection(), doc);
            }
            return attachmentID;
        }
    }
}
