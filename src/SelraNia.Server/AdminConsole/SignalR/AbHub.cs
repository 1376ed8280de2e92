/*
 * SignalR hub for the admin console's transfer queue. Each connection joins a group that
 * Broadcaster derives from the caller's principal. Transfer reads, status updates and deletions go
 * through AdminModal.UsersLogic, and the results are pushed to that group. ConnectionGroupDic is a
 * static map from connection id to group, shared by all hub instances. GetGroupByPrincipal fills
 * it, and OnDisconnected empties it so the group membership can be removed.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using SelraNia.Shared.Web.Common.Entities.Admin;
using SelraNia.Shared.Web.Common.Entities.Enums;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;

namespace SelraNia.Server.AdminConsole.SignalR
{
    [HubName("abHub")]
    public class AbHub : Hub
    {
        //log for each connection & group the list of active connections reside in. 
        public static Dictionary<string, string> ConnectionGroupDic = new Dictionary<string, string>();

        public override Task OnConnected()
        {
            // Called for its side effect, which records this connection and adds it to its
            // principal's group.
            string group = GetGroupByPrincipal();

            return base.OnConnected();
        }

        public override Task OnDisconnected(bool stopCalled)
        {
            // Locked because the static dictionary is shared by concurrent connections. A
            // connection that never registered has no entry and is skipped.
            lock (ConnectionGroupDic)
            {
                if (ConnectionGroupDic.ContainsKey(Context.ConnectionId))
                {
                    string group = ConnectionGroupDic[Context.ConnectionId];
                    Groups.Remove(Context.ConnectionId, group);
                    ConnectionGroupDic.Remove(Context.ConnectionId);
                }
            }
            return base.OnDisconnected(stopCalled);
        }

        public override Task OnReconnected()
        {
            return base.OnReconnected();
        }

        public string GetGroupByPrincipal()
        {
            string group = Broadcaster.GetGroupByPrincipal();
            // Without a Context only the group name is returned. An existing entry means the
            // connection is already grouped, so repeated calls add it once.
            if (Context != null && !ConnectionGroupDic.ContainsKey(Context.ConnectionId))
            {
                lock (ConnectionGroupDic)
                {
                    ConnectionGroupDic[Context.ConnectionId] = group;
                }
                Groups.Add(Context.ConnectionId, group);
            }
            return group;
        }


        public void Send(string name, string message)
        {
            name = Context.User.Identity.Name;
            Clients.All.broadcastMessage(name, message);
        }
        public void GetTransfers()
        {
            // Transfers are fetched with an empty string argument and sent to the caller's whole
            // group, not only to the caller.
            List<TransferQueueTableItem> transfers = AdminModal.UsersLogic.GetTransfers("");
            string group = GetGroupByPrincipal();
            Clients.Group(group).GetTransfers(transfers);
        }
        /// <summary>
        /// AbHubProxy invokes this method name with three arguments, which selects this overload. A
        /// non-empty error text is logged before the status is stored.
        /// </summary>
        public void UpdateTransferQueueStatus(long transferID, TransferQueueStatusEnum status, string err = "")
        {
            if (!string.IsNullOrEmpty(err))
            {
                SelraNia.Common.Logging.Log.ServerLog.Error(err);
            }
            UpdateTransferQueueStatus(transferID, status);
        }

        public void UpdateTransferQueueStatus(long transferID, TransferQueueStatusEnum status)
        {
            // The item returned by the update is what gets broadcast.
            TransferQueueTableItem transfer = AdminModal.UsersLogic.UpdateTransferQueueStatus(transferID, status);
            Broadcaster.UpdateTransfer(transfer);
        }
        public void DeleteByTransferID(long transferID)
        {
            // The transfer is deleted first, and only then are clients in the caller's group told
            // to drop it.
            AdminModal.UsersLogic.DeleteByTransferID(transferID);
            Broadcaster.DeleteByTransferID(transferID);

        }
    }
}
