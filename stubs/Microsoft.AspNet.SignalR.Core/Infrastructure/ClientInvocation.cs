// Stand-in for the SignalR server (Microsoft.AspNet.SignalR.Core), which is not to be had here (its Owin parts are not served).
// Hubs and broadcasters run in-process: calls on client proxies are recorded and handed to the in-process listeners.
using System.Collections.Generic;

namespace Microsoft.AspNet.SignalR.Infrastructure
{
	// One call made on a client proxy: the hub, whom it was for (All, Group, User, Client and its name), the connections
	// that were in that target at the time, the client method and its arguments.
	public class ClientInvocation
	{
		public ClientInvocation(string hub, string target, string targetName, IList<string> connectionIds, string method, object[] args)
		{
			Hub = hub;
			Target = target;
			TargetName = targetName;
			ConnectionIds = connectionIds;
			Method = method;
			Args = args;
		}

		public string Hub { get; private set; }

		public string Target { get; private set; }

		public string TargetName { get; private set; }

		public IList<string> ConnectionIds { get; private set; }

		public string Method { get; private set; }

		public object[] Args { get; private set; }
	}
}
