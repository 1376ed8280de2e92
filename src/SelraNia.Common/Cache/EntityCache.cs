using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using SelraNia.Common.DataSets;

namespace SelraNia.Common.Cache
{
	/// <summary>
	/// A cache of entities of one kind for one user: each entity is the data set TDataSet the reader fills for its ID,
	/// kept for timeoutMinutes, at most maxSize of them (the least recently read go first), checked against the
	/// database time stamps when validateTimestamps is set. Entities cached inside a transaction are reported to the
	/// TransactionManager, which drops them again on rollback.
	/// </summary>
	public class EntityCache<TDataSet> : IEntityCache
		where TDataSet : DataSet, new()
	{
		private sealed class Item
		{
			public TDataSet Data;
			public DateTime Read;
			public DateTime LastUsed;
		}

		private readonly object syncRoot = new object();
		private readonly Dictionary<long, Item> items = new Dictionary<long, Item>();
		private readonly long userID;
		private readonly int maxSize;
		private readonly TimeSpan timeout;
		private readonly TimeSpan purgeInterval;
		private readonly IEntityReader reader;
		private readonly ICachePerformance performance;
		private readonly ICacheStorage storage;
		private readonly bool validateTimestamps;
		private DateTime lastPurge = DateTime.UtcNow;

		public EntityCache(long userID, int maxSize, int timeoutMinutes, int purgeIntervalMinutes, IEntityReader reader,
			ICachePerformance performance, ICacheStorage storage, bool validateTimestamps)
		{
			if (reader == null)
			{
				throw new ArgumentNullException("reader");
			}
			this.userID = userID;
			this.maxSize = maxSize;
			// A negative timeout becomes 0, and then every read misses. The purge interval is at
			// least one minute. A maxSize of 0 or less sets no size limit.
			this.timeout = TimeSpan.FromMinutes(Math.Max(timeoutMinutes, 0));
			this.purgeInterval = TimeSpan.FromMinutes(Math.Max(purgeIntervalMinutes, 1));
			this.reader = reader;
			this.performance = performance;
			this.storage = storage ?? new NullCacheStorage();
			this.validateTimestamps = validateTimestamps;
		}

		public ITransactionManager TransactionManager { get; set; }

		public int Count
		{
			get
			{
				lock (syncRoot)
				{
					return items.Count;
				}
			}
		}

		/// <summary>The entities of ids, merged in one data set; those not cached (or timed out) are read.</summary>
		public TDataSet GetEntities(long[] ids)
		{
			TDataSet result = new TDataSet();
			result.EnforceConstraints = false;
			if (ids == null || ids.Length == 0)
			{
				return result;
			}
			List<long> missing = new List<long>();
			Dictionary<long, TDataSet> cached = new Dictionary<long, TDataSet>();
			DateTime now = DateTime.UtcNow;
			lock (syncRoot)
			{
				// Duplicate IDs are looked up and counted once.
				foreach (long id in ids.Distinct())
				{
					Measure(p => p.IncRequests());
					Item item;
					if (items.TryGetValue(id, out item) && now - item.Read < timeout)
					{
						item.LastUsed = now;
						cached.Add(id, item.Data);
						Measure(p => p.IncHit());
					}
					else
					{
						missing.Add(id);
						Measure(p => p.IncMiss());
					}
				}
			}
			// The reader is called outside the lock. The entries taken are copied into check under
			// it.
			if (validateTimestamps && cached.Count > 0)
			{
				TDataSet check = new TDataSet { EnforceConstraints = false };
				Dictionary<long, string> stale = new Dictionary<long, string>();
				lock (syncRoot)
				{
					foreach (KeyValuePair<long, TDataSet> entry in cached)
					{
						check.Merge(entry.Value);
						// The stamp is the first row's TStamp of the first table. Without one it
						// is null, which never equals Convert.ToString of the row read back, so
						// such an entity is always read again.
						stale[entry.Key] = Stamp(entry.Value);
					}
				}
				// ValidateTimeStamps answers the entities that still exist, with their stamps: those and only those whose stamp is
				// the cached one's stay; the others were changed or deleted
				EntityIDDataSet current = reader.ValidateTimeStamps(cached.Keys.ToArray(), check);
				// A null answer leaves every cached entity stale.
				foreach (DataRow row in current == null ? new DataRow[0] : current.IDS.Select())
				{
					long id = Convert.ToInt64(row["EntityID"]);
					if (stale.ContainsKey(id) && stale[id] == Convert.ToString(row["TStamp"]))
					{
						stale.Remove(id);
					}
				}
				foreach (long id in stale.Keys)
				{
					cached.Remove(id);
					missing.Add(id);
					storage.Remove(id);
					Measure(p => p.IncInvalid());
				}
			}
			lock (syncRoot)
			{
				foreach (TDataSet data in cached.Values)
				{
					result.Merge(data);
				}
			}
			if (missing.Count > 0)
			{
				TDataSet fromStorage = new TDataSet();
				// Entities found in storage are merged but not put in memory. Only the IDs Load
				// returns are read, one at a time, and saved to both.
				long[] toRead = storage.Load(missing.ToArray(), fromStorage);
				result.Merge(fromStorage);
				if (toRead.Length > 0)
				{
					foreach (long id in toRead)
					{
						TDataSet data = new TDataSet();
						reader.GetEntities(userID, new[] { id }, data);
						Put(id, data);
						storage.Save(id, data);
						result.Merge(data);
					}
				}
			}
			return result;
		}

		public void Remove(params long[] entityIDs)
		{
			if (entityIDs == null)
			{
				return;
			}
			lock (syncRoot)
			{
				foreach (long id in entityIDs)
				{
					items.Remove(id);
					storage.Remove(id);
				}
				Measure(p => p.SetCount(items.Count));
			}
		}

		public void Clear()
		{
			lock (syncRoot)
			{
				items.Clear();
				storage.Clear();
				Measure(p => p.SetCount(0));
			}
		}

		private void Put(long id, TDataSet data)
		{
			DateTime now = DateTime.UtcNow;
			lock (syncRoot)
			{
				items[id] = new Item { Data = data, Read = now, LastUsed = now };
				// Adding this entry may exceed maxSize, which forces a purge before the interval
				// is up.
				if (now - lastPurge > purgeInterval || (maxSize > 0 && items.Count > maxSize))
				{
					Purge(now);
				}
				Measure(p => p.SetCount(items.Count));
			}
			ITransactionManager manager = TransactionManager;
			// Reported outside the lock, so the manager may call back into this cache.
			if (manager != null && manager.InTransaction)
			{
				manager.EntityCached(this, id);
			}
		}

		private void Purge(DateTime now)
		{
			lastPurge = now;
			// Timed-out entries go first. Then the least recently used go until maxSize is met:
			// with maxSize 100 and 103 left, 3 are removed.
			foreach (long id in items.Where(kv => now - kv.Value.Read >= timeout).Select(kv => kv.Key).ToList())
			{
				items.Remove(id);
			}
			if (maxSize > 0 && items.Count > maxSize)
			{
				foreach (long id in items.OrderBy(kv => kv.Value.LastUsed).Take(items.Count - maxSize).Select(kv => kv.Key).ToList())
				{
					items.Remove(id);
				}
			}
			Measure(p => p.IncCompactCount());
		}

		private void Measure(Action<ICachePerformance> count)
		{
			if (performance != null)
			{
				try
				{
					count(performance);
				}
				catch (Exception)
				{
					// counters are optional (not installed on every machine)
				}
			}
		}

		private static string Stamp(DataSet data)
		{
			DataTable table = data.Tables.Count > 0 ? data.Tables[0] : null;
			return table != null && table.Rows.Count > 0 && table.Columns.Contains("TStamp") ? Convert.ToString(table.Rows[0]["TStamp"]) : null;
		}
	}
}
