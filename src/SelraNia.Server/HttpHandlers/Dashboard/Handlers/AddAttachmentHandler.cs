/*
 * Gathers attachments for a document from one request: a link given by Name and Url, the uploaded
 * multipart files, or the raw request body when IsFromViewer is set. Each attachment is validated,
 * then the list goes to WebModal.Modal.AddAttachments, or EditURLAttachment is called instead when
 * ID holds a non-negative integer. An empty file, an oversize file or a lone illegal file aborts
 * the request with a LogicException before anything is stored. Illegal names among several files
 * are skipped and listed in an IllegalAttachments response header.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using Aspose.Words.Drawing;
using Media = System.Drawing.Image;
using System.Web.Routing;
using SelraNia.Common.Logging;
using SelraNia.Common.Types;
using SelraNia.Server.Common;
using SelraNia.Server.Common.Resources;
using SelraNia.Shared.Resources.Messages;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Helpers;
using SelraNia.Server.Utilities;
using SelraNia.Common.Helpers;
using SelraNia.Common.Logging;
using SelraNia.Server.Common.Resources;
using SelraNia.Server.Data;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Common.Types;
using SelraNia.Shared.Resources.Messages;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Helpers;
using SelraNia.Shared.Web.Resources;
using SelraNia.Server.Common;
using SelraNia.Server.Common.Resources;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Helpers;
using System.Data;
using System.Web.UI.WebControls;
using System.Web.UI;
using WebModal = SelraNia.Server.Data.Dashboard.WebModal;
using SettingsModal = SelraNia.Server.Data.Dashboard.SettingsModal;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    public class AddAttachmentHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            Log.GetLog().Debug("HandleRequest AddAttachmentHandler");

            long delegateId = context.GetValue("DelegateID", -1L);
            long docId = context.GetValue("DocID", -1L);
            string attachId = context.GetValue("ID", "");
            string name = context.GetValue("Name", "");
            string url = context.GetValue("Url", "");
            string reference = context.GetValue("Reference", "");
            long fieldId = context.GetValue("fieldId", 0L);
            bool isFromViewer = context.GetValue("IsFromViewer", false);
            // Undefined means each source below picks its own type: Link for the URL entry and
            // File for uploaded or viewer data. Any other value forces that type on every
            // attachment.
            var attachType = context.GetValue("AttachType", AttachmentTypeEnum.Undefined);

            Log.GetLog().DebugFormat("AddAttachmentHandler, DelegateID: {0}, DocID: {1}, AttachID: {2}, Name: {3},  Url: {4}, Reference: {5}, IsFromViewer: {6}, AttachType: {7}", delegateId, docId, attachId, name, url, reference, isFromViewer, attachType);

            var attachments = new List<Attachment>();
            var illegalAttachmentNames = new List<string>();
            Item result;

            // A link entry needs both Name and Url and is never built for viewer requests. The URL
            // goes into Name and the caption into DisplayText.
            if (!isFromViewer && !String.IsNullOrEmpty(name) && !String.IsNullOrEmpty(url))
            {
                // An empty or whitespace-only LinkAttachmentPrefix setting turns the check off.
                // Otherwise Url must begin with the prefix, so with prefix "abc" the Url "abc/x"
                // passes and "xabc" throws.
                var forbidenPrefix = SettingsModal.Modal.GetServerSettings("LinkAttachmentPrefix", "").Trim();
                if (!String.IsNullOrEmpty(forbidenPrefix) && !url.StartsWith(forbidenPrefix))
                {
                    throw new LogicException(Strings.ValidFormatURL, ServerErrorCodes.RequestPreValidationFailed);
                }

                var attachmentLinkURL = new Attachment
                {
                    AttachID = -1,
                    Name = url,
                    AttachType = attachType != AttachmentTypeEnum.Undefined ? attachType : AttachmentTypeEnum.Link,
                    DisplayText = name
                };

                attachments.Add(attachmentLinkURL);
            }

            Log.GetLog().DebugFormat("AddAttachmentHandler, fiels count: {0}", context.Request.Files.Count);

            for (int index = 0; index < context.Request.Files.Count; index++)
            {
                var file = context.Request.Files[index];

                // A missing or zero-length part fails the whole request rather than being skipped.
                if (file == null || file.ContentLength == 0)
                {
                    throw new LogicException(WebCaptions.EmptyDoc, ServerErrorCodes.BizLogicError);
                }

                string fileName = string.Empty;
                

                // Both branches keep only the text after the last backslash, so "C:\docs\a.txt"
                // becomes "a.txt" and a plain "a.txt" stays as is. The Browser parameter only
                // decides whether the split runs unconditionally.
                if (HttpContextUtils.GetParameterFromContextParams("Browser", "").ToUpper() == "IE")
                {
                    var files = file.FileName.Split('\\');
                    fileName = files[files.Length - 1];
                }
                else
                {
                    fileName = file.FileName;

                    if (fileName.Contains("\\"))
                    {
                        var splitFileName = fileName.Split('\\');
                        fileName = splitFileName[splitFileName.Length - 1];
                    }
                }


                // With several files, an illegal name is recorded and skipped, so the legal files
                // are still saved. When it is the only file, the request fails with the name in
                // the message.
                if (!WebModal.Modal.IsLegalAttachment(fileName))
                {
                    illegalAttachmentNames.Add(fileName);

                    if (context.Request.Files.Count == 1)
                    {
                        throw new LogicException(WebCaptions.AttachmentsNotAllowed + " " + fileName, ServerErrorCodes.RequestPreValidationFailed);
                    }
                    continue;
                }

                // The whole upload is read before the size check. The message arguments are name,
                // actual size, limit and excess, so a 12 MB file against a 10 MB limit reports 2
                // MB over.
                byte[] uploadedBinaryData = this.GetBinaryData(file.InputStream, file.ContentLength);
                var fileSize = uploadedBinaryData.Length;

                if (fileSize > WebModal.Modal.MaximumAttachmentSize())
                {
                    throw new LogicException(string.Format(Validations.AttachmentSizeLimitExceeded,
                        fileName,
                        BytesHelper.FormatBytes(fileSize),
                        BytesHelper.FormatBytes(WebModal.Modal.MaximumAttachmentSize()),
                        BytesHelper.FormatBytes(fileSize - WebModal.Modal.MaximumAttachmentSize())),
                        ServerErrorCodes.BizLogicError);
                }

                // A fieldId of 0, the default, is stored as a null FieldId.
                var attachment = new Attachment { AttachID = -1, Name = fileName, AttachType = attachType != AttachmentTypeEnum.Undefined ? attachType : AttachmentTypeEnum.File, BinaryData = uploadedBinaryData, Size = uploadedBinaryData != null ? uploadedBinaryData.Length : 0, FieldId = fieldId != 0 ? fieldId : (long?)null };
                attachments.Add(attachment);
            }


            // The viewer sends the file as the raw body, not as a multipart part, and its name
            // comes from Name. Here the size check runs before the name check, the reverse of the
            // order in the file loop.
            if (isFromViewer && context.Request.Files.Count == 0 && context.Request.TotalBytes > 0)
            {
                Log.GetLog().Debug("AddAttachmentHandler, isFromViewer");
                var binary = context.Request.BinaryRead(context.Request.TotalBytes);

                if (binary.Length > WebModal.Modal.MaximumAttachmentSize())
                {
                    throw new LogicException(string.Format(Validations.AttachmentSizeLimitExceeded,
                        name,
                        BytesHelper.FormatBytes(binary.Length),
                        BytesHelper.FormatBytes(WebModal.Modal.MaximumAttachmentSize()),
                        BytesHelper.FormatBytes(binary.Length - WebModal.Modal.MaximumAttachmentSize())),
                        ServerErrorCodes.BizLogicError);
                }

                if (!WebModal.Modal.IsLegalAttachment(name))
                {
                    throw new LogicException(WebCaptions.AttachmentsNotAllowed + " " + name, ServerErrorCodes.RequestPreValidationFailed);
                }

                var attachment = new Attachment { AttachID = -1, Name = name, AttachType = attachType != AttachmentTypeEnum.Undefined ? attachType : AttachmentTypeEnum.File, BinaryData = binary, Size = binary != null ? binary.Length : 0, FieldId = fieldId != 0 ? fieldId : (long?)null };
                attachments.Add(attachment);
            }

            Log.GetLog().DebugFormat("AddAttachmentHandler, attachments count: {0}", attachments.Count);

            // An ID that is empty, not an integer or negative adds the collected list. A value
            // such as "15" edits attachment 15's name and URL instead, and the files and body read
            // above are not passed on.
            if (!int.TryParse(attachId, out int id) || id < 0)
            {
                result = WebModal.Modal.AddAttachments(delegateId, docId, attachments, reference, fieldId);
            }
            else
            {
                result = WebModal.Modal.EditURLAttachment(delegateId, docId, id, name, url);
            }

            // Skipped names are joined with ", ", for example "a.exe, b.bat", and sent in a header
            // whose encoding is set to the windows-1255 code page.
            if (illegalAttachmentNames.Count > 0)
            {
                string invalidNames = String.Join(", ", illegalAttachmentNames.ToArray());

                Log.GetLog().DebugFormat("AddAttachmentHandler, illegalAttachmentNames: {0}", invalidNames);
                context.Response.HeaderEncoding = Encoding.GetEncoding("windows-1255");
                context.Response.AddHeader("IllegalAttachments", invalidNames);
            }

            string finalResponse = JSONHelper.ToJSON(result);

            context.Write(finalResponse);
        }

        /// <summary>
        /// Reads up to size bytes; ReadBytes returns a shorter array if the stream ends first.
        /// Disposing the BinaryReader also closes the passed stream, so it cannot be read again
        /// afterwards.
        /// </summary>
        public byte[] GetBinaryData(Stream stream, int size)
        {
            byte[] rawData = null;

            using (var reader = new BinaryReader(stream))
            {
                rawData = reader.ReadBytes(size);
            }

            return rawData;
        }
    }
}
