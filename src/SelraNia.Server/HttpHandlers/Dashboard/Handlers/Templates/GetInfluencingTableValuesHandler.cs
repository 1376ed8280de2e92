/*
 * Returns the influencing-table values for a field that match a search string, but only to
 * principals with reporting allowed. Everyone else gets an empty JSON array.
 */
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using static SelraNia.Server.Data.Dashboard.InfluencingModal;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Helpers;
using System.Collections.Generic;
using System.Web;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers.Templates
{
    public class GetInfluencingTableValuesHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            PrincipalItem principal = PrincipalInfo.GetPrincipal();
            string Str = context.GetValue("Str", "");
            long FieldID = context.GetValue("FieldID", -1L);

            // Starts empty so that a principal without IsReportingAllowed still receives a valid,
            // empty list instead of an error.
            List<string> values = new List<string>();
            if (principal.IsReportingAllowed)
            {
                values = Modal.GetInfluencingTableValues(FieldID, Str);
            }
            var result = JSONHelper.ToJSONReadOnly(values, true);
            context.Write(result);
        }
    }
}
