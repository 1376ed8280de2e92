/*
 * Sets the priority of one document for a delegate and returns the updated item as JSON.
 */
using static SelraNia.Server.Data.Dashboard.WebModal;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Helpers;
using System.Web;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    public class SetPriorityHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            long delegateID = context.GetValue("DelegateID", -1L);
            long docID = context.GetValue("DocID", -1L);
            // Without a Priority value, the request falls back to Medium, which is sent to the
            // modal as its integer value.
            int priority = context.GetValue("Priority", (int)Priority.Medium);
            Item item = Modal.SetPriority(delegateID, docID, priority);
            var result = JSONHelper.ToJSON(item);
            context.Write(result);
        }
    }
}
