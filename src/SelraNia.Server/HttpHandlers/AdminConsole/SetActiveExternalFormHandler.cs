/*
 * Sets the active flag of the external form identified by FormID, for the administrator role only,
 * and always answers with a true message once the call returns.
 */
using SelraNia.Server.AdminConsole;
using SelraNia.Server.AdminConsole.Security;
using SelraNia.Server.Common.Resources;
using static SelraNia.Server.Data.Dashboard.WebModal;
using SelraNia.Server.HttpHandlers.Dashboard;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Helpers;
using cm = SelraNia.Shared.Web.Common.Helpers.ClientMessage<bool>;

namespace SelraNia.Server.HttpHandlers.AdminConsole
{
    public class SetActiveExternalFormHandler : HandlerBase
    {
        public override void HandleRequest(System.Web.HttpContext context)
        {
            SecurityHelper.RestrictAccessToAdministratorOnly();
            // Defaults of -1 and false are passed on unchanged if the parameters are missing.
            var FormID = context.GetValue("FormID", -1L);
            var IsActive = context.GetValue("IsActive", false);

            Modal.SetActiveExternalForm(FormID, IsActive);

            var clientObj = new cm(true);
            context.Write(clientObj.ToJSONReadOnly(true));
        }
    }
}
