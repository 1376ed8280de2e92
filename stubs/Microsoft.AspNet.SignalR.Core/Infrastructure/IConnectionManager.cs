// Stand-in for the SignalR server (Microsoft.AspNet.SignalR.Core), which is not to be had here (its Owin parts are not served).
// Hubs run in this process; SignalRHandler serves them over HTTP to the SignalR 2 client (long polling).
namespace Microsoft.AspNet.SignalR.Infrastructure
{
	public interface IConnectionManager
	{
		IHubContext GetHubContext<T>() where T : Hub;
	}
}
