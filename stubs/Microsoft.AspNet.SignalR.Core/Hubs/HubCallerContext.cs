// Stand-in for the SignalR server (Microsoft.AspNet.SignalR.Core), which is not to be had here (its Owin parts are not served).
// Hubs and broadcasters run in-process: calls on client proxies are recorded and handed to the in-process listeners.
using System.Security.Principal;

namespace Microsoft.AspNet.SignalR.Hubs
{
	public class HubCallerContext
	{
		public HubCallerContext(IRequest request, string connectionId)
		{
			Request = request;
			ConnectionId = connectionId;
		}

		public string ConnectionId { get; private set; }

		public IRequest Request { get; private set; }

		public IPrincipal User
		{
			get { return Request != null ? Request.User : null; }
		}
	}
}
