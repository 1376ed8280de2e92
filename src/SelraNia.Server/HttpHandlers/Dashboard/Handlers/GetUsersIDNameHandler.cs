/*
 * Writes the users available to a delegate as JSON ID/name pairs, taken from UserModal's Modal. A
 * missing DelegateID is passed on as -1, and its meaning is left to GetUsersIDName.
 */
using System.Collections.Generic;
using System.Web;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Helpers;
using SelraNia.Server.Data.Dashboard;
using static SelraNia.Server.Data.Dashboard.UserModal;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    public class GetUsersIDNameHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {

            var delegateID = context.GetValue("DelegateID", -1L);
            
            List<IDNameItem> items = Modal.GetUsersIDName(delegateID);

            var str = items.ToJSON();
            context.Write(str);
        }
    }
}
