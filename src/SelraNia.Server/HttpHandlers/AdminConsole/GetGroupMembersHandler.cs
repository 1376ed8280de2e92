/*
 * Looks up the member IDs of a single group for any administrator and writes them as a JSON array.
 */
using SelraNia.Server.AdminConsole.Security;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using static SelraNia.Server.Data.Dashboard.WebModal;
using SelraNia.Server.HttpHandlers.Dashboard;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Helpers;
using System.Collections.Generic;
using System.Web;

namespace SelraNia.Server.HttpHandlers.AdminConsole
{
    public class GetGroupMembersHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            SecurityHelper.RestrictAccessToAllAdministrators();
            int groupID = context.GetValue("GroupID", -1);
            // The single ID is wrapped in a one-element list because GetGroupMembers takes a
            // collection, and the int widens to long. A missing GroupID goes in as -1.
            List<long> ids = Modal.GetGroupMembers(new List<long>() { groupID });
            string resultJson = JSONHelper.ToJSON(ids);
            context.Write(resultJson);
        }
    }
}
