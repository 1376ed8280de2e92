/*
 * Returns as JSON the tracked records that GetTrackedRecords gives for the item DocID as the
 * delegate sees it. Absent IDs are sent as -1.
 */
using System.Web;
using SelraNia.Shared.Web.Common.Helpers;
using static SelraNia.Server.Data.Dashboard.WebModal;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
	public class GetTrackedRecordsHandler : HandlerBase
	{
		public override void HandleRequest(HttpContext context)
		{
			long delegateID = context.GetValue("DelegateID", -1L);
			long docID = context.GetValue("DocID", -1L);

			var trackedRecords = Modal.GetTrackedRecords(delegateID, docID);

			context.Write(trackedRecords.ToJSON());
		}
	}
}
