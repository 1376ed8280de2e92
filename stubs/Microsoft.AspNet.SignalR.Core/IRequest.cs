// Stand-in for the SignalR server (Microsoft.AspNet.SignalR.Core), which is not to be had here (its Owin parts are not served).
// Hubs and broadcasters run in-process: calls on client proxies are recorded and handed to the in-process listeners.
using System;
using System.Collections.Specialized;
using System.Security.Principal;

namespace Microsoft.AspNet.SignalR
{
	public interface IRequest
	{
		Uri Url { get; }

		NameValueCollection QueryString { get; }

		IPrincipal User { get; }
	}
}
