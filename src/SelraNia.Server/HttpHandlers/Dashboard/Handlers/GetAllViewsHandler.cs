/*
 * Lists the views of a solution for a delegate and returns them as JSON, using the current
 * principal when no delegate is given.
 */
using System.Collections.Generic;
using System.Web;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Shared.Web.Common.Entities.Views;
using SelraNia.Shared.Web.Common.Helpers;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    public class GetAllViewsHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            int solutionId = context.GetValue("SolutionID", -1);
            long delegateID = context.GetValue("DelegateID", -1);
            bool refresh = context.GetValue("Refresh", false);
            // A DelegateID of -1 means the caller's own views, so PrincipalInfo supplies that ID.
            if (delegateID == -1)
            {
                delegateID = PrincipalInfo.GetPrincipal().PrincipalID;
            }
            // Refresh is passed through to GetAllViews, and a missing SolutionID is passed on as
            // -1.
            List<ViewItem> result = DashboardModal.Modal.GetAllViews(delegateID , solutionId, refresh);
            string json = JSONHelper.ToJSON(result);
           
            context.Write(json);
        }
    }
}
