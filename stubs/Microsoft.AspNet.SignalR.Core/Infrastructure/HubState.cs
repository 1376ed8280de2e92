// Stand-in for the SignalR server (Microsoft.AspNet.SignalR.Core), which is not to be had here (its Owin parts are not served).
// Hubs and broadcasters run in-process: calls on client proxies are recorded and handed to the in-process listeners.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Microsoft.AspNet.SignalR.Infrastructure
{
	// The connections, groups and users of one hub, and its group manager.
	internal class HubState : IGroupManager
	{
		private readonly ConnectionManager _manager;
		private readonly Dictionary<string, HashSet<string>> _groups = new Dictionary<string, HashSet<string>>();
		private readonly Dictionary<string, string> _connectionUsers = new Dictionary<string, string>();
		private readonly object _lock = new object();

		public HubState(ConnectionManager manager, string hubName)
		{
			_manager = manager;
			HubName = hubName;
		}

		public string HubName { get; private set; }

		public void Connect(string connectionId, string userId)
		{
			lock (_lock)
			{
				_connectionUsers[connectionId] = userId;
			}
		}

		public void Disconnect(string connectionId)
		{
			lock (_lock)
			{
				_connectionUsers.Remove(connectionId);
				foreach (HashSet<string> members in _groups.Values)
				{
					members.Remove(connectionId);
				}
			}
		}

		public Task Add(string connectionId, string groupName)
		{
			lock (_lock)
			{
				HashSet<string> members;
				if (!_groups.TryGetValue(groupName, out members))
				{
					members = new HashSet<string>();
					_groups[groupName] = members;
				}
				members.Add(connectionId);
			}
			return Task.FromResult(0);
		}

		public Task Remove(string connectionId, string groupName)
		{
			lock (_lock)
			{
				HashSet<string> members;
				if (_groups.TryGetValue(groupName, out members))
				{
					members.Remove(connectionId);
				}
			}
			return Task.FromResult(0);
		}

		public IList<string> AllConnections()
		{
			lock (_lock)
			{
				return _connectionUsers.Keys.ToList();
			}
		}

		public IList<string> GroupConnections(string groupName)
		{
			lock (_lock)
			{
				HashSet<string> members;
				return _groups.TryGetValue(groupName ?? "", out members) ? members.ToList() : new List<string>();
			}
		}

		public IList<string> UserConnections(string userId)
		{
			lock (_lock)
			{
				return _connectionUsers.Where(p => p.Value == userId).Select(p => p.Key).ToList();
			}
		}

		public void Send(ClientInvocation invocation)
		{
			_manager.Dispatch(invocation);
		}
	}
}
