/*
 * Logs a principal in by ID when the request carries the expected PublicKeyToken. It loads the
 * principal, stores it in PrincipalInfo's dictionary and cookie, and returns it as JSON. Any other
 * request gets the plain text "Error in Login", and both outcomes are recorded with DebugLogin.
 */
using System.Web;
using SelraNia.Server.Common;
using SelraNia.Server.Common.Resources;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using static SelraNia.Server.Data.Dashboard.DashboardModal;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Helpers;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    public class SSOLoginHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            string publicKeyToken = context.GetValue("PublicKeyToken", "");
            long delegateId = context.GetValue("PrincipalID", -1L);
            // Both the exact token and a positive PrincipalID are required; a missing PrincipalID
            // defaults to -1 and fails.
            if (publicKeyToken == "SSO_PUBLIC_KEY_TOKEN_PLACEHOLDER" && delegateId > 0)
            {
                // IsApplicationAdministrator is raised only around the GetPrincipal call and
                // lowered right after it.
                PrincipalInfo.IsApplicationAdministrator = true;
                var delegateItem = Modal.GetPrincipal(delegateId, true, false);
                PrincipalInfo.IsApplicationAdministrator = false;

                var principal = new User { Username = delegateItem.PrincipalName };

                PrincipalInfo.SaveToPrincipalDic(delegateItem);
                PrincipalInfo.SavePrincipalToCookie(principal, delegateItem);

                string finalResponse = JSONHelper.ToJSON(delegateItem);
                context.Write(finalResponse);

                context.DebugLogin(delegateItem.PrincipalID, finalResponse);
            }
            else
            {
                context.Write("Error in Login");
                context.DebugLogin(delegateId, "Error in Login");
            }
        }
    }
}
