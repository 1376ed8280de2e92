/*
 * Builds a new, unsaved item for a template from an uploaded e-mail file and returns it as JSON.
 * The first uploaded file is required. Its name is reduced to the last part after any backslash,
 * and its extension is read from the text after the last dot. Only eml and msg files, in any case,
 * are read into memory and passed to GetNewItemFromEmail. Any other extension gets an Error object
 * whose message says the file type is unsupported.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SelraNia.Common.Logging;
using SelraNia.Server.AdminConsole.Security;
using static SelraNia.Server.Data.Dashboard.FilesModal;
using SelraNia.Server.Utilities;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Base;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Entities.Templates;
using SelraNia.Shared.Web.Common.Helpers;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    public class GetNewItemFromEmailHandler : HandlerBase
    {
        public override void HandleRequest(System.Web.HttpContext context)
        {
            int templateID = context.GetValue("TemplateID", -1);
            int delegateID = context.GetValue("DelegateID", -1);
            // Files[0] assumes at least one file was posted; an empty upload throws here.
            System.Web.HttpPostedFile file = context.Request.Files[0];
            string fileName = string.Empty;
            // Both branches keep only the text after the last backslash. For example
            // "C:\mail\note.EML" becomes "note.EML", while a name without backslashes is kept
            // whole.
            if (HttpContextUtils.GetParameterFromContextParams("Browser", "").ToUpper() == "IE")
            {
                string[] files = file.FileName.Split('\\');
                fileName = files[files.Length - 1];
            }
            else
            {
                fileName = file.FileName;
                if( fileName.Contains("\\")) {
                    string[] files = fileName.Split('\\');
                    fileName = files[files.Length - 1];
                }
            }
            // Empty entries are removed, so "note.EML" gives ["note", "EML"], and the extension is
            // "EML", which matches eml. A name without a dot, such as "note", gives the extension
            // "note" and is rejected.
            List<string> splitedFileName = fileName.Split(new[] { "." }, StringSplitOptions.RemoveEmptyEntries).ToList();
            // An empty file name gives no parts, so neither branch runs and nothing is written to
            // the response.
            if (splitedFileName != null && splitedFileName.Count > 0)
            {
                var extensionFile = splitedFileName[splitedFileName.Count - 1];
                if (extensionFile.ToLower() == "eml" || extensionFile.ToLower() == "msg")
                {
                    // The upload is copied into a byte array, and a MemoryStream over it is what
                    // GetNewItemFromEmail reads.
                    byte[] actualData = GetBinaryData(file.InputStream, file.ContentLength);
                    MemoryStream ms = new MemoryStream(actualData);
                    var itemFromMailMessage = Modal.GetNewItemFromEmail(templateID, delegateID, ms);
                    string strJSON = JSONHelper.ToJSON(itemFromMailMessage);
                    context.Write(strJSON);
                }
                else
                {
                    Log.GetLog().Debug("Un supported file type: extension file: " + extensionFile.ToLower());
                    Error error = new Error
                    {
                        FullException = "",
                        ErrorMsg = SelraNia.Server.Common.Resources.Strings.UnSupportedFileType
                    };
                    context.Write(error.ToJSON());
                }
            }
        }

        /// <summary>
        /// Reads up to size bytes from the stream. ReadBytes returns fewer bytes if the stream ends
        /// early. Disposing the BinaryReader also closes the stream it wraps, so the stream cannot
        /// be read again after this call.
        /// </summary>
        public byte[] GetBinaryData(Stream stream, int size)
        {
            byte[] result = null;
            using (BinaryReader reader = new BinaryReader(stream))
            {
                result = reader.ReadBytes(size);
            }
            return result;
        }
    }
}
