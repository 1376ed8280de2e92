/*
 * Returns the groups of a delegate as one GroupItem in JSON.
 */
using System.Web;
using SelraNia.Server.Data.Dashboard;
using static SelraNia.Server.Data.Dashboard.WebModal;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Helpers;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    public class GetGroupsHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            int delegateId = context.GetValue("DelegateID", -1);
            // IsManagerOnly defaults to true, so the client must send false explicitly to get the
            // other variant from GetGroups.
            bool isManagerOnly = context.GetValue("IsManagerOnly", true);
            
            GroupItem result = Modal.GetGroups(delegateId, isManagerOnly);
            string json = JSONHelper.ToJSON(result);

            context.Write(json);
        }
    }
}
