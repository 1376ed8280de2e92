/*
 * Passes DelegateID, GroupID, MemberID, Role and Action straight to WebModal's
 * AddOrRemoveTeamMember and returns the resulting group member list as JSON.
 */
using System;
using System.Collections.Generic;
using System.Web;
using static SelraNia.Server.Data.Dashboard.WebModal;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Helpers;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    public class AddOrRemoveTeamMemberHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            int delegateId = context.GetValue("DelegateID", -1);
            int groupId = context.GetValue("GroupID", -1);
            int memberId = context.GetValue("MemberID", -1);
            // A missing Role becomes 4 and a missing Action becomes "Add". Action is forwarded as
            // raw text without any check here.
            int role = context.GetValue("Role", 4);
            string action = context.GetValue("Action", "Add");

            List<GroupMember> result = Modal.AddOrRemoveTeamMember(delegateId, groupId, memberId, role, action);
            string finalResponse = JSONHelper.ToJSON(result);
            context.Write(finalResponse);
        }
    }
}
