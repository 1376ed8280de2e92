// Stand-in for the SignalR server (Microsoft.AspNet.SignalR.Core), which is not to be had here (its Owin parts are not served).
// Hubs and broadcasters run in-process: calls on client proxies are recorded and handed to the in-process listeners.
namespace Microsoft.AspNet.SignalR
{
	// The default provider: the name of the request's user.
	public class PrincipalUserIdProvider : IUserIdProvider
	{
		public string GetUserId(IRequest request)
		{
			if (request == null || request.User == null || request.User.Identity == null)
			{
				return null;
			}
			return request.User.Identity.Name;
		}
	}
}
