/*
 * Saves a full template posted as JSON in Template for a principal and returns the saved template
 * as JSON.
 */
using System.Web;
using static SelraNia.Server.Data.Dashboard.TemplateModal;
using SelraNia.Shared.Web.Common.Entities.Templates;
using SelraNia.Shared.Web.Common.Helpers;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    public class SaveTemplateHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            int principalId = context.GetValue("PrincipalID", -1);
            string templateStr = context.GetValue("Template", "");

            var template = JSONHelper.ToObjectEnumInt<FullTemplate>(templateStr);
            
            // The posted object is replaced by what SaveTemplate returns, so the response carries
            // the modal's version rather than the request's.
            template = Modal.SaveTemplate(principalId, template);

            string finalResponse = JSONHelper.ToJSONEnumInt(template);
            context.Write(finalResponse);
        }
    }
}
