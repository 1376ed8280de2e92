/*
 * Returns the full record of one user or group, chosen by the request's PrincipalID, as JSON to
 * administrators.
 */
using System.Web;

using SelraNia.Common.Entities.Objects;

using PrincipalItem = SelraNia.Shared.Web.Common.Entities.PrincipalItem;

using SelraNia.Server.AdminConsole.Security;
using AdminModal = SelraNia.Server.AdminConsole.AdminModal;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Server.HttpHandlers.Dashboard;
using SelraNia.Shared.Web.Common.Helpers;
using SelraNia.Server.AdminConsole;

namespace SelraNia.Server.HttpHandlers.AdminConsole
{
    public class GetUserOrGroupHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            SecurityHelper.RestrictAccessToAllAdministrators();

            PrincipalItem principalItem = PrincipalInfo.GetPrincipal(false, false);

            // Without a PrincipalID the value is -1, which is passed on to GetFullPrincipal
            // unchanged.
            int iPrincipalID = context.GetValue("PrincipalID", -1);

            var iPrincipalSubID = principalItem.SubDomainID;

            // The caller's own sub-domain ID is passed along with the requested ID and the flag
            // true.
            var oResult = AdminModal.UsersLogic.GetFullPrincipal(iPrincipalID, true, iPrincipalSubID);

            string sResult = JSONHelper.ToJSON(oResult);

            context.Write(sResult);
        }
    }
}
