/*
 * Returns the influencing tables to principals with reporting allowed. Everyone else receives a
 * newly constructed, unfilled InfluencingTables object, so the response has the same shape either
 * way.
 */
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using static SelraNia.Server.Data.Dashboard.InfluencingModal;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.InfluencingTables;
using SelraNia.Shared.Web.Common.Helpers;
using System.Web;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers.Templates
{
    public class GetInfluencingTablesHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            PrincipalItem principal = PrincipalInfo.GetPrincipal();
            // This default instance is what gets serialized when IsReportingAllowed is false.
            InfluencingTables influencingTables = new InfluencingTables();
            if (principal.IsReportingAllowed)
            {
                influencingTables = Modal.GetInfluencingTables();
            }
            var result = JSONHelper.ToJSONReadOnly(influencingTables, true);
            context.Write(result);

        }
    }
}
