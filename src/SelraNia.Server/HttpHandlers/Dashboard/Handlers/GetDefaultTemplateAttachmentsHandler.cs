/*
 * Loads stored attachments by ID and turns them into new copies with negative placeholder IDs. The
 * copies are added to document -1 through AddAttachments, and the resulting Item is returned as
 * JSON.
 */
using System.Collections.Generic;
using System.Web;
using SelraNia.Server.Data.Dashboard;
using static SelraNia.Server.Data.Dashboard.WebModal;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Helpers;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    public class GetDefaultTemplateAttachmentsHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            // DefaultAttachmentsIDs is a JSON array of attachment IDs such as [40, 41].
            List<long> defaultAttachmentsIds =
                JSONHelper.ToObject<List<long>>(context.GetValue("DefaultAttachmentsIDs", ""));

            string reference = context.GetValue("Reference", "");

            long delegateID = context.GetValue("DelegateID", -1L);

            List<Attachment> attachments = new List<Attachment>();
            // Temporary IDs count down from -1, so three attachments get -1, -2 and -3 in list
            // order.
            int attachID = -1;

            for (int i = 0; i < defaultAttachmentsIds.Count; i++)
            {
                long attachmentId = defaultAttachmentsIds[i];

                Attachment attachment = Modal.GetAttachment(0, 0, attachmentId, false);
                // The copy gets DocID -1 and the next temporary AttachID, replacing the values it
                // was loaded with.
                attachment.DocID = -1;
                attachment.AttachID = attachID;
                attachments.Add(attachment);

                attachID--;
            }

            Item item = Modal.AddAttachments(delegateID, -1, attachments, reference, 0);

            string json = JSONHelper.ToJSON(item);
            context.Write(json);
        }
    }
}
