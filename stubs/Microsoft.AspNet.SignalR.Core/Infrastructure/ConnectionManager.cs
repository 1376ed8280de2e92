// Stand-in for the SignalR server (Microsoft.AspNet.SignalR.Core), which is not to be had here (its Owin parts are not served).
// Hubs and broadcasters run in-process: calls on client proxies are recorded and handed to the in-process listeners.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.AspNet.SignalR.Hubs;

namespace Microsoft.AspNet.SignalR.Infrastructure
{
	// Keeps each hub's connections and groups in this process. What the hubs send to their clients is kept in
	// Invocations (the last MaxKept calls) and handed to whoever listens on Invoked.
	public class ConnectionManager : IConnectionManager
	{
		public const int MaxKept = 1000;

		private readonly Dictionary<string, HubState> _hubs = new Dictionary<string, HubState>(StringComparer.OrdinalIgnoreCase);
		private readonly List<ClientInvocation> _invocations = new List<ClientInvocation>();
		private readonly object _lock = new object();

		public event Action<ClientInvocation> Invoked;

		public IList<ClientInvocation> Invocations
		{
			get
			{
				lock (_lock)
				{
					return _invocations.ToList();
				}
			}
		}

		public IHubContext GetHubContext<T>() where T : IHub
		{
			return GetHubContext(GetHubName(typeof(T)));
		}

		public IHubContext GetHubContext(string hubName)
		{
			return new HubContext(GetState(hubName));
		}

		// Makes a hub instance for a call of the given connection, as the SignalR host does: the user id comes from the
		// IUserIdProvider registered with GlobalHost.DependencyResolver.
		public T Connect<T>(IRequest request, string connectionId) where T : IHub, new()
		{
			HubState state = GetState(GetHubName(typeof(T)));
			IUserIdProvider provider = GlobalHost.DependencyResolver.GetService(typeof(IUserIdProvider)) as IUserIdProvider;
			state.Connect(connectionId, provider != null ? provider.GetUserId(request) : null);
			T hub = new T();
			hub.Context = new HubCallerContext(request, connectionId);
			hub.Clients = new HubConnectionContext(state, connectionId);
			hub.Groups = state;
			return hub;
		}

		public void Disconnect<T>(string connectionId) where T : IHub
		{
			GetState(GetHubName(typeof(T))).Disconnect(connectionId);
		}

		internal void Dispatch(ClientInvocation invocation)
		{
			Action<ClientInvocation> listeners;
			lock (_lock)
			{
				_invocations.Add(invocation);
				if (_invocations.Count > MaxKept)
				{
					_invocations.RemoveAt(0);
				}
				listeners = Invoked;
			}
			if (listeners != null)
			{
				listeners(invocation);
			}
		}

		private HubState GetState(string hubName)
		{
			lock (_lock)
			{
				HubState state;
				if (!_hubs.TryGetValue(hubName, out state))
				{
					state = new HubState(this, hubName);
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
