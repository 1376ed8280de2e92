using System.Collections.Generic;
using System.Web;
using SelraNia.Shared.Web.Common.Helpers;
using static SelraNia.Server.Data.Dashboard.WebModal;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
	// The grid's page of items: the doc IDs come from GetDocIDsByView / GetMultiDashboardOneTileDocIDs.
	public class GetItemsByDocIDHandler : HandlerBase
	{
		public override void HandleRequest(HttpContext context)
		{
			long delegateID = context.GetValue("DelegateID", -1L);
			var docIDs = context.GetValue("DocIDs", "[]").ToObject<List<long>>();

			var items = Modal.GetItems(delegateID, docIDs);

			context.Write(JSONHelper.ToJSON(items));
		}
	}
}
