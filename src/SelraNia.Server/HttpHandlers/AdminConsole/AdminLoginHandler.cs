/*
 * Signs in to the admin console with the posted username and password. If the principal may use
 * the console, it returns the admin configuration and data. Otherwise it returns an error string,
 * and both outcomes are passed to DebugLogin.
 */
using SelraNia.Common.Logging;
using static SelraNia.Server.AdminConsole.AdminModal;
using SelraNia.Server.Common.Resources;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Server.HttpHandlers.Dashboard;
using SelraNia.Server.Utilities;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Helpers;
using System.Web;
using cx = SelraNia.Shared.Web.Common.Helpers.ClientSuccess<SelraNia.Shared.Web.Common.Entities.Admin.AdminConfig, SelraNia.Shared.Web.Common.Entities.Admin.AdminData>;
using cs = SelraNia.Shared.Web.Common.Helpers.ClientSuccess<string>;
using SelraNia.Common.Helpers;

namespace SelraNia.Server.HttpHandlers.AdminConsole
{
    public class AdminLoginHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            var username = context.GetValue("Username", "");
            var password = context.GetValue("Password", "");

            // The third argument is passed to Login as the fixed value -1.
            PrincipalItem p = PrincipalInfo.Login(username, password, -1);
            // Only principals flagged IsAdminConsoleAllowed receive configuration and user data;
            // every other login result gets just a message.
            if (p.IsAdminConsoleAllowed)
            {
                var data = new cx(ConfigLogic.Get(p), UsersLogic.GetData(p));
                var output = data.ToJSONReadOnly(true);
                context.Write(output);
                context.DebugLogin(p.PrincipalID, output);
            }
            else
            {
                string errorMessage = "The user is not Admin";
                // A negative PrincipalID is treated as a failed credential check, so "invalid"
                // takes priority over "not Admin".
                if (p.PrincipalID < 0)
                {
                    errorMessage = "Username or Password is invalid";
                }
                var res = new cs(errorMessage);

                string output = res.ToJSONReadOnly(true);
                context.Write(output);
                context.DebugLogin(p.PrincipalID, output);
            }
        }
    }
}
