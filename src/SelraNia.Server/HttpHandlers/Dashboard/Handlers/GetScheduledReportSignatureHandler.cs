/*
 * Returns the scheduled report signatures of one view as JSON. The view ID is read with an int
 * default of -1, widened to long, and passed unchecked to GetScheduledReportSignature.
 */
using System.Collections.Generic;
using static SelraNia.Server.Data.Dashboard.WebModal;
using SelraNia.Server.Utilities;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using SelraNia.Shared.Web.Common.Helpers;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    public class GetScheduledReportSignatureHandler : HandlerBase
    {
        public override void HandleRequest(System.Web.HttpContext context)
        {
            long viewID = context.GetValue("ViewID", -1);
            List<ABReportSignature> signatures = ReportsModal.GetScheduledReportSignature(viewID);
            string strJSON = JSONHelper.ToJSON(signatures);
            context.Write(strJSON);
        }
    }
}
