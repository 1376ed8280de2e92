/*
 * Searches users by a text fragment and returns the matches as JSON, limited to the sub-domain of
 * the principal resolved from the delegate. When the integration flag is on and no positive group
 * is given, the search widens to every group returned for the delegate and recipients are forced
 * to team members. Otherwise a single group ID is passed.
 */
using SelraNia.Server.Data.Dashboard;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Shared.Resources;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Helpers;
using System;
using System.Collections.Generic;
using System.Web;
using FindPrincipalTypeEnum = SelraNia.Common.Types.FindPrincipalTypeEnum;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    public class GetUsersHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            // Double brackets in the query stand for angle brackets, so "[[abc]]" becomes "<abc>"
            // before searching.
            string str = context.GetValue("str", "").Replace("[[", "<").Replace("]]", ">");
            FindPrincipalTypeEnum findPrincipalType = (FindPrincipalTypeEnum)context.GetValue("FindPrincipalType", (int)FindPrincipalTypeEnum.All);
            long groupID = context.GetValue("GroupID", (long)-1);
            long delegateID = context.GetValue("DelegateID", (long)-1);
            bool teamItem = DashboardModal.Modal.LimitTeamItemRecipientsToTeamMembers();
            bool isObbedexIntegration = DashboardModal.Modal.ObbedexIntegration();
            var principal = DashboardModal.Modal.GetPrincipal(delegateID, false, false);
            List<idTextWithGroup> users = new List<idTextWithGroup>();

            // A GroupID of 0 or below counts as no group here, and a missing one defaults to -1.
            if (isObbedexIntegration && groupID <= 0)
            {
                List<long> groupIDS = new List<long>();
                // In this branch the team-member restriction is set to true, whatever the
                // configured setting returned.
                teamItem = true;
                GroupItem groups = WebModal.Modal.GetGroups(delegateID, false);
                // If the delegate has no groups, the ID list stays empty and the search runs with
                // an empty group list.
                if (groups != null && groups.GroupNames != null && groups.GroupNames.Count > 0)
                {
                    foreach (DelegateItem item in groups.GroupNames)
                    {
                        groupIDS.Add(item.ID);
                    }
                }
                users = UserModal.Modal.GetUsersByStr(str, findPrincipalType, (List<long>)groupIDS, teamItem, principal.SubDomainID);

                context.Write(JSONHelper.ToJSON(users));
                return;
            }
            else{
                users = UserModal.Modal.GetUsersByStr(str, findPrincipalType, groupID, teamItem, principal.SubDomainID);
            }
            string json = JSONHelper.ToJSON(users);
            context.Write(json);
        }
    }
}
