// Stand-in for the SignalR server (Microsoft.AspNet.SignalR.Core), which is not to be had here (its Owin parts are not served).
// Hubs run in this process; SignalRHandler serves them over HTTP to the SignalR 2 client (long polling).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR.Hubs;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.AspNet.SignalR.Infrastructure
{
	// One hub: its class, its connections and groups (it is their group manager), its methods and its messages.
	internal class HubState : IGroupManager
	{
		private readonly ConnectionManager _manager;
		private readonly HashSet<string> _connections = new HashSet<string>();
		private readonly Dictionary<string, HashSet<string>> _groups = new Dictionary<string, HashSet<string>>();
		private readonly object _lock = new object();

		public HubState(ConnectionManager manager, string hubName, Type hubType)
		{
			_manager = manager;
			HubName = hubName;
			HubType = hubType;
		}

		public string HubName { get; private set; }

		public Type HubType { get; private set; }

		public void Connect(string connectionId)
		{
			lock (_lock)
			{
				_connections.Add(connectionId);
			}
		}

		public void Disconnect(string connectionId)
		{
			lock (_lock)
			{
				_connections.Remove(connectionId);
				foreach (HashSet<string> members in _groups.Values)
				{
					members.Remove(connectionId);
				}
			}
		}

		/// <summary>
		/// The group changes before this returns and the task is already complete; SignalR's task
		/// ends only once the change is acknowledged.
		/// </summary>
		public Task Add(string connectionId, string groupName)
		{
			lock (_lock)
			{
				HashSet<string> members;
				if (!_groups.TryGetValue(groupName, out members))
				{
					members = new HashSet<string>();
					_groups[groupName] = members;
				}
				members.Add(connectionId);
			}
			return Task.FromResult(0);
		}

		public Task Remove(string connectionId, string groupName)
		{
			lock (_lock)
			{
				HashSet<string> members;
				if (_groups.TryGetValue(groupName, out members))
				{
					members.Remove(connectionId);
				}
			}
			return Task.FromResult(0);
		}

		public IList<string> AllConnections()
		{
			lock (_lock)
			{
				return _connections.ToList();
			}
		}

		public IList<string> GroupConnections(string groupName)
		{
			lock (_lock)
			{
				HashSet<string> members;
				return _groups.TryGetValue(groupName ?? "", out members) ? members.ToList() : new List<string>();
			}
		}

		// A client method call, as the client reads it: H the hub, M the method, A the arguments.
		public void Send(IList<string> connectionIds, string method, object[] args)
		{
			string message = JsonConvert.SerializeObject(new Dictionary<string, object> { { "H", HubName }, { "M", method }, { "A", args } });
			_manager.Send(connectionIds, message);
		}

		// A hub instance for one call of the connection, made as the hub class's callers expect it.
		public Hub CreateHub(string connectionId, IRequest request)
		{
			Hub hub = (Hub)Activator.CreateInstance(HubType);
			hub.Context = new HubCallerContext(request, connectionId);
			hub.Clients = new HubConnectionContext(this);
			hub.Groups = this;
			return hub;
		}

		// Calls the hub method the client names (any case) with as many parameters as it sends arguments; `hasResult`
		// is false for a method without a value (void, Task).
		public object Invoke(string connectionId, IRequest request, string method, JArray args, out bool hasResult)
		{
			MethodInfo target = HubType.GetMethods(BindingFlags.Public | BindingFlags.Instance).FirstOrDefault(m =>
				!m.IsSpecialName && typeof(Hub).IsAssignableFrom(m.DeclaringType) && m.GetBaseDefinition().DeclaringType != typeof(Hub)
				&& string.Equals(m.Name, method, StringComparison.OrdinalIgnoreCase) && m.GetParameters().Length == args.Count);
			if (target == null)
			{
				throw new InvalidOperationException("'" + method + "' method could not be resolved on hub '" + HubName + "' with " + args.Count + " arguments.");
			}
			ParameterInfo[] parameters = target.GetParameters();
			object[] values = new object[parameters.Length];
			for (int i = 0; i < parameters.Length; i++)
			{
				values[i] = args[i].ToObject(parameters[i].ParameterType);
			}
			object result;
			try
			{
				// The hub is not disposed after its call here, while SignalR disposes each hub
				// instance once its method has run.
				result = target.Invoke(CreateHub(connectionId, request), values);
			}
			catch (TargetInvocationException ex)
			{
				ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
				throw;
			}
			Task task = result as Task;
			if (task != null)
			{
				// Blocks this thread until the task ends, where SignalR goes on asynchronously.
				task.Wait();
				result = target.ReturnType.IsGenericType ? target.ReturnType.GetProperty("Result").GetValue(task) : null;
			}
			hasResult = target.ReturnType != typeof(void) && target.ReturnType != typeof(Task);
			return result;
		}
	}
}
