/*
 * Looks up users for the admin console, restricted to administrators without a license check, by
 * the search text "str" and a Type that defaults to "User". It writes the result as read-only
 * JSON.
 */
using SelraNia.Common.Logging;
using static SelraNia.Server.AdminConsole.AdminModal;
using SelraNia.Server.AdminConsole.Security;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Server.HttpHandlers.Dashboard;
using SelraNia.Server.Utilities;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Helpers;
using System;
using System.Web;

namespace SelraNia.Server.HttpHandlers.AdminConsole
{
    public class AdminFindUserHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            SecurityHelper.RestrictAccessToAllAdministratorsNoLicenseCheck();
            var str = context.GetValue("str", "");
            var type = context.GetValue("Type", "User");
            var res = UsersLogic.FindUserByStr(str, type);

            context.Write(res.ToJSONReadOnly(true));
        }
    }
}
