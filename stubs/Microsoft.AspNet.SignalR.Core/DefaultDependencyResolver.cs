// Stand-in for the SignalR server (Microsoft.AspNet.SignalR.Core), which is not to be had here (its Owin parts are not served).
// Hubs and broadcasters run in-process: calls on client proxies are recorded and handed to the in-process listeners.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.AspNet.SignalR
{
	public class DefaultDependencyResolver : IDependencyResolver
	{
		private readonly Dictionary<Type, IList<Func<object>>> _resolvers = new Dictionary<Type, IList<Func<object>>>();
		private readonly object _lock = new object();

		public DefaultDependencyResolver()
		{
			Register(typeof(IUserIdProvider), () => new PrincipalUserIdProvider());
		}

		public virtual object GetService(Type serviceType)
		{
			lock (_lock)
			{
				IList<Func<object>> activators;
				if (_resolvers.TryGetValue(serviceType, out activators) && activators.Count > 0)
				{
					return activators[activators.Count - 1]();
				}
			}
			return null;
		}

		public virtual IEnumerable<object> GetServices(Type serviceType)
		{
			lock (_lock)
			{
				IList<Func<object>> activators;
				if (_resolvers.TryGetValue(serviceType, out activators))
				{
					return activators.Select(a => a()).ToList();
				}
			}
			return null;
		}

		public virtual void Register(Type serviceType, Func<object> activator)
		{
			lock (_lock)
			{
				_resolvers[serviceType] = new List<Func<object>> { activator };
			}
		}

		public virtual void Register(Type serviceType, IEnumerable<Func<object>> activators)
		{
			lock (_lock)
			{
				_resolvers[serviceType] = activators.ToList();
			}
		}

		public void Dispose()
		{
		}
	}
}
