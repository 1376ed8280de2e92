/*
 * Makes SignalR identify a connection's user by the current principal's PrincipalID as text,
 * without reading the request; for example, principal 42 becomes user "42".
 */
using Microsoft.AspNet.SignalR;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Shared.Web.Common.Entities;

namespace SelraNia.Server.AdminConsole.SignalR
{
    public class CustomUserIdProvider : IUserIdProvider
    {
        public string GetUserId(IRequest request)
        {
            PrincipalItem principal = PrincipalInfo.GetPrincipal();
            return principal.PrincipalID.ToString();
        }
    }
}
