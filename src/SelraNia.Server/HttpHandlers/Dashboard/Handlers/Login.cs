/*
 * Signs a user in with a username, a password and an optional numeric sub-domain, returns the
 * resulting principal as JSON, then records a debug entry for the login with the principal's ID.
 */
using SelraNia.Common.Logging;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Shared.Resources;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Helpers;
using System;
using System.Web;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    public class LoginHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            string username = context.GetValue("Username", "");
            string password = context.GetValue("Password", "");
            string domain = context.GetValue("Domain", "");
            long subDomainID = -1;

            if (!String.IsNullOrEmpty(domain))
            {
                Log.GetLog().Debug("LoginHandler recieved domain string " + domain);
                // The domain is trimmed and must be a whole number, so " 12 " gives 12 while "abc"
                // gives -1, the same value used when Domain is empty.
                if (!long.TryParse(domain.Trim(), out subDomainID))
                {
                    subDomainID = -1;
                }

            }
            PrincipalItem principal = PrincipalInfo.Login(username, password, subDomainID);
            string json = JSONHelper.ToJSON(principal);

            context.Write(json);
            // This runs after the response is written and reads principal.PrincipalID from the
            // login result.
            HttpContextExtensions.DebugLogin(context, principal.PrincipalID, json);
        }
    }
}
