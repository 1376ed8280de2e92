/*
 * Reads the uploaded files and pairs each with an attachment ID by position. Each file is checked
 * for content, an allowed name and the size limit, then the list goes to ReplaceAttachments and
 * the updated item is returned as JSON.
 */
using System.Collections.Generic;
using System.IO;
using System.Web;
using SelraNia.Common.Helpers;
using SelraNia.Common.Logging;
using SelraNia.Shared.Resources.Messages;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Helpers;
using SelraNia.Shared.Web.Resources;
using WebModal = SelraNia.Server.Data.Dashboard.WebModal;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
	// Replaces the content of existing attachments by uploaded files: the n-th file replaces the n-th of AttachIDs.
	public class ReplaceAttachmentHandler : HandlerBase
	{
		public override void HandleRequest(HttpContext context)
		{
			long delegateID = context.GetValue("DelegateID", -1L);
			long docID = context.GetValue("DocID", -1L);
			long attachID = context.GetValue("AttachID", -1L);
			var attachIDs = context.GetValue("AttachIDs", "[]").ToObject<List<long>>();
			// AttachID is used only when AttachIDs is absent or empty and AttachID is positive.
			if (attachIDs.Count == 0 && attachID > 0)
			{
				attachIDs.Add(attachID);
			}

			var attachments = new List<Attachment>();
			// The loop stops at the shorter of the two lists. With three files and two IDs the
			// third file is ignored, and with no files ReplaceAttachments gets an empty list.
			for (int index = 0; index < context.Request.Files.Count && index < attachIDs.Count; index++)
			{
				var file = context.Request.Files[index];
				if (file == null || file.ContentLength == 0)
				{
					throw new LogicException(WebCaptions.EmptyDoc, ServerErrorCodes.BizLogicError);
				}

				// Backslashes become slashes first, so a client path such as C:\docs\a.pdf is cut
				// to a.pdf.
				string fileName = Path.GetFileName(file.FileName.Replace('\\', '/'));
				if (!WebModal.Modal.IsLegalAttachment(fileName))
				{
					throw new LogicException(WebCaptions.AttachmentsNotAllowed + " " + fileName, ServerErrorCodes.RequestPreValidationFailed);
				}

				byte[] data;
				using (var reader = new BinaryReader(file.InputStream))
				{
					data = reader.ReadBytes(file.ContentLength);
				}
				// Every rejected file throws before ReplaceAttachments runs, so one bad file means
				// nothing is replaced.
				if (data.Length > WebModal.Modal.MaximumAttachmentSize())
				{
					throw new LogicException(string.Format(Validations.AttachmentSizeLimitExceeded,
						fileName,
						BytesHelper.FormatBytes(data.Length),
						BytesHelper.FormatBytes(WebModal.Modal.MaximumAttachmentSize()),
						BytesHelper.FormatBytes(data.Length - WebModal.Modal.MaximumAttachmentSize())),
						ServerErrorCodes.BizLogicError);
				}

				attachments.Add(new Attachment { AttachID = attachIDs[index], Name = fileName, BinaryData = data, Size = data.Length });
			}

			var item = WebModal.Modal.ReplaceAttachments(delegateID, docID, attachments);

			context.Write(JSONHelper.ToJSON(item));
		}
	}
}
