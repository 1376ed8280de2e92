/*
 * Writes the principal name for the UserID request value as plain text, using -1 as the fallback
 * id.
 */
using static SelraNia.Server.Data.Dashboard.DashboardModal;
using SelraNia.Server.HttpHandlers;
using System.Web;
using SelraNia.Shared.Web.Common.Helpers;
using static SelraNia.Server.Data.Dashboard.DashboardModal;
using SelraNia.Shared.Web.Common.Helpers;
using SelraNia.Shared.Web.Common.Entities;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    public class GetUserNameHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            // The -1 fallback is an int and widens implicitly to long.
            long userId = context.GetValue("UserID", -1);

            var name = Modal.GetPrincipalName(userId);

            context.Write(name);
        }
    }
}
