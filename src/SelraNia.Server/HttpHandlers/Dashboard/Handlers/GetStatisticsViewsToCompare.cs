/*
 * Loads the data of several statistic views for a delegate and returns it as JSON, with one inner
 * list of items per view. The view IDs arrive as a JSON array of strings and are parsed to numbers
 * before the query, and the serialized output goes through the illegal-character replacement
 * before it is written.
 */
using SelraNia.Common.Logging;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Shared.Resources;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Helpers;
using System.Collections.Generic;
using System.Web;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    public class GetStatisticsViewsToCompareHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            long delegateID = context.GetValue("DelegateID", (int)-1);

            string viewIDsString = context.GetValue("ViewIDs", "");
            List<string> viewIDsStrings = JSONHelper.ToObject<List<string>>(viewIDsString);
            List<long> viewIDs = new List<long>();
            // Entries that are not valid long values are dropped silently, so ["5","x","7"]
            // becomes [5, 7], and the remaining IDs keep their order.
            foreach (string idStr in viewIDsStrings)
            {

                long id = 0;
                if (long.TryParse(idStr, out id))
                {
                    viewIDs.Add(id);
                }
            }
            List<List<SelraNia.Shared.Web.Common.Entities.Item>> items = DashboardModal.Modal.GetStatisticViewData(delegateID, viewIDs);
            string json = JSONHelper.ToJSON(items);
            // The replacement runs on the serialized text after ToJSON, so it acts on the final
            // string sent to the client.
            json = SelraNia.Shared.Web.Common.Helpers.IllegalCharacters.ReplaceJSON(json, true);
            context.Write(json);
        }
    }
}
