/*
 * Looks up ID/value pairs of an influencing field that match a search string, for a given delegate
 * and template, and writes them as JSON.
 */
using SelraNia.Common.Entities;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using static SelraNia.Server.Data.Dashboard.InfluencingModal;
using SelraNia.Shared.Web.Common.Helpers;
using System.Collections.Generic;
using System.Web;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers.Templates
{
    public class GetInfluencingValuesByStrHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            // All three IDs are read as int and default to -1 when absent. They reach the modal
            // without any check, and this handler makes no reporting permission test.
            int delegateID = context.GetValue("DelegateID", -1);
            int templateID = context.GetValue("TemplateID", -1);
            int fieldID = context.GetValue("FieldID", -1);
            string str = context.GetValue("Str", "");

            List<IDValue> retdata = Modal.GetInfluencingValuesByStr(delegateID, templateID, fieldID, str);
            var result = JSONHelper.ToJSONReadOnly(retdata, false);
            context.Write(result);
        }
    }
}
