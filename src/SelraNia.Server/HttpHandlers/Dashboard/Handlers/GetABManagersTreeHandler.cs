/*
 * Returns as JSON the employee tree that GetEmployeeTree builds for the view, optionally narrowed
 * by a query and by doc IDs.
 */
using System.Collections.Generic;
using System.Web;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Shared.Web.Common.Helpers;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
	public class GetABManagersTreeHandler : HandlerBase
	{
		public override void HandleRequest(HttpContext context)
		{
			long delegateID = context.GetValue("DelegateID", -1L);
			long viewID = context.GetValue("ViewID", -1L);
			string query = context.GetValue("Query", (string)null);
			string docIDsJSON = context.GetValue("DocIDs", "");
			// An empty or absent DocIDs value is passed as null, not as an empty list.
			List<long> docIDs = string.IsNullOrEmpty(docIDsJSON) ? null : docIDsJSON.ToObject<List<long>>();

			var tree = DashboardModal.Modal.GetEmployeeTree(delegateID, viewID, query, docIDs);

			context.Write(JSONHelper.ToJSON(tree));
		}
	}
}
