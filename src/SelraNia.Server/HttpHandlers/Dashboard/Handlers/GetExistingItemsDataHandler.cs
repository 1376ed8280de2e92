/*
 * Reads delegate, view, solution, template ID and item ID values from the request, with -1 or an
 * empty JSON array when absent. It then resolves the current principal and the view, hands
 * everything to the dashboard model's existing-items query, and writes the result back as JSON.
 */
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Shared.Web.Common;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Base;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Entities.Views;
using SelraNia.Shared.Web.Common.Helpers;
using System.Collections.Generic;
using System.Data;
using System.Linq.Expressions;
using System.Web;
using SelraNia.Server.Data.Dashboard;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    public class GetExistingItemsDataHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        { 

            long delegateId = context.GetValue("DelegateID", -1);

            long viewId = context.GetValue("ViewID", -1);

            // A missing TemplateIDs falls back to the text "[]", so it parses as an empty list.
            var templateIds = JSONHelper.ToObject<List<long>>(context.GetValue("TemplateIDs", "[]"));

            long solutionID = context.GetValue("SolutionID", -1);

            var principal = PrincipalInfo.GetPrincipal(false);

            // Turns viewId into the ViewItem that GetExistingItemsData takes in place of the raw
            // ID.
            ViewItem viewItem = DashboardModal.Modal.GetView(delegateId, viewId, false);

            string ids = context.GetValue("ids", "[]");

            // The item IDs come from the lower-case "ids" parameter and also default to an empty
            // list.
            var epositoryItemIDs = JSONHelper.ToObject<List<long>>(ids);


            var result = DashboardModal.Modal.GetExistingItemsData(delegateId, templateIds, solutionID, principal,
                viewItem, epositoryItemIDs);

            var json = JSONHelper.ToJSONReadOnlyNoNulls(result);

            context.Write(json);
        }
    }
}
