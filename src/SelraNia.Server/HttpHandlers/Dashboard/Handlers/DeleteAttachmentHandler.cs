/*
 * Deletes one attachment from a document for a delegate. The three IDs go from the request to the
 * static Modal's DeleteAttachment, and the Item it returns is written back as JSON.
 */
using System.Web;
using static SelraNia.Server.Data.Dashboard.WebModal;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Helpers;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    public class DeleteAttachmentHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            // Each ID uses -1 as its GetValue fallback and is passed on without a range check.
            long delegateID = context.GetValue("DelegateID", -1L);
            long docID = context.GetValue("DocID", -1L);
            long attachID = context.GetValue("AttachID", -1L);

            Item result = null;
            result = Modal.DeleteAttachment(delegateID, docID, attachID);
            
            string json = JSONHelper.ToJSON(result);
            context.Write(json);
        }
    }
}
