/*
 * Pushes dashboard updates from the server to connected browser clients through the AbDashboardHub
 * context, addressed by SignalR group. Group names come from the principal's role and sub-domain.
 * UpdateItem always targets the group computed for a built-in PrimaryAdmin principal.
 */
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Enums;
using Microsoft.AspNet.SignalR;

namespace SelraNia.Server.Data.Dashboard.SignalR
{
    public static class Broadcaster
    {
        private static IHubContext Context;

        static Broadcaster()
        {
            Context = GlobalHost.ConnectionManager.GetHubContext<AbDashboardHub>();
        }

        public static string GetGroupByPrincipal(PrincipalItem principal)
        {
            long subDomainID = principal.SubDomainID;
            // -1 means no sub-domain of its own, so the licence's sub-domain is used instead.
            if (subDomainID == -1)
            {
                subDomainID = SelraNia.Server.AdminConsole.AdminModal.LicenseLogic.License.SubDomainID;
            }
            // QueueAdmin users share a per-sub-domain group, for example "Group_5". Every other
            // role maps to "Group_Admin".
            string group = principal.Role == UserRoleEnum.QueueAdmin.ToString() ? "Group_" + subDomainID : "Group_Admin";
            return group;
        }

        /// <summary>
        /// Always returns "Group_Admin", since the built-in principal's role is PrimaryAdmin.
        /// </summary>
        public static string GetGroupByPrincipal()
        {
            PrincipalItem admin = new PrincipalItem() { PrincipalID = 1, Role = UserRoleEnum.PrimaryAdmin.ToString() };
            string group = GetGroupByPrincipal(admin);
            return group;
        }

        public static void UpdateItem(long DocID, long principalID)
        {
            string group = GetGroupByPrincipal();
            Context.Clients.Group(group).UpdateItem(DocID, principalID);
        }
    }
}
