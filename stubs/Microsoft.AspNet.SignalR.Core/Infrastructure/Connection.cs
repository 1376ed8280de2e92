// Stand-in for the SignalR server (Microsoft.AspNet.SignalR.Core), which is not to be had here (its Owin parts are not served).
// Hubs run in this process; SignalRHandler serves them over HTTP to the SignalR 2 client (long polling).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Microsoft.AspNet.SignalR.Infrastructure
{
	// One client connection: its hubs and the messages sent to it that its polls have not yet confirmed. A message's
	// number is its cursor: a poll names the last cursor it received, and the messages up to it are dropped.
	internal class Connection
	{
		public const int MaxKept = 1000;

		private readonly List<KeyValuePair<long, string>> _messages = new List<KeyValuePair<long, string>>();
		private readonly object _lock = new object();
		private long _lastId;
		private int _polls;
		private DateTime _lastSeen = DateTime.UtcNow;
		private bool _closed;

		public Connection(string id, IList<HubState> hubs)
		{
			Id = id;
			Hubs = hubs;
		}

		public string Id { get; private set; }

		public IList<HubState> Hubs { get; private set; }

		public long Cursor
		{
			get
			{
				lock (_lock)
				{
					return _lastId;
				}
			}
		}

		public void Add(string message)
		{
			lock (_lock)
			{
				if (_closed)
				{
					return;
				}
				_messages.Add(new KeyValuePair<long, string>(++_lastId, message));
				if (_messages.Count > MaxKept)
				{
					_messages.RemoveAt(0);
				}
				Monitor.PulseAll(_lock);
			}
		}

		// The messages after the cursor `after`; when there are none, waits for one up to `timeout` or the connection's
		// end (the wait lets go of the lock). `cursor` is the cursor of the last one.
		public IList<string> Take(long after, TimeSpan timeout, out long cursor)
		{
			lock (_lock)
			{
				_polls++;
				try
				{
					_messages.RemoveAll(m => m.Key <= after);
					if (_messages.Count == 0 && !_closed)
					{
						Monitor.Wait(_lock, timeout);
					}
					cursor = _lastId;
					return _messages.Select(m => m.Value).ToList();
				}
				finally
				{
					_polls--;
					_lastSeen = DateTime.UtcNow;
				}
			}
		}

		// No poll running and none since `since`: the client has gone.
		public bool IsIdleSince(DateTime since)
		{
			lock (_lock)
			{
				return _polls == 0 && _lastSeen < since;
			}
		}

		public void Close()
		{
			lock (_lock)
			{
				_closed = true;
				Monitor.PulseAll(_lock);
			}
		}
	}
}
