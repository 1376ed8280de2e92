// Stand-in for the SignalR server (Microsoft.AspNet.SignalR.Core), which is not to be had here (its Owin parts are not served).
// Hubs run in this process; SignalRHandler serves them over HTTP to the SignalR 2 client (long polling).
using Microsoft.AspNet.SignalR.Hubs;

namespace Microsoft.AspNet.SignalR.Infrastructure
{
	internal class HubContext : IHubContext
	{
		public HubContext(HubState state)
		{
			Clients = new HubConnectionContext(state);
		}

		public IHubConnectionContext<dynamic> Clients { get; private set; }
	}
}
