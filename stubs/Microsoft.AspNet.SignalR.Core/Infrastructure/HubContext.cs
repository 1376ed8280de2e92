// Stand-in for the SignalR server (Microsoft.AspNet.SignalR.Core), which is not to be had here (its Owin parts are not served).
// Hubs and broadcasters run in-process: calls on client proxies are recorded and handed to the in-process listeners.
using Microsoft.AspNet.SignalR.Hubs;

namespace Microsoft.AspNet.SignalR.Infrastructure
{
	internal class HubContext : IHubContext
	{
		public HubContext(HubState state)
		{
			Clients = new HubConnectionContext(state, null);
			Groups = state;
		}

		public IHubConnectionContext<dynamic> Clients { get; private set; }

		public IGroupManager Groups { get; private set; }
	}
}
