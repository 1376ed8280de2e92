/*
 * Ends the current session with the given logout type, returns the principal that Logout yields as
 * JSON, then writes a debug entry.
 */
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Shared.Resources;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Helpers;
using System.Web;
using LogoutTypeEnum = SelraNia.Common.Types.LogoutTypeEnum;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    public class LogoutHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            // Without a LogoutType value, the default passed is UserInitiated.
            LogoutTypeEnum logoutType = context.GetValue<LogoutTypeEnum>("LogoutType", LogoutTypeEnum.UserInitiated);
            PrincipalItem principal = PrincipalInfo.Logout(logoutType);
            string json = JSONHelper.ToJSON(principal);

            context.Write(json);
            // -1 is passed as the principal ID for this debug entry.
            HttpContextExtensions.Debug(context, -1, json);
        }
    }
}
