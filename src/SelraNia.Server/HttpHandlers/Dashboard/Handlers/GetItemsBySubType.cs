/*
 * Returns, as JSON, the items that the dashboard data layer selects for a delegate, solution,
 * template, list of field values and group. It reads the request values, turns the field-value
 * JSON into a list of strings, and swaps a missing delegate for the current principal before
 * running the query.
 */
using SelraNia.Server.Data.Dashboard;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Shared.Resources;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Helpers;
using System.Collections.Generic;
using System.Web;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    public class GetItemsBySubTypeHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            long delegateID = context.GetValue("DelegateID", (long)-1);
            long solutionID = context.GetValue("SolutionID", (long)-1);
            long templateID = context.GetValue("TemplateID", (long)0);
            string fieldValuesJson = context.GetValue("FieldValue", "");
            long groupID = context.GetValue("GroupID", (long)-1);

            List<string> fieldValues = JSONHelper.ToObject<List<string>>(fieldValuesJson);
            SelraNia.Shared.Web.Common.Entities.PrincipalItem principal = PrincipalInfo.GetPrincipal(false, false);
            // -1 is the default passed for DelegateID, so a request without it queries as the
            // signed-in principal; any other value, including 0, is used as given.
            delegateID = (delegateID == -1) ? principal.PrincipalID : delegateID;
            object items = DashboardModal.Modal.GetItemsBySubType(delegateID, solutionID, templateID, fieldValues, groupID);

            string json = JSONHelper.ToJSON((object)items);
            context.Write(json);
        }
    }
}
