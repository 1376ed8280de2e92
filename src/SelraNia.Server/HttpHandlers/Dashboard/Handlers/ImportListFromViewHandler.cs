/*
 * Reads key/value pairs from a table or view into lookup values for a list. The list ID, the table
 * ID and the key and value column names come from the request, and the resulting LookupValue list
 * is written as JSON. Missing IDs become -1 and missing column names become empty strings.
 */
using System.Collections.Generic;
using System.Web;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using static SelraNia.Server.Data.Dashboard.TemplateModal;
using SelraNia.Shared.Web.Common.Entities.Templates;
using SelraNia.Shared.Web.Common.Helpers;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    public class ImportListFromViewHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            long listID = context.GetValue("ListID", -1L);
            long tableID = context.GetValue("TableID", -1L);
            
            string keyColumn = context.GetValue("KeyColumn", "");
            string valueColumn = context.GetValue("ValueColumn", "");
            
            List<LookupValue> values = Modal.GetListValuesFromView(listID, tableID, keyColumn, valueColumn);

            var str = values.ToJSON();
            context.Write(str);
        }
    }
}
