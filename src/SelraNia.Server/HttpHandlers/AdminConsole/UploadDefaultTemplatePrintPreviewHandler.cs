/*
 * Saves an uploaded file as the default template print preview for a language and document type,
 * for the administrator role only. Only the first non-empty uploaded file is used. The response is
 * a true message whether or not a file was saved.
 */
using SelraNia.Server.AdminConsole;
using SelraNia.Server.AdminConsole.Security;
using SelraNia.Server.Common.Resources;
using SelraNia.Server.HttpHandlers.Dashboard;
using SelraNia.Shared.Web.Common.Entities;
using System.Web;
using cm = SelraNia.Shared.Web.Common.Helpers.ClientMessage<bool>;
using SelraNia.Shared.Web.Common.Helpers;

namespace SelraNia.Server.HttpHandlers.AdminConsole
{
	public class UploadDefaultTemplatePrintPreviewHandler : HandlerBase
	{
		public override void HandleRequest(HttpContext context)
		{
			SecurityHelper.RestrictAccessToAdministratorOnly();

			// Lang defaults to "en-US" and DocType to 1 when they are not posted.
			string Lang = context.GetValue("Lang", "en-US");

			var DocType = context.GetValue<int>("DocType", 1);

			string res = "";
			HttpPostedFile file = null;
			// Empty or missing entries are passed over, and the first non-empty file stops the
			// search.
			for (int iFile = 0; iFile < context.Request.Files.Count; iFile++)
			{
				HttpPostedFile postedFile = context.Request.Files[iFile];
				if (postedFile != null && postedFile.ContentLength != 0)
				{
					file = postedFile;
					break;
				}
			}
			// With no usable file, nothing is saved, yet the same true response below is still
			// written.
			if (file != null)
			{
				global::SelraNia.Server.Data.Dashboard.TemplateModal.Modal.SaveDefaultTemplatePrintPreview(file, Lang, DocType);
			}
            var successObj = new cm(true);
            context.Write(successObj.ToJSONReadOnly(true));
		}
	}
}
