// Stand-in for the SignalR server (Microsoft.AspNet.SignalR.Core), which is not to be had here (its Owin parts are not served).
// Hubs and broadcasters run in-process: calls on client proxies are recorded and handed to the in-process listeners.
using Microsoft.AspNet.SignalR.Infrastructure;

namespace Microsoft.AspNet.SignalR
{
	public static class GlobalHost
	{
		private static IDependencyResolver _resolver = new DefaultDependencyResolver();
		private static readonly IConnectionManager _connectionManager = new ConnectionManager();

		public static IDependencyResolver DependencyResolver
		{
			get { return _resolver; }
			set { _resolver = value ?? new DefaultDependencyResolver(); }
		}

		public static IConnectionManager ConnectionManager
		{
			get
			{
				IConnectionManager registered = DependencyResolver.GetService(typeof(IConnectionManager)) as IConnectionManager;
				return registered ?? _connectionManager;
			}
		}
	}
}
