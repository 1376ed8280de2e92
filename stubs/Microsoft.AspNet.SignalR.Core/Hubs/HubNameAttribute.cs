// Stand-in for the SignalR server (Microsoft.AspNet.SignalR.Core), which is not to be had here (its Owin parts are not served).
// Hubs run in this process; SignalRHandler serves them over HTTP to the SignalR 2 client (long polling).
using System;

namespace Microsoft.AspNet.SignalR.Hubs
{
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
	public sealed class HubNameAttribute : Attribute
	{
		public HubNameAttribute(string hubName)
		{
			if (string.IsNullOrEmpty(hubName))
			{
				throw new ArgumentNullException("hubName");
			}
			HubName = hubName;
		}

		public string HubName { get; private set; }
	}
}
