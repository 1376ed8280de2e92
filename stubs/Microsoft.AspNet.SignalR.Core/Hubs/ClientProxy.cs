// Stand-in for the SignalR server (Microsoft.AspNet.SignalR.Core), which is not to be had here (its Owin parts are not served).
// Hubs and broadcasters run in-process: calls on client proxies are recorded and handed to the in-process listeners.
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR.Infrastructure;

namespace Microsoft.AspNet.SignalR.Hubs
{
	// Any method called on it (Clients.All.broadcastMessage(...)) becomes a ClientInvocation for the connection manager.
	public class ClientProxy : DynamicObject
	{
		private readonly HubState _state;
		private readonly string _target;
		private readonly string _targetName;
		private readonly List<string> _connectionIds;

		internal ClientProxy(HubState state, string target, string targetName, IEnumerable<string> connectionIds)
		{
			_state = state;
			_target = target;
			_targetName = targetName;
			_connectionIds = connectionIds.ToList();
		}

		public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
		{
			result = Invoke(binder.Name, args);
			return true;
		}

		public Task Invoke(string method, params object[] args)
		{
			_state.Send(new ClientInvocation(_state.HubName, _target, _targetName, _connectionIds, method, args ?? new object[0]));
			return Task.FromResult(0);
		}
	}
}
