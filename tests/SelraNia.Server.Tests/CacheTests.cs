using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using SelraNia.Common.AccessControl;
using SelraNia.Common.Utilities;
using SelraNia.Server.Logic.AccessControl;
using SelraNia.Shared.Web.Common.Entities;
using Xunit;

namespace SelraNia.Server.Tests
{
	// AccessController keeps each user's rights in an AccessControlCache (its size and timeout from the settings): a user's
	// rights are read once, and a full cache drops the least recently read user.
	public class CacheTests
	{
		[Fact]
		public void RightsAreReadOnce_AndAFullCacheDropsTheLeastRecentlyReadUser()
		{
			List<long> reads = new List<long>();
			Func<long, OperationCode> read = userID => { reads.Add(userID); return (OperationCode)userID; };
			Type cacheType = typeof(AccessController).Assembly.GetType("SelraNia.Server.Logic.AccessControl.AccessControlCache");
			Delegate callback = Delegate.CreateDelegate(cacheType.GetNestedType("GetOperations", BindingFlags.NonPublic), read.Target, read.Method);
			CacheSizeTimeout<long, OperationCode> cache = (CacheSizeTimeout<long, OperationCode>)Activator.CreateInstance(cacheType, callback, 5, 2);

			foreach (long userID in new long[] { 1, 2, 1, 3 })
			{
				Assert.Equal((OperationCode)userID, cache.GetValue(userID));
				Thread.Sleep(5);
			}

			Assert.Equal(new long[] { 1, 2, 3 }, reads);
			Assert.True(cache.ContainsKey(1));
			Assert.False(cache.ContainsKey(2));
		}

		// GetItem serves an item from EntityBaseCache<Item> (WebModal: saved under its DocID); a change to the item (attachment
		// permissions, ServerWebModal.4) drops it with RemoveItems, and the item's other entries stay.
		[Fact]
		public void RemoveItems_DropsTheItemSavedUnderItsID_OnlyThat()
		{
			long docID = 4711;
			EntityBaseCache<Item>.SaveItem(docID, new Item { DocID = docID });
			EntityBaseCache<Item>.SaveItem("LightItem_" + docID, new Item { DocID = docID });

			EntityBaseCache<Item>.RemoveItems(docID);

			Assert.Null(EntityBaseCache<Item>.GetItem(docID));
			Assert.Equal(docID, EntityBaseCache<Item>.GetItem("LightItem_" + docID).DocID);
			EntityBaseCache<Item>.RemoveItem("LightItem_" + docID);
		}
	}
}
