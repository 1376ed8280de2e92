using System.Web;
using SelraNia.Common.Types;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Helpers;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
	// The item's print preview (its template's print file filled in) as a PDF or Word attachment; the client
	// downloads it through DownloadBase64Attachment.
	public class GetPrintPreviewHandler : HandlerBase
	{
		public override void HandleRequest(HttpContext context)
		{
			long delegateID = context.GetValue("DelegateID", -1L);
			long docID = context.GetValue("DocID", -1L);
			string header = context.GetValue("Header", "");
			Selected selected = JSONHelper.ToObject<Selected>(context.GetValue("Selected", "{}"));
			ExportType exportType = context.GetValue<ExportType>("ExportType", ExportType.Pdf);

			var preview = new PrintPreviewAspose(delegateID, docID, AttachmentTypeEnum.PrintPreview, selected, header);
			Attachment attachment = preview.GetAttachmentByType(exportType);

			context.Write(JSONHelper.ToJSON(attachment));
		}
	}
}
