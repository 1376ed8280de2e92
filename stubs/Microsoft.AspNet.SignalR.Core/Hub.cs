// Stand-in for the SignalR server (Microsoft.AspNet.SignalR.Core), which is not to be had here (its Owin parts are not served).
// Hubs run in this process; SignalRHandler serves them over HTTP to the SignalR 2 client (long polling).
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR.Hubs;

namespace Microsoft.AspNet.SignalR
{
	// One instance a call: SignalRHandler makes it for the connection's request and calls one method on it.
	public abstract class Hub
	{
		public HubCallerContext Context { get; set; }

		public IHubConnectionContext<dynamic> Clients { get; set; }

		public IGroupManager Groups { get; set; }

		public virtual Task OnConnected()
		{
			return Task.FromResult(0);
		}

		public virtual Task OnDisconnected(bool stopCalled)
		{
			return Task.FromResult(0);
		}

		public virtual Task OnReconnected()
		{
			return Task.FromResult(0);
		}
	}
}
