/*
 * Returns the templates and their fields for a principal as JSON.
 */
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using static SelraNia.Server.Data.Dashboard.TemplateModal;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Templates;
using SelraNia.Shared.Web.Common.Helpers;
using System.Web;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers.Templates
{
    public class GetTemplatesHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            int principalID = context.GetValue("PrincipalID", -1);
            // IsRefresh defaults to false and is forwarded to GetTemplates. PrincipalID comes from
            // the request, with a default of -1, not from the current session principal.
            bool isRefresh = context.GetValue("IsRefresh", false);

            TemplatesFields templates = Modal.GetTemplates(principalID, isRefresh);
            var result = JSONHelper.ToJSONReadOnly(templates, false);
            context.Write(result);
        }
    }
}
