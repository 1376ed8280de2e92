/*
 * Saves dispatcher item queues for a delegate and returns the saved queues as JSON.
 */
using System.Collections.Generic;
using System.Web;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using static SelraNia.Server.Data.Dashboard.WebModal;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Helpers;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    public class SaveItemsQueuesHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            long delegateID = context.GetValue("DelegateID", -1L);
            List<DispatcherItemsQueue> itemsQueues = JSONHelper.ToObject<List<DispatcherItemsQueue>>(context.GetValue("ItemsQueues", ""));
            // Without a DelegateID, the current principal's own ID is used, so the queues are
            // saved for the caller.
            if (delegateID == -1)
            {
                PrincipalItem principal = PrincipalInfo.GetPrincipal();
                delegateID = principal.PrincipalID;
            }
            // The returned list replaces the parsed one, so the response reflects what the
            // dispatcher modal returned.
            itemsQueues = DispatcherModal.SaveItemsQueues(delegateID, itemsQueues);
            var result = JSONHelper.ToJSON(itemsQueues);
            context.Write(result);
        }
    }
}
