/*
 * Emails an attachment of a document for a delegate to TO and CC lists, with an HTML-decoded body,
 * a Selected filter and two flags passed through as read. Nothing is written to the response.
 */
using System.Collections.Generic;
using System.Web;
using SelraNia.Server.Data.Dashboard;
using static SelraNia.Server.Data.Dashboard.WebModal;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Helpers;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    public class SendAttachmentEmailHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            long delegateID = context.GetValue("DelegateID", -1L);
            long docID = context.GetValue("DocID", -1L);
            long attachID = context.GetValue("AttachID", -1L);
            string subject = context.GetValue("Subject", "");
            // TO and CC are JSON arrays of strings, and each falls back to an empty array.
            List<string> to = JSONHelper.ToObject<List<string>>(context.GetValue("TO", "[]"));
            List<string> cc = JSONHelper.ToObject<List<string>>(context.GetValue("CC", "[]"));
            string body = context.GetValue("Body", "");
            // The body is HTML-decoded before sending, the same step EditFieldHendler applies to
            // comments.
            string decodedBody = HtmlHelper.DecodeHtml(body);
            // Both flags default to true, so a client that omits them gets the print preview
            // attached and the send shown in updates.
            bool sendPrintPreviewAsAnAttachedFile = context.GetValue("sendPrintPreviewAsAnAttachedFile", true);
            bool showEmailSentInUpdates = context.GetValue("showEmailSentInUpdates", true);
            string selected = context.GetValue("Selected", "{}");
            // Selected uses the same JSON shape as in GetAllDataHandler and is passed through with
            // the mail.
            Selected result = JSONHelper.ToObject<Selected>(selected);

            Modal.SendAttachmentEmail(delegateID, docID, attachID, subject, to, cc, decodedBody, sendPrintPreviewAsAnAttachedFile, showEmailSentInUpdates, result);
              
        }
    }
}
