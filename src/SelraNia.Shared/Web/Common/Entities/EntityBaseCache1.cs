using System;
using System.Collections.Generic;
using System.Runtime.Caching;

namespace SelraNia.Shared.Web.Common.Entities
{
	// The server's in-memory cache of web entities of type T, by key (an id, a login name, a composed string, ...):
	// single items (SaveItem / GetItem / RemoveItem) and lists (SaveItems / GetItems / RemoveItems) under one key space, each kept for
	// the minutes given (absolute, or sliding when asked), DefaultMinutes when none are given.
	public static class EntityBaseCache<T>
	{
		public const int DefaultMinutes = 60;

		private static readonly string prefix = typeof(T).FullName + "|";
		private static MemoryCache cache = new MemoryCache("EntityBaseCache_" + typeof(T).FullName);

		public static T GetItem(object key)
		{
			object value = cache.Get(Key(key));
			return value is T ? (T)value : default(T);
		}

		public static void SaveItem(object key, T item)
		{
			SaveItem(key, item, DefaultMinutes, false);
		}

		public static void SaveItem(object key, T item, int minutes)
		{
			SaveItem(key, item, minutes, false);
		}

		public static void SaveItem(object key, T item, int minutes, bool sliding)
		{
			Save(Key(key), item, minutes, sliding);
		}

		public static void RemoveItem(object key)
		{
			cache.Remove(Key(key));
		}

		public static List<T> GetItems(object key)
		{
			return cache.Get(Key(key)) as List<T>;
		}

		public static void SaveItems(object key, List<T> items)
		{
			SaveItems(key, items, DefaultMinutes, false);
		}

		public static void SaveItems(object key, List<T> items, int minutes)
		{
			SaveItems(key, items, minutes, false);
		}

		public static void SaveItems(object key, List<T> items, int minutes, bool sliding)
		{
			Save(Key(key), items, minutes, sliding);
		}

		public static void RemoveItems(object key)
		{
			cache.Remove(Key(key));
		}

		// Empties the cache of this type.
		public static void Reset()
		{
			MemoryCache old = cache;
			cache = new MemoryCache("EntityBaseCache_" + typeof(T).FullName);
			old.Dispose();
		}

		private static void Save(string key, object value, int minutes, bool sliding)
		{
			if (value == null)
			{
				cache.Remove(key);
				return;
			}
			if (minutes <= 0)
			{
				minutes = DefaultMinutes;
			}
			CacheItemPolicy policy = new CacheItemPolicy();
			if (sliding)
			{
				policy.SlidingExpiration = TimeSpan.FromMinutes(minutes);
			}
			else
			{
				policy.AbsoluteExpiration = DateTimeOffset.Now.AddMinutes(minutes);
			}
			cache.Set(key, value, policy);
		}

		// One key space for items and lists: the callers drop a saved item with RemoveItems as well as RemoveItem.
		// A string key is kept apart from a number (login "1234" and principal 1234); all integer types share their keys.
		private static string Key(object key)
		{
			return prefix + (key is string ? "\"" : "") + Convert.ToString(key, System.Globalization.CultureInfo.InvariantCulture);
		}
	}
}
