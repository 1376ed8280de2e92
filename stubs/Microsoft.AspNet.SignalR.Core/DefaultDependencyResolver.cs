// Stand-in for the SignalR server (Microsoft.AspNet.SignalR.Core), which is not to be had here (its Owin parts are not served).
// Hubs run in this process; SignalRHandler serves them over HTTP to the SignalR 2 client (long polling).
using System;
using System.Collections.Generic;

namespace Microsoft.AspNet.SignalR
{
	// Keeps what the starts register (their IUserIdProvider). The transport reads none of it: nothing sends to a user
	// (Clients.User), so no connection needs its user id.
	public class DefaultDependencyResolver : IDependencyResolver
	{
		private readonly Dictionary<Type, Func<object>> _resolvers = new Dictionary<Type, Func<object>>();

		public void Register(Type serviceType, Func<object> activator)
		{
			lock (_resolvers)
			{
				_resolvers[serviceType] = activator;
			}
		}
	}
}
