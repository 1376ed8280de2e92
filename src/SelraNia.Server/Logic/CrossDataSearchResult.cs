/*
 * Keeps lists of item IDs keyed by a user ID and search ID pair in one shared instance.
 * AddSearchResult stores or merges lists, and ContainsItem finds which of a user's valid searches
 * hold a given item.
 */
using SelraNia.Common.Utilities;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace SelraNia.Server.Logic
{
	class CrossDataSearchResult : CacheSizeTimeout<KeyValuePair<long, long>, List<long>>
	{
		private CrossDataSearchResult() : base(5, 1000) { }
		
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private static CrossDataSearchResult instance = new CrossDataSearchResult();

		public static CrossDataSearchResult Instance
		{
			[DebuggerNonUserCode]
			get { return instance; }
		}

		public void AddSearchResult(long userID, long searchID, List<long> result)
		{
			KeyValuePair<long, long> key = new KeyValuePair<long, long>(userID, searchID);
			bool added = false;

			// Search ID -1 accumulates: new IDs are appended to a still-valid list without
			// duplicates, e.g. stored {1,2} plus {2,3} gives {1,2,3}. The first check is unlocked,
			// so it is repeated under the lock.
			if (searchID == -1 && cache.ContainsKey(key))
			{
				lock (syncRoot)
				{
					if (cache.ContainsKey(key))
					{
						CacheEntry<List<long>> item = cache[key];
						if (IsValid(item))
						{
							foreach (long itemID in result)
								if (!item.Value.Contains(itemID))
									item.Value.Add(itemID);
							added = true;
						}
					}
				}
			}

			// Any other search ID, or a missing or invalid entry, replaces the stored list.
			if (!added)
				SetCacheValue(new KeyValuePair<long, long>(userID, searchID), result);
		}

		public bool ContainsItem(long userID, long itemID, out List<long> searchIDs)
		{
			bool result = false;
			searchIDs = new List<long>();

			lock (syncRoot)
			{
				foreach (KeyValuePair<long, long> key in cache.Keys)
				{
					if (key.Key == userID && IsValid(cache[key]))
					{
						searchIDs.Add(key.Value);
						// Stops at the first list holding the item, so searchIDs then ends with
						// the matching search; with no match it holds every valid search of the
						// user.
						if (result = cache[key].Value.Contains(itemID))
							break;
					}
				}
			}

			return result;
		}

		protected override List<long> GetValueOfKey(KeyValuePair<long, long> key)
		{
			// Entries come only from AddSearchResult; computing a value for a key always throws.
			throw new InvalidOperationException();
		}
	}
}
