/*
 * Returns one solution as JSON, for administrators only. The administrator check runs before the
 * SolutionID parameter is read, and a missing ID is passed to GetSolutionByID as -1.
 */
using System;
using System.Web;
using SelraNia.Server.AdminConsole.Security;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Helpers;
using SelraNia.Server.Data.Dashboard;
using DashboardModal = SelraNia.Server.Data.Dashboard.DashboardModal;
namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    public class GetSolutionByIDHandler : HandlerBase
    {
        /// <summary>
        /// Method for getting Solution data
        /// </summary>
        /// <param name="context"></param>
        /// <exception cref="Exception"></exception>
        public override void HandleRequest(HttpContext context)
        {

            SecurityHelper.RestrictAccessToAdministratorOnly();


            var solutionID = context.GetValue("SolutionID", -1L);
           
            SolutionItem solutionItem = DashboardModal.Modal.GetSolutionByID(solutionID);

            // A lookup that yields null becomes an exception carrying the requested ID, so in that
            // case nothing is written to the response.
            if(solutionItem == null)
            {
                throw new Exception("Solution is null, solutionID: " + solutionID);
            }

            var str = solutionItem.ToJSON();
            context.Write(str);
        }
    }
}
