using System.Collections.Generic;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Server.Utilities;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Helpers;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    /// <summary>
    /// Returns the hierarchy of related items for one document as a JSON list. Delegate, document,
    /// view and team IDs come from the request, each defaulting to -1 when absent, and are passed
    /// straight to GetItemHierarchy without any checks here.
    /// </summary>
    public class GetDocHierarchyHandler : HandlerBase
    {
        public override void HandleRequest(System.Web.HttpContext context)
        {
            long delegateID = context.GetValue("DelegateID", -1L);
            long docId = context.GetValue("DocID", -1L);
            long viewId = context.GetValue("ViewID", -1L);
            long teamId = context.GetValue("TeamID", -1L);
            List<Item> relationItems = DashboardModal.Modal.GetItemHierarchy(delegateID, docId, viewId, teamId);
            string strJSON = relationItems.ToJSON();
            context.Write(strJSON);
        }
    }
}
