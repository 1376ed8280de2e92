/*
 * Logs the current principal out as a manual logout. It then returns the configuration and data
 * built for the principal that Logout returns, so the client receives the same response shape as
 * after a login.
 */
using System.Web;
using SelraNia.Common.Logging;
using static SelraNia.Server.AdminConsole.AdminModal;
using SelraNia.Server.Common.Resources;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Server.HttpHandlers.Dashboard;
using SelraNia.Server.Utilities;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Helpers;
using cx = SelraNia.Shared.Web.Common.Helpers.ClientSuccess<SelraNia.Shared.Web.Common.Entities.Admin.AdminConfig, SelraNia.Shared.Web.Common.Entities.Admin.AdminData>;
using cs = SelraNia.Shared.Web.Common.Helpers.ClientSuccess<string>;
using System.Diagnostics;
using LogoutTypeEnum = SelraNia.Common.Types.LogoutTypeEnum;

namespace SelraNia.Server.HttpHandlers.AdminConsole
{
    public class AdminLogoutHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            PrincipalItem p = PrincipalInfo.Logout(LogoutTypeEnum.Manual);
            var data = new cx(ConfigLogic.Get(p), UsersLogic.GetData(p));
            var output = data.ToJSONReadOnly(true);
            context.Write(output);
            // -1 is passed as the principal ID in the debug entry.
            context.Debug(-1, output);
        }
    }
}
