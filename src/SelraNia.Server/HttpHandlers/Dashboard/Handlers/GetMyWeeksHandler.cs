/*
 * Returns as JSON the MyWeekDayItem list that DashboardModal.GetMyWeek produces for a principal.
 */
using System.Collections.Generic;
using System.Web;
using SelraNia.Server.Common;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using static SelraNia.Server.Data.Dashboard.DashboardModal;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Helpers;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    public class GetMyWeeksHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            PrincipalItem auditUser = PrincipalInfo.GetPrincipal();
            long delegateId = context.GetValue("DelegateID", -1L);
            // A missing DelegateID, or an explicit -1, falls back to the caller's own PrincipalID,
            // so users see their own week by default.
            if (delegateId == -1)
            {
                delegateId = auditUser.PrincipalID;
            }
            List<MyWeekDayItem> myWeek = Modal.GetMyWeek(delegateId);

            string finalResponse = JSONHelper.ToJSON(myWeek);
            context.Write(finalResponse);
        }
    }
}
