/*
 * Loads the view's print template, fills it once per requested item through PrintPreviewAspose,
 * and sends the results. A single file is sent as is; otherwise all files are packed into one zip.
 * Items whose preview comes back without content are dropped without notice.
 */
using System.Collections.Generic;
using System.IO;
using System.Web;
using ICSharpCode.SharpZipLib.Zip;
using SelraNia.Common.Logging;
using SelraNia.Common.Types;
using SelraNia.Server.Common.Resources;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Server.Logic;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Helpers;
using WebModal = SelraNia.Server.Data.Dashboard.WebModal;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
	// Prints the view's items (DocIDs, or all the view's items) with the print template added to the view for the
	// user's language (AddExportTemplate); one file, or a zip of one file per item.
	public class PrintPreviewExportHandler : HandlerBase
	{
		public override void HandleRequest(HttpContext context)
		{
			long delegateID = context.GetValue("DelegateID", -1L);
			long viewID = context.GetValue("ViewID", -1L);
			var docIDs = JSONHelper.ToObject<List<long>>(context.GetValue("DocIDs", "[]"));
			ExportType exportType = context.GetValue<ExportType>("ExportType", ExportType.Pdf);

			var template = WebModal.ReportsModal.GetPrintPreviewExportTemplate(viewID, delegateID);
			// Without a template or its bytes, the whole export fails before any item is
			// processed.
			if (template == null || template.BinaryData == null)
			{
				throw new LogicException(Strings.AnAttachmentInTheCorrectFormatNotFound, ServerErrorCodes.GeneralError);
			}

			// An empty DocIDs list means all items of the view. An unknown view leaves the list
			// empty.
			if (docIDs.Count == 0)
			{
				var view = DashboardModal.Modal.GetView(delegateID, viewID);
				if (view != null)
				{
					docIDs = GridLogic.Modal.GetDocIDsByView(delegateID, view);
				}
			}

			var files = new List<KeyValuePair<long, Attachment>>();
			foreach (long docID in docIDs)
			{
				var templateAttachment = new Attachment
				{
					AttachID = template.AttachID,
					Name = template.Name,
					AttachType = AttachmentTypeEnum.Template,
					BinaryData = template.BinaryData,
					Size = template.BinaryData.Length
				};
				var preview = new PrintPreviewAspose(delegateID, docID, templateAttachment, AttachmentTypeEnum.PrintPreview, null, "");
				var file = preview.GetAttachmentByType(exportType, true);
				if (file != null && file.BinaryData != null)
				{
					files.Add(new KeyValuePair<long, Attachment>(docID, file));
				}
			}

			// With zero files the code falls through to the zip branch and sends an archive with
			// no entries.
			if (files.Count == 1)
			{
				GetAttachmentHandler.WriteFile(context, files[0].Value.Name, files[0].Value.BinaryData);
				return;
			}

			using (var ms = new MemoryStream())
			{
				using (var zip = new ZipOutputStream(ms))
				{
					// Setting IsStreamOwner to false keeps ms open when the zip is disposed. That
					// way ms.ToArray() below still gets the finished archive, central directory
					// included.
					zip.IsStreamOwner = false;
					var names = new HashSet<string>();
					foreach (var file in files)
					{
						string name = file.Value.Name;
						// A repeated entry name gets the item's DocID in front. For example, two
						// files named "Offer.pdf" from items 12 and 15 become "Offer.pdf" and
						// "15_Offer.pdf".
						if (!names.Add(name))
						{
							name = file.Key + "_" + name;
							names.Add(name);
						}
						zip.PutNextEntry(new ZipEntry(name));
						zip.Write(file.Value.BinaryData, 0, file.Value.BinaryData.Length);
						zip.CloseEntry();
					}
				}
				GetAttachmentHandler.WriteFile(context, Strings.PrintPreviewExport + ".zip", ms.ToArray());
			}
		}
	}
}
