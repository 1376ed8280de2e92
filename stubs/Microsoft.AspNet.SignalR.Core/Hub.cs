// Stand-in for the SignalR server (Microsoft.AspNet.SignalR.Core), which is not to be had here (its Owin parts are not served).
// Hubs and broadcasters run in-process: calls on client proxies are recorded and handed to the in-process listeners.
using System;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR.Hubs;

namespace Microsoft.AspNet.SignalR
{
	public abstract class Hub : IHub
	{
		public HubCallerContext Context { get; set; }

		public IHubCallerConnectionContext<dynamic> Clients { get; set; }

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

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
		}
	}
}
