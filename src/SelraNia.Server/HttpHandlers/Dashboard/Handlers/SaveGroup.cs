/*
 * Saves a group with its name and member list for a delegate and returns the resulting group as
 * JSON.
 */
using SelraNia.Server.Data.Dashboard;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Shared.Resources;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Helpers;
using System.Collections.Generic;
using System.Web;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    public class SaveGroupHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            int delegateID = context.GetValue("DelegateID", -1);
            // Both IDs are read as int with -1 defaults and passed on unchanged. Members defaults
            // to "[]", so an absent list parses as empty.
            int groupID = context.GetValue("GroupID", -1);
            string groupName = context.GetValue("GroupName", "");
            List<GroupMember> members = JSONHelper.ToObject<List<GroupMember>>(context.GetValue("Members", "[]"));

            GroupItem result = WebModal.Modal.SaveGroup(delegateID, groupID, groupName, members);
            string json = JSONHelper.ToJSON(result);
            context.Write(json);
        }
    }
}
