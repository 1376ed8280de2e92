/*
 * SignalR hub that puts each connection into the group returned for its principal and keeps track
 * of that group in a static map. The map is shared by all hub instances and is used again on
 * disconnect to leave the group. The remaining methods broadcast a message to all clients or pass
 * an item update to the Broadcaster.
 */
using SelraNia.Common.Logging;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SelraNia.Server.Data.Dashboard.SignalR
{
    [HubName("abDashboardHub")]
    public class AbDashboardHub : Hub
    {
        /// <summary>
        /// Maps connection ID to group name. Writes and the disconnect check run under a lock on
        /// the dictionary itself.
        /// </summary>
        public static Dictionary<string, string> ConnectionGroupDic = new Dictionary<string, string>();
        public override Task OnConnected()
        {     
            // Called for its side effect of joining the group; the returned name is not used.
            string groupName = GetGroupByPrincipal();
            return base.OnConnected();
        }

        public override Task OnDisconnected(bool stopCalled)
        {
            lock (ConnectionGroupDic)
            {
                if (ConnectionGroupDic.ContainsKey(Context.ConnectionId))
                {
                    string groupName = ConnectionGroupDic[Context.ConnectionId];
                    Groups.Remove(Context.ConnectionId, groupName);
                    ConnectionGroupDic.Remove(Context.ConnectionId);
                }
            }
            return base.OnDisconnected(stopCalled);
        }

        public override Task OnReconnected()
        {
            return base.OnReconnected();
        }

        /// <summary>
        /// The group is added only when the connection has no entry yet, so a repeated call keeps
        /// the first group. When Context is null, only the name is returned.
        /// </summary>
        public string GetGroupByPrincipal()
        {
            string groupName = Broadcaster.GetGroupByPrincipal();
            if (Context != null && !ConnectionGroupDic.ContainsKey(Context.ConnectionId))
            {
                lock (ConnectionGroupDic)
                {
                    ConnectionGroupDic[Context.ConnectionId] = groupName;
                }
                Groups.Add(Context.ConnectionId, groupName);
            }
            return groupName;
        }

        public void Send(string name, string message)
        {
            // The client-supplied name is replaced by the authenticated identity's name.
            name = Context.User.Identity.Name;
            Clients.All.broadcastMessage(name, message);
        }

        public void UpdateItem(long DocID, long principalID, string err = "")
        {
            if (!String.IsNullOrEmpty(err))
            {
                Log.ServerLog.ErrorFormat("SignailR updateItem Error messege:{0} . docID:{1} , Responsable:{2}.", err, DocID, principalID);
            }
            else
            {
                Log.ServerLog.DebugFormat("SignailR updateItem. docID:{0} , Responsable:{1}.", DocID, principalID);
            }

            // With two long arguments, this resolves to the two-parameter overload, not back to
            // this method.
            UpdateItem(DocID, principalID);
        }

        public void UpdateItem(long DocID, long principalID)
        {
            Broadcaster.UpdateItem(DocID, principalID);
        }
    }
}
