/*
 * Serves one attachment as a file download. It also holds GetMimeType and WriteFile, which the
 * export handlers use to send their bytes.
 */
using System;
using System.IO;
using System.Web;
using SelraNia.Common.Logging;
using SelraNia.Server.Common.Resources;
using static SelraNia.Server.Data.Dashboard.WebModal;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
	// Downloads one attachment (AttachmentHandler redirects its old URLs here).
	public class GetAttachmentHandler : HandlerBase
	{
		public override void HandleRequest(HttpContext context)
		{
			long delegateID = context.GetValue("DelegateID", -1L);
			long docID = context.GetValue("DocID", -1L);
			long attachID = context.GetValue("AttachID", -1L);

			var attachment = Modal.GetAttachment(delegateID, docID, attachID);
			// A missing attachment and one without content give the same permission error, so the
			// caller cannot tell them apart.
			if (attachment == null || attachment.BinaryData == null)
			{
				throw new LogicException(Strings.NoPermissionToPerformActionsOnItem, ServerErrorCodes.PermissionDenied);
			}

			WriteFile(context, attachment.Name, attachment.BinaryData);
		}

		public static string GetMimeType(string extension)
		{
			if (string.IsNullOrEmpty(extension))
			{
				return "application/octet-stream";
			}
			// MimeMapping looks up by file name, so the extension is put on a dummy name, with a
			// dot added if needed. Both "pdf" and ".pdf" map as "file.pdf".
			return MimeMapping.GetMimeMapping("file" + (extension.StartsWith(".") ? extension : "." + extension));
		}

		// Sends a file as the answer, as the export handlers do.
		public static void WriteFile(HttpContext context, string fileName, byte[] data)
		{
			// Clearing headers and content first drops anything already buffered, so the file is
			// the whole response.
			context.Response.Clear();
			context.Response.ClearHeaders();
			context.Response.ClearContent();
			context.Response.AddHeader("content-disposition", "attachment; filename=" + Uri.EscapeDataString(fileName));
			context.Response.AddHeader("Content-Length", data.Length.ToString());
			context.Response.ContentType = GetMimeType(Path.GetExtension(fileName));
			context.Response.BinaryWrite(data);
		}
	}
}
