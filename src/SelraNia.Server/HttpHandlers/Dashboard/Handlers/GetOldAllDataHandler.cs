/*
 * Loads the main dashboard data for a delegate, view, solution, statistic and group taken from the
 * request, defaulting to -1 or false. It resolves the principal, refreshing it when Refresh is
 * set, and maps an anonymous caller with no ID to -10. It then fetches the data, optionally wraps
 * it as a script, stores the final selection in a cookie and writes the response.
 */
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Shared.Web.Common;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Base;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Entities.Views;
using SelraNia.Shared.Web.Common.Helpers;
using fastJSON;
using System.Linq.Expressions;
using System.Web;
using SelraNia.Server.Data.Dashboard;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    public class GetOldAllDataHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {                   
                             
                long delegateId          = context.GetValue("DelegateID",    -1);
                long viewId              = context.GetValue("ViewID",        -1);
                long solutionID          = context.GetValue("SolutionID",    -1);
                bool refresh             = context.GetValue("Refresh", false);
                bool dispachMode         = context.GetValue("DispachMode", false);
                bool isScript            = context.GetValue("IsScript", false);
                string query             = context.GetValue("Query", (string)null);
                long groupID             = context.GetValue("GroupID", -1);
                long statisticID         = context.GetValue("StatisticID", -1);
                // DashboardType selects the module, with Dashboard when absent.
                ModuleTypeEnum            moduleType = context.GetValue("DashboardType", ModuleTypeEnum.Dashboard);

                var principal = PrincipalInfo.GetPrincipal(refresh);
                bool automaticAnonymous = PrincipalInfo.IsAnonymous();
                // Only an anonymous caller whose principal ID is still -1 gets -10, so GetOldData
                // sees -10 rather than -1.
                if (automaticAnonymous && principal.PrincipalID == -1)
                {
                    principal.PrincipalID = -10;
                }
                // The four IDs go by ref, so GetOldData can replace them. Refresh is passed in two
                // argument positions.
                var json = DashboardModal.Modal.GetOldData(principal.PrincipalID, ref delegateId, ref viewId, ref solutionID, ref statisticID, query, refresh, refresh, dispachMode, groupID, moduleType);
                if (isScript)
                {
                    // JavaScriptStringEncode escapes quotes, backslashes and control characters so
                    // the JSON fits inside the single-quoted literal handed to $.parseJSON.
                    json = "window.MainData = $.parseJSON('" + HttpUtility.JavaScriptStringEncode(json) + "');";
                }
                // This runs after GetOldData, so the cookie holds any IDs that call replaced
                // rather than only the request's values.
                DashboardModal.Modal.SaveCookie(context,delegateId, solutionID, viewId, groupID, moduleType, statisticID);
                context.Write(json);

        }
    }
}
