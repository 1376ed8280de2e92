// Stand-in for the SignalR server (Microsoft.AspNet.SignalR.Core), which is not to be had here (its Owin parts are not served).
// Hubs and broadcasters run in-process: calls on client proxies are recorded and handed to the in-process listeners.
using System.Collections.Generic;

namespace Microsoft.AspNet.SignalR.Hubs
{
	public interface IHubConnectionContext<T>
	{
		T All { get; }

		T AllExcept(params string[] excludeConnectionIds);

		T Client(string connectionId);

		T Clients(IList<string> connectionIds);

		T Group(string groupName, params string[] excludeConnectionIds);

		T User(string userId);

		T Users(IList<string> userIds);
	}
}
