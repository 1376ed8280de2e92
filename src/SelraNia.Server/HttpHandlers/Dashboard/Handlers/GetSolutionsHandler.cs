using static SelraNia.Server.AdminConsole.AdminModal;
using SelraNia.Server.AdminConsole.Security;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Server.Utilities;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Helpers;
using System.Collections.Generic;
using System.Web;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    /// <summary>
    /// Returns all solutions as JSON, and only after the administrator check for the given delegate
    /// has passed. With IsGetSolutionsCountLicense set, the list is wrapped together with the
    /// licensed solution count. Otherwise the bare list is returned.
    /// </summary>
    public class GetSolutionsHandler : HandlerBase
    {

        public override void HandleRequest(HttpContext context)
        {
            long delegateId = context.GetValue("DelegateId", -1L);
            // The check comes before any data is read, so a caller who fails it gets no solution
            // data.
            SecurityHelper.RestrictAccessToAdministratorOnly(delegateId);
            bool isGetSolutionsCountLicense = context.GetValue("IsGetSolutionsCountLicense", false);
            List<SolutionItem> solutions = DashboardModal.Modal.GetAllSolutions(0, true);
            string strJSON = "";
            if (isGetSolutionsCountLicense)
            {
                int solutionsCountLicense = LicenseLogic.GetSolutionsCountLicense();
                // The response shape depends on the flag: an object {Solutions,
                // SolutionsCountLicense} here, and a bare array in the else branch. Clients must
                // parse it to match.
                strJSON = new { Solutions = solutions, SolutionsCountLicense = solutionsCountLicense }.ToJSON();
            }
            else
            {
                strJSON = solutions.ToJSON();
            }
            context.Write(strJSON);
        }
    }
}
