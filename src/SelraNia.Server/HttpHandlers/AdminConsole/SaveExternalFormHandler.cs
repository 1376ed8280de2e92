/*
 * Saves an external form that an administrator posts as JSON, then writes back the form returned
 * by the modal rather than the one that was posted.
 */
using SelraNia.Server.AdminConsole.Security;
using static SelraNia.Server.Data.Dashboard.WebModal;
using SelraNia.Server.HttpHandlers.Dashboard;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Helpers;

namespace SelraNia.Server.HttpHandlers.AdminConsole
{
    public class SaveExternalFormHandler: HandlerBase
    {
        public override void HandleRequest(System.Web.HttpContext context)
        {
            SecurityHelper.RestrictAccessToAdministratorOnly();
            // IsDuplicated defaults to false when absent and is passed to SaveExternalForm
            // unchanged.
            bool isDuplicated = context.GetValue("IsDuplicated", false);
            string formStr = context.GetValue("Form", "");
            ExternalForm form = JSONHelper.ToObject<ExternalForm>(formStr);
            form = Modal.SaveExternalForm(form, isDuplicated);
            string response = JSONHelper.ToJSON(form);
            context.Write(response);
        }
    }
}
