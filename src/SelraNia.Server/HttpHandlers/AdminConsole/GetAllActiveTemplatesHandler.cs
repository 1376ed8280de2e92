/*
 * Fetches the active templates from TemplateModal.Modal and writes them to the response as JSON
 * through JSONHelper.ToJSONReadOnly, with its second argument set to false.
 */
using System.Collections.Generic;
using System.Security.Permissions;
using System.Web;
using SelraNia.Server.AdminConsole.Security;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Server.HttpHandlers.Dashboard;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Helpers;

namespace SelraNia.Server.HttpHandlers.AdminConsole
{
    public class GetAllActiveTemplatesHandler : HandlerBase
    {
        [RestrictAccessToAdministratorOnly(SecurityAction.PermitOnly)]
        public override void HandleRequest(HttpContext context)
        {
            List<TemplateItem> templates = TemplateModal.Modal.GetAllActiveTemplates();

            var json = JSONHelper.ToJSONReadOnly(templates, false);

            context.Write(json);
        }
    }
}
