/*
 * Adds one attachment, sent as JSON, to an existing item and returns that item as JSON. The
 * attachment name is checked before anything is stored, so a name that fails the check ends the
 * request with an exception and nothing is added.
 */
using System.Collections.Generic;
using static SelraNia.Server.Data.Dashboard.WebModal;
using SelraNia.Server.Utilities;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Helpers;
using SelraNia.Shared.Web.Resources;
using SelraNia.Common.Logging;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    public class AddAttachmentCodeHandler : HandlerBase
    {
        public override void HandleRequest(System.Web.HttpContext context)
        {
            long delegateID = context.GetValue("DelegateID", -1L);
            long docID = context.GetValue("DocID", -1L);
            Attachment attachment = context.GetValue("Attachment", "{}").ToObject<Attachment>();
            string attachmentReference = context.GetValue("Reference", "");
            // The single attachment is wrapped in a list because AddAttachments takes a batch.
            List<Attachment> attachments = new List<Attachment> { attachment };
            // The check runs before AddAttachments, so a rejected file never reaches storage. The
            // exception message is the caption followed by the rejected name.
            if (!Modal.IsLegalAttachment(attachment.Name))
            {
                throw new LogicException(WebCaptions.AttachmentsNotAllowed + " " + attachment.Name, ServerErrorCodes.AttachmentsNotAllowed);
            }

            // The item this returns is what the client receives after the add.
            Item item = Modal.AddAttachments(delegateID, docID, attachments, attachmentReference, 0L);
            string strJSON = item.ToJSON();
            context.Write(strJSON);
        }
    }
}
