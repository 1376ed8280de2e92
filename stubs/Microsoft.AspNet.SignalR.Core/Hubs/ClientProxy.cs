// Stand-in for the SignalR server (Microsoft.AspNet.SignalR.Core), which is not to be had here (its Owin parts are not served).
// Hubs run in this process; SignalRHandler serves them over HTTP to the SignalR 2 client (long polling).
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR.Infrastructure;

namespace Microsoft.AspNet.SignalR.Hubs
{
	// Any method called on it (Clients.All.broadcastMessage(...)) goes as a hub message to the connections that are in
	// its target when it is called; they receive it with their next poll.
	internal class ClientProxy : DynamicObject
	{
		private readonly HubState _state;
		private readonly Func<IList<string>> _connectionIds;

		public ClientProxy(HubState state, Func<IList<string>> connectionIds)
		{
			_state = state;
			_connectionIds = connectionIds;
		}

		public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
		{
			_state.Send(_connectionIds(), binder.Name, args);
			result = Task.FromResult(0);
			return true;
		}
	}
}
