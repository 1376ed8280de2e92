/*
 * Fetches one template field by its FieldId and writes it through JSONHelper.ToJSONEnumInt.
 */
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using static SelraNia.Server.Data.Dashboard.TemplateModal;
using SelraNia.Shared.Web.Common.Entities.Templates;
using SelraNia.Shared.Web.Common.Helpers;
using System.Web;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers.Templates
{
    public class GetFieldHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            int principalID = context.GetValue("PrincipalID", -1);
            int fieldID = context.GetValue("FieldId", -1);

            // A missing FieldId is passed on as -1, and the lookup uses only the field ID.
            Field field = Modal.GetField(fieldID);
            string result = JSONHelper.ToJSONEnumInt(field, false);
            context.Write(result);
        }
    }
}
