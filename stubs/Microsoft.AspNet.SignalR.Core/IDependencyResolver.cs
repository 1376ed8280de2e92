// Stand-in for the SignalR server (Microsoft.AspNet.SignalR.Core), which is not to be had here (its Owin parts are not served).
// Hubs and broadcasters run in-process: calls on client proxies are recorded and handed to the in-process listeners.
using System;
using System.Collections.Generic;

namespace Microsoft.AspNet.SignalR
{
	public interface IDependencyResolver : IDisposable
	{
		object GetService(Type serviceType);

		IEnumerable<object> GetServices(Type serviceType);

		void Register(Type serviceType, Func<object> activator);

		void Register(Type serviceType, IEnumerable<Func<object>> activators);
	}
}
