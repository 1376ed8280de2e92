/*
 * Records that a dispatcher button was pressed for a delegate and a document through
 * DispatcherModal.LogDispatcherAction, then replies with the JSON string "OK". Any missing ID is
 * passed on as -1.
 */
using System.Web;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Helpers;
using static SelraNia.Server.Data.Dashboard.WebModal;
namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    public class LogDispatcherActionHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            

            var delegateID = context.GetValue("DelegateID", -1L);
            var buttonID = context.GetValue("ButtonID", -1L);
            var docID = context.GetValue("DocID", -1L);
            //log the button clicked
            DispatcherModal.LogDispatcherAction(delegateID, buttonID, docID);

            var resp = "OK".ToJSON();
            context.Write(resp);
        }
    }
}
