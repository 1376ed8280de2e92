using System;
using System.Collections.Generic;
using System.Linq;

namespace SelraNia.Common.Utilities
{
	/// <summary>
	/// A cache of at most a given number of values, each kept for a given number of minutes.
	/// GetValue reads a missing or timed-out value through GetValueOfKey; when full, the least recently read values go.
	/// </summary>
	public abstract class CacheSizeTimeout<TKey, TValue>
	{
		protected readonly object syncRoot = new object();
		protected readonly Dictionary<TKey, CacheEntry<TValue>> cache = new Dictionary<TKey, CacheEntry<TValue>>();
		private readonly TimeSpan timeout;
		private readonly int size;

		/// <param name="timeoutMinutes">minutes a value stays valid (0 or less: for ever)</param>
		/// <param name="size">most values kept (0 or less: no limit)</param>
		protected CacheSizeTimeout(int timeoutMinutes, int size)
		{
			this.timeout = timeoutMinutes > 0 ? TimeSpan.FromMinutes(timeoutMinutes) : TimeSpan.MaxValue;
			this.size = size;
		}

		public int Count
		{
			get
			{
				lock (syncRoot)
				{
					return cache.Count;
				}
			}
		}

		/// <summary>Reads the value of a key that is not cached (or no longer valid).</summary>
		protected abstract TValue GetValueOfKey(TKey key);

		public TValue GetValue(TKey key)
		{
			CacheEntry<TValue> entry;
			lock (syncRoot)
			{
				if (cache.TryGetValue(key, out entry) && IsValid(entry))
				{
					entry.LastAccess = DateTime.UtcNow;
					return entry.Value;
				}
			}
			TValue value = GetValueOfKey(key);
			SetCacheValue(key, value);
			return value;
		}

		/// <summary>True when key holds a valid value.</summary>
		public bool ContainsKey(TKey key)
		{
			lock (syncRoot)
			{
				CacheEntry<TValue> entry;
				return cache.TryGetValue(key, out entry) && IsValid(entry);
			}
		}

		public bool Remove(TKey key)
		{
			lock (syncRoot)
			{
				return cache.Remove(key);
			}
		}

		public void Clear()
		{
			lock (syncRoot)
			{
				cache.Clear();
			}
		}

		protected void SetCacheValue(TKey key, TValue value)
		{
			lock (syncRoot)
			{
				cache[key] = new CacheEntry<TValue>(value);
				Compact();
			}
		}

		protected bool IsValid(CacheEntry<TValue> entry)
		{
			return entry != null && (timeout == TimeSpan.MaxValue || DateTime.UtcNow - entry.Created < timeout);
		}

		private void Compact()
		{
			if (size <= 0 || cache.Count <= size)
			{
				return;
			}
			foreach (TKey stale in cache.Where(kv => !IsValid(kv.Value)).Select(kv => kv.Key).ToList())
			{
				cache.Remove(stale);
			}
			int excess = cache.Count - size;
			if (excess > 0)
			{
				foreach (TKey old in cache.OrderBy(kv => kv.Value.LastAccess).Take(excess).Select(kv => kv.Key).ToList())
				{
					cache.Remove(old);
				}
			}
		}
	}
}
