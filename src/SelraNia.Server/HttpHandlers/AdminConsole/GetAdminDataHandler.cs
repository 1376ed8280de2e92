/*
 * Returns admin user data as JSON for any administrator. The data is filtered by the posted role
 * IDs and by whether disabled entries are shown. UsersLogic produces the JSON string, which is
 * written out unchanged.
 */
using System.Collections.Generic;
using System.Web;
using static SelraNia.Server.AdminConsole.AdminModal;
using SelraNia.Server.AdminConsole.Security;
using SelraNia.Server.Common.Resources;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Server.HttpHandlers.Dashboard;
using SelraNia.Server.Utilities;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Helpers;

namespace SelraNia.Server.HttpHandlers.AdminConsole
{
    public class GetAdminDataHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            SecurityHelper.RestrictAccessToAllAdministrators();
            var currentPrincipal = PrincipalInfo.GetPrincipal();
            var strRoles = context.GetValue("Roles", "[]");
            // Roles arrive as a JSON array of strings and are parsed to numbers, so ["3","7"]
            // becomes [3, 7]; any non-numeric entry makes long.Parse throw a FormatException.
            List<long> Roles = JSONHelper.ToObject<List<string>>(strRoles).ConvertAll(long.Parse);
            var showDisabled = context.GetValue<bool>("ShowDisabled", false);
            string res = UsersLogic.GetDataJSON(currentPrincipal, Roles, showDisabled);

            context.Write(res);
        }
    }
}
