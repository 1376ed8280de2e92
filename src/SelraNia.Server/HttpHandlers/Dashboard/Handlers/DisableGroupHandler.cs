/*
 * Disables a group for a delegate through the static Modal and replies with a BoolJson holding
 * true.
 */
using System.Web;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Helpers;
using static SelraNia.Server.Data.Dashboard.WebModal;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    public class DisableGroupHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            int delegateID = context.GetValue("DelegateID", -1);
            int groupId = context.GetValue("GroupID", -1);

            Modal.DisableGroup( delegateID, groupId);

            // The reply is fixed at true and takes nothing from DisableGroup, so the client sees
            // success whenever that call returns.
            var result = new BoolJson<bool>(true);
            string json = JSONHelper.ToJSON(result);

            context.Write(json);
        }
    }
}
