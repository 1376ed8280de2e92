/*
 * Lets an administrator check a submitted token by comparing the request's Token value with the
 * result of TokenHelper.GenerateToken. A match writes a JSON true, and a mismatch throws.
 */
using SelraNia.Common.Helpers;
using SelraNia.Common.Logging;
using SelraNia.Server.AdminConsole.Security;
using SelraNia.Server.HttpHandlers.Dashboard;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Helpers;
using System.Web;

namespace SelraNia.Server.HttpHandlers.AdminConsole
{
    public class CompareTokenHandler: HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            SecurityHelper.RestrictAccessToAdministratorOnly();
            string token = context.GetValue("Token", "");
            string correctToken = TokenHelper.GenerateToken();
            // A mismatch ends the request with a LogicException carrying InvalidParameter, so no
            // JSON body is written.
            if(token != correctToken)
            {
                throw new LogicException("קוד לא חוקי", ServerErrorCodes.InvalidParameter);
            }
            DataItem<bool> result = new DataItem<bool>(true);
            context.Write(JSONHelper.ToJSONReadOnly(result, true));
        }
    }
}
