// Stand-in for the SignalR server (Microsoft.AspNet.SignalR.Core), which is not to be had here (its Owin parts are not served).
// Hubs and broadcasters run in-process: calls on client proxies are recorded and handed to the in-process listeners.
using System;
using System.Threading.Tasks;

namespace Microsoft.AspNet.SignalR.Hubs
{
	public interface IHub : IDisposable
	{
		HubCallerContext Context { get; set; }

		IHubCallerConnectionContext<dynamic> Clients { get; set; }

		IGroupManager Groups { get; set; }

		Task OnConnected();

		Task OnReconnected();

		Task OnDisconnected(bool stopCalled);
	}
}
