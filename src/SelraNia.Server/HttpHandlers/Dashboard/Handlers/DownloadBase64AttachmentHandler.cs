/*
 * Serves an attachment over two requests. The first posts it as JSON in Attachment and gets back a
 * new GUID under which it is kept in EntityBaseCache. The second sends that GUID and receives the
 * attachment's bytes as a file download, and a request with neither parameter gets GUID "NoFile".
 */
using System;
using System.Web;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Helpers;
using System.IO;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    public class DownloadBase64AttachmentHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            string attachmentStr = context.GetValue("Attachment", "");
            string requestGuid = context.GetValue("GUID", "");

            if (!string.IsNullOrWhiteSpace(attachmentStr))
            {
                var attachment = JSONHelper.ToObject<Attachment>(attachmentStr);

                var attachmentGuid = Guid.NewGuid().ToString();
                EntityBaseCache<Attachment>.SaveItem(attachmentGuid, attachment);

                var result = new { GUID = attachmentGuid };
                context.Write(JSONHelper.ToJSONReadOnly(result, true));
            }
            else if (!string.IsNullOrWhiteSpace(requestGuid))
            {
                var attachment = EntityBaseCache<Attachment>.GetItem(requestGuid);

                // GetAttachmentHandler.GetMimeType picks the content type from the extension,
                // which Path.GetExtension returns with its dot, for example ".pdf" for
                // "report.pdf".
                string fileExt = Path.GetExtension(attachment.Name);
                byte[] binary = attachment.BinaryData;

                string binaryLength = binary.Length.ToString();

                HttpResponse objResponseWriter = context.Response;
                // The header encoding is set to the windows-1255 code page before any header is
                // added, because the attachment's name goes into Content-Disposition as is.
                objResponseWriter.HeaderEncoding = System.Text.Encoding.GetEncoding("windows-1255");
                objResponseWriter.AddHeader("Content-Size", binaryLength);
                objResponseWriter.AddHeader("Content-Disposition", "attachment; filename=" + attachment.Name);
                objResponseWriter.ContentType = GetAttachmentHandler.GetMimeType(fileExt);

                objResponseWriter.BinaryWrite(binary);
            }
            else
            {
                var result = new { GUID = "NoFile" };
                context.Write(JSONHelper.ToJSONReadOnly(result, true));
            }
        }
    }
}
