/*
 * Returns every solution as JSON. The static GetAllSolutions needs no HttpContext, so it can also
 * be called outside a request.
 */
using System.Collections.Generic;
using System.Web;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Helpers;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    public class GetAllSolutionsHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            string json = GetAllSolutions();
            context.Write(json);
        }

        /// <summary>
        /// Reads the solutions from DashboardModal and serializes them as they are, with no
        /// filtering by user here.
        /// </summary>
        public static string GetAllSolutions()
        {
            List<SolutionItem> result = DashboardModal.Modal.GetAllSolutions();
            string json = JSONHelper.ToJSON(result);
           return json;
        }
    }
}
