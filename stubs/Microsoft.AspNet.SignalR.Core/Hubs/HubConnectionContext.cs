// Stand-in for the SignalR server (Microsoft.AspNet.SignalR.Core), which is not to be had here (its Owin parts are not served).
// Hubs run in this process; SignalRHandler serves them over HTTP to the SignalR 2 client (long polling).
using Microsoft.AspNet.SignalR.Infrastructure;

namespace Microsoft.AspNet.SignalR.Hubs
{
	// The clients of one hub, as a hub context or a hub instance sees them.
	internal class HubConnectionContext : IHubConnectionContext<object>
	{
		private readonly HubState _state;

		public HubConnectionContext(HubState state)
		{
			_state = state;
		}

		public object All
		{
			get { return new ClientProxy(_state, _state.AllConnections); }
		}

		public object Group(string groupName)
		{
			return new ClientProxy(_state, () => _state.GroupConnections(groupName));
		}
	}
}
