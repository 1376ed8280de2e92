// Stand-in for the SignalR server (Microsoft.AspNet.SignalR.Core), which is not to be had here (its Owin parts are not served).
// Hubs run in this process; SignalRHandler serves them over HTTP to the SignalR 2 client (long polling).
using System;

namespace Microsoft.AspNet.SignalR
{
	public interface IDependencyResolver
	{
		void Register(Type serviceType, Func<object> activator);
	}
}
