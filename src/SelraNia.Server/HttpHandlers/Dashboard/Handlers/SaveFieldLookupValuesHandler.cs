/*
 * Saves the lookup values of one template field through TemplateModal.SaveFieldLookup and echoes
 * the field back as JSON.
 */
using System.Web;
using static SelraNia.Server.Data.Dashboard.TemplateModal;
using SelraNia.Shared.Web.Common.Entities.Templates;
using SelraNia.Shared.Web.Common.Helpers;
using SelraNia.Server.HttpHandlers.Dashboard.Handlers;
using SelraNia.Shared.Web.Common.Entities;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    public class SaveFieldLookupValuesHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            long principalId = context.GetValue("PrincipalID", -1L);
            long templateId = context.GetValue("templateID", -1L);
            string fieldJsonStr = context.GetValue("Field", "");

            var fieldLookup = JSONHelper.ToObjectEnumInt<Field>(fieldJsonStr);

            Modal.SaveFieldLookup(principalId, templateId, fieldLookup);

            // The response serializes the same Field object that was passed to SaveFieldLookup,
            // not a copy read back from storage.
            string finalResponse = JSONHelper.ToJSONEnumInt(fieldLookup);
            context.Write(finalResponse);
        }
    }
}
