/*
 * Returns the list of external forms to an administrator as JSON. After the administrator-only
 * check, it reads the forms from the web modal and writes them serialized to the response.
 */
using SelraNia.Server.AdminConsole.Security;
using static SelraNia.Server.Data.Dashboard.WebModal;
using SelraNia.Server.HttpHandlers.Dashboard;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Helpers;
using System.Collections.Generic;

namespace SelraNia.Server.HttpHandlers.AdminConsole
{
    public class GetExternalFormsHandler: HandlerBase
    {
        public override void HandleRequest(System.Web.HttpContext context)
        {
            SecurityHelper.RestrictAccessToAdministratorOnly();
            List<ExternalForm> forms = new List<ExternalForm>();
            forms = Modal.GetExternalForms();
            string formsJson = JSONHelper.ToJSON(forms);
            context.Write(formsJson);
        }
    }
}
