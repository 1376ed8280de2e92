/*
 * Pushes transfer-queue changes to AbHub clients from anywhere on the server through the hub
 * context, addressing the group of the calling principal. Group names follow one scheme shared
 * with AbHub: a Super user gets "Group_" plus a subdomain id, and every other role shares
 * "Group_Admin".
 */
using SelraNia.Server.AdminConsole.SignalR;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Admin;
using SelraNia.Shared.Web.Common.Entities.Enums;
using Microsoft.AspNet.SignalR;

namespace SelraNia.Server.AdminConsole.SignalR
{

    public static class Broadcaster
    {
        static Broadcaster()
        {
            Context = GlobalHost.ConnectionManager.GetHubContext<AbHub>();
        }

        static IHubContext Context;


        /// <summary>
        /// Get Group name according to principal
        /// </summary>
        /// <param name="principal"></param>
        /// <returns></returns>
        public static string GetGroupByPrincipal(PrincipalItem principal)
        {
            // A SubDomainID of -1 is replaced by the license's subdomain. For example, a Super
            // with -1 on a license for subdomain 7 joins "Group_7".
            long subDomainID = principal.SubDomainID;
            if (subDomainID == -1) //For System 
            {
                subDomainID = AdminModal.LicenseLogic.License.SubDomainID;
            }
            string groupName = principal.Role == UserRoleEnum.Super.ToString() ? "Group_" + subDomainID : "Group_Admin";
            return groupName;
        }
        public static string GetGroupByPrincipal()
        {
            PrincipalItem principal = PrincipalInfo.GetPrincipal();
            string group = GetGroupByPrincipal(principal);
            return group;
        }

        /// <summary>
        /// The group comes from the principal making the current call, so only clients in that
        /// group receive the update.
        /// </summary>
        public static void UpdateTransfer(TransferQueueTableItem transfer)
        {
            string group = GetGroupByPrincipal();
            Context.Clients.Group(group).UpdateTransferQueueStatus(transfer);
        }
        public static void DeleteByTransferID(long transferID)
        {
            string group = GetGroupByPrincipal();
            Context.Clients.Group(group).DeleteByTransferID(transferID);
        }
    }
}
