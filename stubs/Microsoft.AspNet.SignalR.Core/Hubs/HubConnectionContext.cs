// Stand-in for the SignalR server (Microsoft.AspNet.SignalR.Core), which is not to be had here (its Owin parts are not served).
// Hubs and broadcasters run in-process: calls on client proxies are recorded and handed to the in-process listeners.
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNet.SignalR.Infrastructure;

namespace Microsoft.AspNet.SignalR.Hubs
{
	// The clients of one hub, seen from a hub context (connectionId null) or from a hub call (the caller's connection).
	public class HubConnectionContext : IHubCallerConnectionContext<object>
	{
		private readonly HubState _state;
		private readonly string _connectionId;

		internal HubConnectionContext(HubState state, string connectionId)
		{
			_state = state;
			_connectionId = connectionId;
		}

		public object All
		{
			get { return new ClientProxy(_state, "All", null, _state.AllConnections()); }
		}

		public object Caller
		{
			get { return Client(_connectionId); }
		}

		public object Others
		{
			get { return AllExcept(_connectionId); }
		}

		public object AllExcept(params string[] excludeConnectionIds)
		{
			return new ClientProxy(_state, "All", null, _state.AllConnections().Except(excludeConnectionIds ?? new string[0]));
		}

		public object Client(string connectionId)
		{
			return new ClientProxy(_state, "Client", connectionId, new[] { connectionId });
		}

		public object Clients(IList<string> connectionIds)
		{
			return new ClientProxy(_state, "Client", string.Join(",", connectionIds), connectionIds);
		}

		public object Group(string groupName, params string[] excludeConnectionIds)
		{
			return new ClientProxy(_state, "Group", groupName, _state.GroupConnections(groupName).Except(excludeConnectionIds ?? new string[0]));
		}

		public object OthersInGroup(string groupName)
		{
			return Group(groupName, _connectionId);
		}

		public object User(string userId)
		{
			return new ClientProxy(_state, "User", userId, _state.UserConnections(userId));
		}

		public object Users(IList<string> userIds)
		{
			return new ClientProxy(_state, "User", string.Join(",", userIds), userIds.SelectMany(u => _state.UserConnections(u)).Distinct());
		}
	}
}
