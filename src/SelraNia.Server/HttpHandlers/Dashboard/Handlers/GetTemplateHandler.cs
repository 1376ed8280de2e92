/*
 * Loads one template for a principal through TemplateModal.GetTemplate and returns it as JSON.
 */
using System.Web;
using static SelraNia.Server.Data.Dashboard.TemplateModal;
using SelraNia.Shared.Web.Common.Entities.Templates;
using SelraNia.Shared.Web.Common.Helpers;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    public class GetTemplateHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            int principalId = context.GetValue("PrincipalID", -1);
            int templateId = context.GetValue("TemplateID", -1);

            var template = Modal.GetTemplate(principalId, templateId);

            // ToJSONEnumInt is the same writer SaveTemplateHandler uses after reading with
            // ToObjectEnumInt, so fetching and saving use matching serializers.
            string finalResponse = JSONHelper.ToJSONEnumInt(template);
            context.Write(finalResponse);
        }
    }
}
