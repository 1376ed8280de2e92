using System.Collections.Generic;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Server.Utilities;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Helpers;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    /// <summary>
    /// Returns the rights that apply to a list of solutions for one access right, as JSON. The
    /// solution IDs arrive as a JSON array, defaulting to an empty list, and AccessRight defaults
    /// to -1. Both are passed on without any checks here.
    /// </summary>
    internal class GetSolutionRightsHandler : HandlerBase
    {
        public override void HandleRequest(System.Web.HttpContext context)
        {
            List<long> solutionIds = context.GetValue("SolutionIds", "[]").ToObject<List<long>>();
            int accessRight = context.GetValue("AccessRight", -1);
            List<SolutionRight> solutionRights = DashboardModal.Modal.GetSolutionRights(solutionIds, accessRight);
            
            string strJSON = solutionRights.ToJSON();
            context.Write(strJSON);
        }
    }
}
