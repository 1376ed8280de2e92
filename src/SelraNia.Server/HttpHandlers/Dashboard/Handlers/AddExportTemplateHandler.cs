/*
 * Uploads Excel or Word export templates and returns the resulting template list as JSON.
 * Templates come from an Attachments JSON array in the request or, when that array is empty, from
 * the posted files. Each posted file is checked for emptiness, for an allowed name and for an
 * extension matching AttachType. With a positive ViewID the list goes through
 * ReportsModal.AddExportTemplate and its result is returned; otherwise the list is returned as
 * built. Rejected names are reported in an IllegalAttachments header.
 */
namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    using System.Web;
    using System;
    using SelraNia.Server.Common.StaticFields;
    using Utilities;
    using SelraNia.Common.Logging;
    using SelraNia.Shared.Web.Common.Entities;
    using SelraNia.Shared.Web.Common.Helpers;
    using static SelraNia.Server.Data.Dashboard.WebModal;
    using SelraNia.Common.Types;
    using SelraNia.Server.HttpHandlers.Dashboard;
    using SelraNia.Shared.Web.Common.Entities.Reports;
    using System.Collections.Generic;
    using SelraNia.Shared.Web.Resources;
    using System.Linq;

    [HandlerEntityKey("AddExportTemplate.handler")]
    public class AddExportTemplateHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            long principalID = context.GetValue("DelegateID", -1L);
            long viewID = context.GetValue("ViewID", -1L);
            string lang = context.GetValue("Lang", "");
            int attachType = context.GetValue("AttachType", (int)AttachmentTypeEnum.ExportTemplateExcel);
            string attachmentJSON = context.GetValue("Attachments", "[]");
            List<ExportTemplate> tAttachments = new List<ExportTemplate>();
            // The deserialized list replaces the empty one above, and posted files are read only
            // when it has no items.
            tAttachments = JSONHelper.ToObject<List<ExportTemplate>>(attachmentJSON);
            List<string> illegalAttachments = new List<string>();
            if (tAttachments.Count == 0)
            {
                for (int i = 0; i < context.Request.Files.Count; i++)
                {
                    HttpPostedFile file = context.Request.Files[i];
                    // A missing or zero-length file aborts the whole request with a
                    // LogicException, even when earlier files passed.
                    if (file == null || file.ContentLength == 0)
                    {
                        throw new LogicException(WebCaptions.EmptyDoc, ServerErrorCodes.GeneralAppError);
                    }
                    string fileName = string.Empty;

                    // Names are cut to the part after the last backslash, so a client path such as
                    // C:\docs\t.xlsx becomes t.xlsx. The IE branch always splits and the other
                    // splits only when a backslash is present, which gives the same result.
                    if (HttpContextUtils.GetParameterFromContextParams<string>("Browser", "").ToUpper() == "IE")
                    {
                        string[] chunks = file.FileName.Split('\\');
                        fileName = chunks[chunks.Length - 1];
                    }
                    else
                    {
                        fileName = file.FileName;
                        if (fileName.Contains("\\"))
                        {
                            string[] chunks = fileName.Split('\\');
                            fileName = chunks[chunks.Length - 1];
                        }
                    }
                    // A name that fails IsLegalAttachment is recorded. When it is the only posted
                    // file the request fails; otherwise this file is skipped and the rest are
                    // still processed.
                    if (!Modal.IsLegalAttachment(fileName))
                    {
                        illegalAttachments.Add(fileName);
                        if (context.Request.Files.Count == 1)
                        {
                            throw new LogicException(WebCaptions.AttachmentsNotAllowed + " " + fileName, ServerErrorCodes.GeneralAppError);
                        }
                        else
                            continue;

                    }
                    string extension = System.IO.Path.GetExtension(fileName).ToLower();
                    // Because the extension is lowercased, .XLSX passes. Excel templates need .xls
                    // or .xlsx and Word templates need .dot or .dotx, and other AttachType values
                    // are not checked here. A mismatch throws even in a multi-file upload.
                    if ((attachType == (int)SelraNia.Common.Types.AttachmentTypeEnum.ExportTemplateExcel && extension != ".xls" && extension != ".xlsx")
                        || (attachType == (int)SelraNia.Common.Types.AttachmentTypeEnum.ExportTemplateWord && extension != ".dotx" && extension != ".dot"))
                    {
                        throw new LogicException(WebCaptions.AttachmentsNotAllowed + " " + fileName, ServerErrorCodes.GeneralAppError);
                    }
                    // The whole upload is read into memory, and disposing the reader afterwards
                    // also closes the file's input stream.
                    byte[] data = GetBinaryData(file.InputStream, file.ContentLength);


                    SelraNia.Common.Types.AttachmentTypeEnum type = (SelraNia.Common.Types.AttachmentTypeEnum)attachType;
                    // New templates get AttachID -1 and take the Lang parameter as their Interface
                    // value.
                    ExportTemplate att = new ExportTemplate() { AttachID = -1, Name = fileName, AttachType = type, BinaryData = data,Interface=lang };
                    tAttachments.Add(att);
                }
            }
            if (viewID > 0)
            {
                // The list returned by ReportsModal replaces the input and is what gets
                // serialized.
                tAttachments = ReportsModal.AddExportTemplate(principalID, viewID, attachType, tAttachments);
            }
            else
            {
                // Without a view, the templates are copied into a new list in the same order and
                // returned as sent.
                List<ExportTemplate> result = new List<ExportTemplate>();
                foreach (var template in tAttachments)
                {
                    result.Add(template);
                }
                tAttachments = result;
            }

            if (illegalAttachments.Count > 0)
            {
                // The encoding is set before the header is added so the rejected file names are
                // encoded as windows-1255.
                context.Response.HeaderEncoding = System.Text.Encoding.GetEncoding("windows-1255");
                context.Response.AddHeader("IllegalAttachments", String.Join(", ", illegalAttachments.ToArray()));
            }
            // Enums are serialized as integers, and Write logs the JSON when response logging is
            // on.
            string JSON = JSONHelper.ToJSONEnumInt(tAttachments, true);
            context.Write(JSON);
        }

        /// <summary>
        /// Reads up to size bytes; ReadBytes returns fewer if the stream ends early.
        /// </summary>
        public byte[] GetBinaryData(System.IO.Stream stream, int size)
        {
            byte[] data = null;
            using (System.IO.BinaryReader br = new System.IO.BinaryReader(stream))
            {
                data = br.ReadBytes(size);
            }
            return data;
        }
    }
}
