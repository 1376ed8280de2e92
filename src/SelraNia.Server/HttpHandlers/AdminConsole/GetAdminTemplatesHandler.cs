/*
 * Returns the list of templates from TemplateModal as read-only JSON.
 */
using System.Collections.Generic;
using System.Web;
using SelraNia.Server.Utilities;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Server.HttpHandlers.Dashboard;
using SelraNia.Shared.Web.Common.Helpers;
using static SelraNia.Server.Data.Dashboard.TemplateModal;

namespace SelraNia.Server.HttpHandlers.AdminConsole
{
    public class GetAdminTemplatesHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            List<TemplateItem> entities = Modal.GetTemplates();
            // The second argument is false here, while the other handlers pass true to
            // ToJSONReadOnly.
            var output = JSONHelper.ToJSONReadOnly(entities, false);
            context.Write(output);
        }
    }
}
