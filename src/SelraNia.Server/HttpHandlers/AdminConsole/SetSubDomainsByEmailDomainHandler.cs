/*
 * Applies sub-domain assignment by e-mail domain for the SubDomainsID value (default -1), for any
 * administrator. It returns the logic's result string, or null when that string is empty.
 */
using SelraNia.Common.Helpers;
using SelraNia.Common.Logging;
using SelraNia.Common.Types;
using static SelraNia.Server.AdminConsole.AdminModal;
using SelraNia.Server.AdminConsole.Security;
using SelraNia.Server.Common.Resources;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Server.HttpHandlers.Dashboard;
using SelraNia.Server.Utilities;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Base;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Helpers;
using fastJSON;
using cx = SelraNia.Shared.Web.Common.Helpers.ClientSuccess<string>;

namespace SelraNia.Server.HttpHandlers.AdminConsole
{
    public class SetSubDomainsByEmailDomainHandler : HandlerBase
    {
        public override void HandleRequest(System.Web.HttpContext context)
        {
            SecurityHelper.RestrictAccessToAllAdministrators();
            var currentPrincipal = PrincipalInfo.GetPrincipal();
            var SubDomainsID = context.GetValue("SubDomainsID", -1L);
            string res = UsersLogic.SetSubDomainsByEmailDomain(SubDomainsID);

            // An empty result becomes null, so the client sees no message when the call succeeds.
            var output = new cx(string.IsNullOrEmpty(res) ? null : res);
            context.Write(output.ToJSONReadOnly(true));
        }
    }
}
