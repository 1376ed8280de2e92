/*
 * Returns the main dashboard payload for the current principal, built from a Selected filter the
 * client sends. It is produced either as RSS or as JSON. Refresh is passed both to the principal
 * lookup and to the data call.
 */
using System.Web;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Base;
using SelraNia.Shared.Web.Common.Helpers;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    public class GetAllDataHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            long delegateID = context.GetValue("DelegateID", -1);
            string selected = context.GetValue("Selected", "{}");
            bool refresh = context.GetValue("Refresh", false);
            string type = context.GetValue("Type", "JSON");
            Selected result = JSONHelper.ToObject<Selected>(selected);
            bool hideDashboard = context.GetValue("HideDashboard", false);
            bool getItems = context.GetValue("GetItems", true);
            
            PrincipalItem principal = PrincipalInfo.GetPrincipal(refresh);
            // An anonymous caller whose principal ID is -1 is given -10, so the data layer
            // receives an ID set apart for anonymous access.
            if (PrincipalInfo.IsAnonymous() && principal.PrincipalID == -1)
            {
                principal.PrincipalID = -10;
            }
            
            string dataAsJSON = "";
            // ToUpper makes the check case-insensitive, so "rss" and "Rss" take the RSS path.
            // Every other value, including the default JSON, takes the JSON path.
            if (type.ToUpper() == "RSS")
            {
                dataAsJSON = DashboardModal.Modal.GetDataRSS(principal.PrincipalID, result, refresh);
            }
            else 
            {
                dataAsJSON = DashboardModal.Modal.GetDataJSON(principal.PrincipalID, result, refresh, getItems, hideDashboard);
            }

            // Both data methods return finished text, so it is written without further
            // serialization.
            context.Write(dataAsJSON);
        }

       
    }
}
