/*
 * Saves a list of dashboard labels posted as JSON in Labels through DashboardModal.SaveLabels and
 * returns the string dictionary it produces.
 */
using System.Collections.Generic;
using System.Web;
using static SelraNia.Server.Data.Dashboard.DashboardModal;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Helpers;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    public class SaveDashboardLabelsHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            string labels = context.GetValue("Labels", "");

            // A missing Labels value reaches the JSON reader as an empty string.
            var dashboardLabels = JSONHelper.ToObject<List<DashboardLabel>>(labels);
            
            Dictionary<string, string> result = Modal.SaveLabels(dashboardLabels);

            string finalResponse = JSONHelper.ToJSON(result);
            context.Write(finalResponse);
        }
    }
}
