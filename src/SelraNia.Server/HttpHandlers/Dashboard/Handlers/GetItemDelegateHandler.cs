/*
 * Looks up item delegate data for the request's DocID through the web model and writes it out as
 * JSON.
 */
using static SelraNia.Server.Data.Dashboard.WebModal;
using SelraNia.Shared.Web.Common.Helpers;
using System.Web;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    public class GetItemDelegateHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            // The -1L default makes docID a long and stands in when DocID is absent.
            var docID = context.GetValue("DocID", -1L);

            var items = Modal.GetItemDelegate(docID);
            var json = JSONHelper.ToJSON(items);
            context.Write(json);
        }
    }
}
