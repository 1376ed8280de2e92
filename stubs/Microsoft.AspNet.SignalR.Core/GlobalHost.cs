// Stand-in for the SignalR server (Microsoft.AspNet.SignalR.Core), which is not to be had here (its Owin parts are not served).
// Hubs run in this process; SignalRHandler serves them over HTTP to the SignalR 2 client (long polling).
using Microsoft.AspNet.SignalR.Infrastructure;

namespace Microsoft.AspNet.SignalR
{
	public static class GlobalHost
	{
		private static readonly IDependencyResolver _resolver = new DefaultDependencyResolver();
		private static readonly ConnectionManager _connectionManager = new ConnectionManager();

		public static IDependencyResolver DependencyResolver
		{
			get { return _resolver; }
		}

		public static IConnectionManager ConnectionManager
		{
			get { return _connectionManager; }
		}

		internal static ConnectionManager Connections
		{
			get { return _connectionManager; }
		}
	}
}
