using static SelraNia.Server.Data.Dashboard.TemplateModal;
using SelraNia.Server.Utilities;
using SelraNia.Shared.Web.Common.Entities.Templates;
using SelraNia.Shared.Web.Common.Helpers;
using System.Collections.Generic;
using System.Web;
using ABListItem = SelraNia.Shared.Web.Common.Entities.TopSql.ABListItem;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    /// <summary>
    /// Deserializes a list definition from the List parameter, saves it for the delegate, and
    /// returns the list as SaveList hands it back, serialized as JSON. DelegateID is read as an
    /// int, with -1 when absent.
    /// </summary>
    public class SaveListHandler : HandlerBase
    {

        public override void HandleRequest(HttpContext context)
        {
            int delegateID = context.GetValue("DelegateID", -1);
            string itemListJSON = context.GetValue("List", "");
            ABListItem abListItem = JSONHelper.ToObject<ABListItem>(itemListJSON);
            abListItem = Modal.SaveList(delegateID, abListItem);
            string strJSON = JSONHelper.ToJSON(abListItem);
            context.Write(strJSON);
        }
    }
}
