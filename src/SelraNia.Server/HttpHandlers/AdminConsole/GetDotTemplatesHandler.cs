/*
 * Returns the dot templates from WebModal serialized with JSONHelper.ToJSON.
 */
using System.Collections.Generic;
using System.Web;
using SelraNia.Server.Utilities;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Server.HttpHandlers.Dashboard;
using static SelraNia.Server.Data.Dashboard.WebModal;
using SelraNia.Shared.Web.Common.Helpers;

namespace SelraNia.Server.HttpHandlers.AdminConsole
{
    public class GetDotTemplatesHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            List<DotTemplates> entities = Modal.GetDotTemplates();
            var output = JSONHelper.ToJSON(entities);
            context.Write(output);
        }
    }
}
