/*
 * Looks up a template's name by TemplateID through TemplateModal.GetTemlateName and writes it as a
 * JSON value with ToJSONEnumInt; a missing TemplateID is passed on as -1.
 */
using System.Web;
using static SelraNia.Server.Data.Dashboard.TemplateModal;
using SelraNia.Shared.Web.Common.Helpers;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    public class GetTemplateNameHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            int templateId = context.GetValue("TemplateID", -1);
            string templateName = Modal.GetTemlateName(templateId);

            string finalResponse = JSONHelper.ToJSONEnumInt(templateName);
            context.Write(finalResponse);
        }
    }
}
