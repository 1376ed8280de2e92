// Stand-in for the SignalR server (Microsoft.AspNet.SignalR.Core), which is not to be had here (its Owin parts are not served).
// Hubs run in this process; SignalRHandler serves them over HTTP to the SignalR 2 client (long polling).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.AspNet.SignalR.Hubs;

namespace Microsoft.AspNet.SignalR.Infrastructure
{
	// The hubs of this application and the client connections that SignalRHandler keeps.
	internal class ConnectionManager : IConnectionManager
	{
		private readonly Dictionary<string, HubState> _hubs = new Dictionary<string, HubState>(StringComparer.OrdinalIgnoreCase);
		private readonly Dictionary<string, Connection> _connections = new Dictionary<string, Connection>();
		private readonly object _lock = new object();

		public IHubContext GetHubContext<T>() where T : Hub
		{
			return new HubContext(GetState(typeof(T)));
		}

		// The hub a client names: a Hub class of the loaded assemblies whose hub name is that name in any case.
		internal HubState FindHub(string hubName)
		{
			lock (_lock)
			{
				HubState state;
				if (_hubs.TryGetValue(hubName ?? "", out state))
				{
					return state;
				}
			}
			foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic))
			{
				Type[] types;
				try
				{
					types = assembly.GetTypes();
				}
				catch (ReflectionTypeLoadException ex)
				{
					types = ex.Types.Where(t => t != null).ToArray();
				}
				Type hubType = types.FirstOrDefault(t => t.IsSubclassOf(typeof(Hub)) && !t.IsAbstract
					&& string.Equals(GetHubName(t), hubName, StringComparison.OrdinalIgnoreCase));
				if (hubType != null)
				{
					return GetState(hubType);
				}
			}
			return null;
		}

		internal Connection Connect(string connectionId, IList<HubState> hubs)
		{
			Connection connection = new Connection(connectionId, hubs);
			lock (_lock)
			{
				_connections[connectionId] = connection;
			}
			foreach (HubState hub in hubs)
			{
				hub.Connect(connectionId);
			}
			return connection;
		}

		internal Connection GetConnection(string connectionId)
		{
			lock (_lock)
			{
				Connection connection;
				return _connections.TryGetValue(connectionId ?? "", out connection) ? connection : null;
			}
		}

		// Ends the connection: its hubs forget it, a poll waiting on it returns. False when it had ended already.
		internal bool Disconnect(Connection connection)
		{
			lock (_lock)
			{
				if (!_connections.Remove(connection.Id))
				{
					return false;
				}
			}
			connection.Close();
			foreach (HubState hub in connection.Hubs)
			{
				hub.Disconnect(connection.Id);
			}
			return true;
		}

		// The connections that no poll has reached since `since`.
		internal IList<Connection> IdleConnections(DateTime since)
		{
			lock (_lock)
			{
				return _connections.Values.Where(c => c.IsIdleSince(since)).ToList();
			}
		}

		internal void Send(IList<string> connectionIds, string message)
		{
			foreach (string connectionId in connectionIds)
			{
				Connection connection = GetConnection(connectionId);
				if (connection != null)
				{
					connection.Add(message);
				}
			}
		}

		private HubState GetState(Type hubType)
		{
			string hubName = GetHubName(hubType);
			lock (_lock)
			{
				HubState state;
				if (!_hubs.TryGetValue(hubName, out state))
				{
					state = new HubState(this, hubName, hubType);
					_hubs[hubName] = state;
				}
				return state;
			}
		}

		private static string GetHubName(Type hubType)
		{
			HubNameAttribute attribute = hubType.GetCustomAttribute<HubNameAttribute>();
			return attribute != null ? attribute.HubName : hubType.Name;
		}
	}
}
