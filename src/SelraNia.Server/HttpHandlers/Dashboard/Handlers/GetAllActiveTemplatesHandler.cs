/*
 * Returns the templates whose IsActive flag is set, as JSON. It loads every template from
 * TemplateModal.Modal, filters the list in memory, and serializes what remains with
 * ToJSONReadOnly(false).
 */
using System.Linq;
using System.Web;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Templates;
using SelraNia.Shared.Web.Common.Helpers;
using SelraNia.Server.Data.Dashboard;
using TemplateModal = SelraNia.Server.Data.Dashboard.TemplateModal;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    public class GetAllActiveTemplatesHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            var items = TemplateModal.Modal.GetTemplates();
            items = items.Where(t => t.IsActive).ToList();
            var str = items.ToJSONReadOnly(false);
            context.Write(str);
        }
    }
}
