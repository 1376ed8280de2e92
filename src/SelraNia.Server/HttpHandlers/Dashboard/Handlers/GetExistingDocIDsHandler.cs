/*
 * Loads the caller's principal and the view, then asks GetExistingDocIDsData for the doc IDs that
 * match the template IDs and the solution, and optionally the parents' link field. It returns
 * those doc IDs as JSON.
 */
using System.Collections.Generic;
using System.Web;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Shared.Web.Common.Helpers;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
	// The doc IDs offered by "add existing items" (GetExistingItemsData then loads them); with ReduceParentItems only
	// those the parents' link field FieldID points at.
	public class GetExistingDocIDsHandler : HandlerBase
	{
		public override void HandleRequest(HttpContext context)
		{
			long delegateID = context.GetValue("DelegateID", -1L);
			long viewID = context.GetValue("ViewID", -1L);
			long solutionID = context.GetValue("SolutionID", -1L);
			long fieldID = context.GetValue("FieldID", -1L);
			bool reduceParentItems = context.GetValue("ReduceParentItems", false);
			// Absent TemplateIDs and ParentIDs become empty lists, not null.
			var templateIDs = JSONHelper.ToObject<List<long>>(context.GetValue("TemplateIDs", "[]"));
			var parentIDs = JSONHelper.ToObject<List<long>>(context.GetValue("ParentIDs", "[]"));

			var principal = PrincipalInfo.GetPrincipal(false);
			var view = DashboardModal.Modal.GetView(delegateID, viewID, false);
			// parentLinkIDs and the ref flag are passed as outputs that GetExistingDocIDsData may
			// set, but this handler sends neither back.
			var parentLinkIDs = new List<long>();
			bool parentTemplateContainsField = false;

			List<long> docIDs = DashboardModal.Modal.GetExistingDocIDsData(delegateID, templateIDs, solutionID, principal, view,
				reduceParentItems, parentIDs, fieldID, parentLinkIDs, ref parentTemplateContainsField);

			context.Write(JSONHelper.ToJSONReadOnlyNoNulls(docIDs));
		}
	}
}
