/*
 * Accepts one or more uploaded files for the record identified by DelegateID and stores them as
 * attachments through Modal.AddAttachments. Each posted file has any backslash path stripped from
 * its name, is checked against the allowed types and then against the size limit, and is read
 * fully into memory. Accepted files are collected first and saved in one call after the loop. The
 * new IDs are returned as JSON, and the names of any skipped files are returned in a response
 * header.
 */
using SelraNia.Server.HttpHandlers.Dashboard;
using System;
using System.Collections.Generic;
using System.Web;
using SelraNia.Common.Logging;
using SelraNia.Server.Utilities;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Common.Types;
using static SelraNia.Server.Data.Dashboard.WebModal;
using SelraNia.Common.Helpers;
using SelraNia.Shared.Web.Resources;
using SelraNia.Shared.Resources;
using SelraNia.Shared.Web.Common.Helpers;
using Messages = SelraNia.Shared.Resources.Messages;
using cn = SelraNia.Shared.Web.Common.Helpers.ClientNotification<System.Collections.Generic.List<long>>;

namespace SelraNia.Server.HttpHandlers.AdminConsole
{
    public class AddAttachmentFileHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            long delegateID = context.GetValue("DelegateID", -1L);
            string name = context.GetValue("Name", "");

            List<Attachment> attachments = new List<Attachment>();
            List<string> illegalAttachments = new List<string>();
            // The Browser value comes from HttpContextUtils rather than from the request form;
            // when it is "IE" (in any case), the file name is always split on backslashes.
            string browser = HttpContextUtils.GetParameterFromContextParams("Browser", "");

            // Because AddAttachments runs only after this loop, an exception for any file (empty,
            // not allowed as the only file, or too large) means none of the files in the request
            // are stored.
            for (int iFile = 0; iFile < context.Request.Files.Count; iFile++)
            {
                HttpPostedFile file = context.Request.Files[iFile];

                if (file == null || file.ContentLength == 0)
                {
                    throw new LogicException(WebCaptions.EmptyDoc, ServerErrorCodes.Validation);
                }

                string fileName = string.Empty;
                // Both branches keep only the text after the last backslash, so "C:\docs\a.pdf"
                // becomes "a.pdf", while "a.pdf" is left unchanged.
                if (browser.ToUpper() == "IE")
                {
                    var fileParts = file.FileName.Split('\\');
                    fileName = fileParts[fileParts.Length - 1];
                }
                else
                {
                    fileName = file.FileName;
                    if (fileName.Contains("\\"))
                    {
                        var fileParts = fileName.Split('\\');
                        fileName = fileParts[fileParts.Length - 1];
                    }
                }

                // A single disallowed file fails the whole request, but with several files the
                // disallowed ones are only recorded and skipped, so the valid ones still upload.
                if (!Modal.IsLegalAttachment(fileName))
                {
                    illegalAttachments.Add(fileName);
                    if (context.Request.Files.Count == 1)
                    {
                        throw new LogicException(WebCaptions.AttachmentsNotAllowed + " " + fileName, ServerErrorCodes.AttachmentNotAllowedByConfiguration);
                    }

                    continue; // skip illegal file but proceed with multiple files upload
                }

                // The size check is made on the bytes actually read, not on the declared
                // ContentLength.
                var binaryData = GetBinaryData(file.InputStream, file.ContentLength);
                var length = binaryData.Length;
                // Example: with a 10 MB limit and a 12 MB file, the message receives the name, "12
                // MB", "10 MB" and the 2 MB excess, each formatted by BytesHelper.FormatBytes.
                if (length > Modal.MaximumAttachmentSize())
                {
                    throw new LogicException(string.Format(Messages.Validations.AttachmentSizeLimitExceeded, fileName, BytesHelper.FormatBytes(length), BytesHelper.FormatBytes(Modal.MaximumAttachmentSize()), BytesHelper.FormatBytes(length - Modal.MaximumAttachmentSize())), ServerErrorCodes.Validation);
                }
                Attachment entity = new Attachment
                {
                    AttachID = -1L,
                    Name = fileName,
                    AttachType = AttachmentTypeEnum.Attachment,
                    BinaryData = binaryData,
                    Size = binaryData != null ? binaryData.Length : 0,
                };

                attachments.Add(entity);
            }

            List<long> res = Modal.AddAttachments(delegateID, attachments);

            if (illegalAttachments.Count > 0)
            {
                // The header encoding is set before AddHeader so that the joined skipped file
                // names are written with this encoding.
                context.Response.HeaderEncoding = System.Text.Encoding.GetEncoding("windows-1255");
                context.Response.AddHeader("IllegalAttachments", string.Join(", ", illegalAttachments.ToArray()));
            }
            var output = JSONHelper.ToJSON(new cn(res));
            context.Write(output);
        }

        /// <summary>
        /// BinaryReader.ReadBytes returns fewer than size bytes if the stream ends early. Disposing
        /// the reader also disposes the posted file's input stream, so it can't be read again
        /// afterwards.
        /// </summary>
        public byte[] GetBinaryData(System.IO.Stream stream, int size)
        {
            byte[] binaryData = null;
            using (System.IO.BinaryReader r = new System.IO.BinaryReader(stream))
            {
                binaryData = r.ReadBytes(size);
            }
            return binaryData;
        }
    }
}
