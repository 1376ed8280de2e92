// Stand-in for the SignalR server (Microsoft.AspNet.SignalR.Core), which is not to be had here (its Owin parts are not served).
// Hubs run in this process; SignalRHandler serves them over HTTP to the SignalR 2 client (long polling).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Web;
using Microsoft.AspNet.SignalR.Infrastructure;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.AspNet.SignalR
{
	// The hubs' HTTP transport, mapped in web.config at signalr/* (the clients connect to <WebUrl>/dashboard/signalr/hubs
	// and <WebUrl>/AdminConsole/signalr/hubs). The request's last path segment is the client's step:
	// negotiate, connect, start, poll, reconnect, send, abort, ping. Long polling is the only transport served.
	// The connection token is the connection id. A poll waits at most PollTimeout for a message; a connection that no
	// poll has reached for DisconnectTimeout has ended (OnDisconnected(false)).
	public class SignalRHandler : IHttpHandler
	{
		private static readonly TimeSpan PollTimeout = TimeSpan.FromSeconds(20);
		private static readonly TimeSpan DisconnectTimeout = TimeSpan.FromSeconds(30);

		public bool IsReusable
		{
			get { return true; }
		}

		public void ProcessRequest(HttpContext context)
		{
			ConnectionManager manager = GlobalHost.Connections;
			foreach (Connection idle in manager.IdleConnections(DateTime.UtcNow - DisconnectTimeout))
			{
				if (manager.Disconnect(idle))
				{
					CallHubs(idle, null, hub => hub.OnDisconnected(false));
				}
			}

			HttpRequest request = context.Request;
			IRequest user = new Request(context.User);
			string path = request.Path.TrimEnd('/');
			string token = request.QueryString["connectionToken"];
			Connection connection = manager.GetConnection(token);
			switch (path.Substring(path.LastIndexOf('/') + 1).ToLowerInvariant())
			{
				case "negotiate":
					GetHubs(request);
					string connectionId = Guid.NewGuid().ToString();
					Write(context, JsonConvert.SerializeObject(new Dictionary<string, object>
					{
						{ "Url", path.Substring(0, path.LastIndexOf('/')) },
						{ "ConnectionToken", connectionId },
						{ "ConnectionId", connectionId },
						{ "KeepAliveTimeout", null },
						{ "DisconnectTimeout", DisconnectTimeout.TotalSeconds },
						{ "ConnectionTimeout", PollTimeout.TotalSeconds },
						{ "TryWebSockets", false },
						{ "ProtocolVersion", request.QueryString["clientProtocol"] },
						{ "TransportConnectTimeout", 5.0 },
						{ "LongPollDelay", 0.0 }
					}));
					break;
				case "connect":
					if (string.IsNullOrEmpty(token) || !string.Equals(request.QueryString["transport"], "longPolling", StringComparison.OrdinalIgnoreCase))
					{
						Fail(context, 400, "Only long polling is served, with a connection token.");
						break;
					}
					connection = manager.Connect(token, GetHubs(request));
					CallHubs(connection, user, hub => hub.OnConnected());
					Write(context, "{\"C\":\"" + connection.Cursor + "\",\"S\":1,\"M\":[]}");
					break;
				case "start":
					Write(context, "{\"Response\":\"started\"}");
					break;
				case "reconnect":
					if (connection != null)
					{
						CallHubs(connection, user, hub => hub.OnReconnected());
					}
					Poll(context, connection, request.QueryString["messageId"]);
					break;
				case "poll":
					Poll(context, connection, request.QueryString["messageId"]);
					break;
				case "send":
					if (connection == null)
					{
						Fail(context, 400, "The connection is not known.");
						break;
					}
					Send(context, token, user);
					break;
				case "abort":
					if (connection != null && manager.Disconnect(connection))
					{
						CallHubs(connection, user, hub => hub.OnDisconnected(true));
					}
					break;
				case "ping":
					Write(context, "{\"Response\":\"pong\"}");
					break;
				default:
					Fail(context, 404, "Not a SignalR request.");
					break;
			}
		}

		// The hubs the client names in connectionData ([{"name":"abHub"}]).
		private static IList<HubState> GetHubs(HttpRequest request)
		{
			List<HubState> hubs = new List<HubState>();
			string data = request.QueryString["connectionData"];
			if (string.IsNullOrEmpty(data))
			{
				return hubs;
			}
			foreach (JObject item in JArray.Parse(data).OfType<JObject>())
			{
				string name = (string)item.GetValue("name", StringComparison.OrdinalIgnoreCase);
				HubState hub = GlobalHost.Connections.FindHub(name);
				if (hub == null)
				{
					throw new InvalidOperationException("'" + name + "' Hub could not be resolved.");
				}
				hubs.Add(hub);
			}
			return hubs;
		}

		private static void CallHubs(Connection connection, IRequest user, Func<Hub, Task> call)
		{
			foreach (HubState hub in connection.Hubs)
			{
				call(hub.CreateHub(connection.Id, user)).Wait();
			}
		}

		// The messages after the client's cursor. A connection that is not known (it has ended, or the application has
		// started again) is refused: the client tries to reconnect until its reconnect window closes, then stops.
		private static void Poll(HttpContext context, Connection connection, string messageId)
		{
			if (connection == null)
			{
				Fail(context, 400, "The connection is not known.");
				return;
			}
			long after;
			long.TryParse(messageId, out after);
			long cursor;
			IList<string> messages = connection.Take(after, PollTimeout, out cursor);
			Write(context, "{\"C\":\"" + cursor + "\",\"M\":[" + string.Join(",", messages) + "]}");
		}

		// A hub method call (form field data: {"H":hub,"M":method,"A":[args],"I":id}, posted without a content type, so
		// not in Request.Form); the answer carries its result R or its error E under the call's id I.
		private static void Send(HttpContext context, string connectionId, IRequest user)
		{
			string body = new StreamReader(context.Request.InputStream).ReadToEnd();
			JObject invocation = JObject.Parse(HttpUtility.ParseQueryString(body)["data"]);
			string hubName = (string)invocation["H"];
			Dictionary<string, object> response = new Dictionary<string, object> { { "I", (string)invocation["I"] } };
			try
			{
				HubState hub = GetHubs(context.Request).FirstOrDefault(h => string.Equals(h.HubName, hubName, StringComparison.OrdinalIgnoreCase));
				if (hub == null)
				{
					throw new InvalidOperationException("'" + hubName + "' Hub could not be resolved.");
				}
				bool hasResult;
				object result = hub.Invoke(connectionId, user, (string)invocation["M"], invocation["A"] as JArray ?? new JArray(), out hasResult);
				if (hasResult)
				{
					response["R"] = result;
				}
			}
			catch (Exception ex)
			{
				response["E"] = ex.Message;
			}
			Write(context, JsonConvert.SerializeObject(response));
		}

		private static void Write(HttpContext context, string json)
		{
			context.Response.ContentType = "application/json; charset=UTF-8";
			context.Response.Write(json);
		}

		private static void Fail(HttpContext context, int status, string message)
		{
			context.Response.StatusCode = status;
			context.Response.ContentType = "text/plain";
			context.Response.Write(message);
		}

		private class Request : IRequest
		{
			public Request(IPrincipal user)
			{
				User = user;
			}

			public IPrincipal User { get; private set; }
		}
	}
}
