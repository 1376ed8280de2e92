/*
 * Saves a list of view rights for a view on behalf of a delegate. It returns, as JSON, the list
 * that SaveViewRights gives back.
 */
using System.Collections.Generic;
using System.Web;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Base;
using SelraNia.Shared.Web.Common.Entities.Views;
using SelraNia.Shared.Web.Common.Helpers;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    public class SaveViewRightsHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            long delegateID = context.GetValue("DelegateID", -1);
            long viewID = context.GetValue("ViewID", -1);
            // ViewRights is deserialized from a JSON array of ViewRight objects and passed on
            // unchanged.
            var viewRights = JSONHelper.ToObject<List<ViewRight>>(context.GetValue("ViewRights", ""));

            // A DelegateID of -1 is replaced by the logged-in principal's ID, the same fallback
            // GetViewRightsHandler uses.
            if (delegateID == -1)
            {
                delegateID = PrincipalInfo.GetPrincipal().PrincipalID;
            }

            List<ViewRight> result = DashboardModal.Modal.SaveViewRights(delegateID, viewID, viewRights);
            string json = JSONHelper.ToJSON(result);

            context.Write(json);
        }
    }
}
