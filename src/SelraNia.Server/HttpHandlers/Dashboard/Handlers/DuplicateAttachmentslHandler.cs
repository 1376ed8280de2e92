using System.Collections.Generic;
using System.Web;
using SelraNia.Shared.Web.Common.Helpers;
using static SelraNia.Server.Data.Dashboard.WebModal;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
	// Copies attachments of an item to the new item that Reference names (the name is spelled as DataHandler registers it).
	public class DuplicateAttachmentslHandler : HandlerBase
	{
		public override void HandleRequest(HttpContext context)
		{
			long delegateID = context.GetValue("DelegateID", -1L);
			long docID = context.GetValue("DocID", -1L);
			string reference = context.GetValue("Reference", "");
			var attachIDs = context.GetValue("AttachIDs", "[]").ToObject<List<long>>();

			var item = Modal.CopyAttachments(delegateID, docID, reference, attachIDs);

			context.Write(JSONHelper.ToJSON(item));
		}
	}
}
