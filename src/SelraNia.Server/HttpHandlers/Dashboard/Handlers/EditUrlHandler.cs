/*
 * Edits a URL attachment on a document for a delegate and writes the resulting item back as JSON.
 * The edit runs only when DocID is positive. Otherwise newUrlAttachment stays null, and that null
 * is what gets serialized.
 */
using static SelraNia.Server.Data.Dashboard.WebModal;
using SelraNia.Server.HttpHandlers;
 using SelraNia.Shared.Web.Common.Helpers;
using System.Web;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Server.Data.Dashboard.BusinessLogic;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
	public class EditUrlHandler : HandlerBase
	{
		public override void HandleRequest(HttpContext context)
		{

			// Each id falls back to -1, but only DocID is checked before the edit.
			var delegateId = context.GetValue("DelegateID", -1L);
			var docId = context.GetValue("DocID", -1L);
			var attachId = context.GetValue("AttachID", -1L);
            var name = context.GetValue("Name", "");
            var url = context.GetValue("Url", "");

			Item newUrlAttachment = null;

			if (docId > 0)
			{
				newUrlAttachment = Modal.EditURLAttachment(delegateId, docId, attachId, name, url);
			}

			var result = newUrlAttachment.ToJSON();
			context.Write(result);
		}
	}
}
