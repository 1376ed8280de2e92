using System.Collections.Generic;
using System.Web;
using SelraNia.Shared.Web.Common.Helpers;
using static SelraNia.Server.Data.Dashboard.WebModal;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
	// The client polls here for the state of the items it saved asynchronously (SaveItem answers with their GUIDs).
	public class PublishPollingHandler : HandlerBase
	{
		public override void HandleRequest(HttpContext context)
		{
			long delegateID = context.GetValue("DelegateID", -1L);
			var guids = context.GetValue("GUIDs", "[]").ToObject<List<string>>();

			var publishItems = Modal.GetDocPublishStatus(delegateID, guids);

			context.Write(publishItems.ToJSON());
		}
	}
}
