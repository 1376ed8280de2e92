using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using SelraNia.Common.AccessControl;
using SelraNia.Common.Utilities;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Server.Logic.AccessControl;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Templates;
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
			// GetOperations is a non-public delegate type nested in AccessControlCache, and the
			// lambda's method is bound to it.
			Delegate callback = Delegate.CreateDelegate(cacheType.GetNestedType("GetOperations", BindingFlags.NonPublic), read.Target, read.Method);
			// With room for two users, reading 1, 2, 1, 3 reads 1 and 2 and then serves 1 from the
			// cache. It drops 2 to make room for 3, because 1 was read more recently.
			CacheSizeTimeout<long, OperationCode> cache = (CacheSizeTimeout<long, OperationCode>)Activator.CreateInstance(cacheType, callback, 5, 2);

			foreach (long userID in new long[] { 1, 2, 1, 3 })
			{
				Assert.Equal((OperationCode)userID, cache.GetValue(userID));
				// The reads are 5 ms apart, so their times order the users.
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

			// Only the entry saved under the plain DocID goes, and the "LightItem_" one is kept.
			EntityBaseCache<Item>.RemoveItems(docID);

			Assert.Null(EntityBaseCache<Item>.GetItem(docID));
			Assert.Equal(docID, EntityBaseCache<Item>.GetItem("LightItem_" + docID).DocID);
			EntityBaseCache<Item>.RemoveItem("LightItem_" + docID);
		}

		// GetTemplate serves the cached template (its TStamp unchanged) to a user with his right on it as his own copy with that
		// right: the cached template keeps the right it was read with, which the next user's call would otherwise change.
		[Fact]
		public void CachedTemplate_IsServedWithTheUsersRight_AsACopy()
		{
			FullTemplate cached = new FullTemplate { TemplateID = 10, AccessRight = 2, TemplateRights = { new TemplateRight { PrincipalID = DashboardCall.UserID, AccessRight = 1 } } };
			EntityBaseCache<FullTemplate>.SaveItem(10L, cached);
			FullTemplate template = null;
			try
			{
				new DashboardCall().Run(context => template = TemplateModal.Modal.GetTemplate(DashboardCall.UserID, 10), "", "ItemsCachingTime", "720");
			}
			finally
			{
				EntityBaseCache<FullTemplate>.RemoveItem(10L);
			}

			Assert.Equal(1, template.AccessRight);
			// The cached template still holds 2, while the user's copy has his own right, 1.
			Assert.Equal(2, cached.AccessRight);
		}

		// GetSubItems (the database counting one child) reads an item's sub items from GetItemInner, which serves the cached item,
		// its TStamp and its sub item's unchanged, with them (template 10 with the user's right on it and the system's templates as TemplateModal caches them).
		[Fact]
		public void GetSubItems_ServesTheCachedItemsSubItems()
		{
			Item order = new Item(10) { DocID = 300, ItemUserInfo = new List<ItemUserInfo> { new ItemUserInfo { PrincipalID = DashboardCall.UserID } } };
			order.SubItems.Add(new Item(10) { DocID = 301, ItemUserInfo = order.ItemUserInfo });
			EntityBaseCache<Item>.SaveItem(300L, order);
			EntityBaseCache<TemplatesFields>.SaveItem("1_-1_-1", new TemplatesFields());
			EntityBaseCache<FullTemplate>.SaveItem(10L, new FullTemplate { TemplateRights = { new TemplateRight { PrincipalID = DashboardCall.UserID } } });
			DashboardCall call = new DashboardCall();
			// The database counts one child, the one sub item cached with the order.
			call.Db.Answer(FakeDb.Rows("Count", new object[] { 1 }));
			List<Item> subItems = null;
			try
			{
				call.Run(context => subItems = WebModal.Modal.GetSubItems(DashboardCall.UserID, new Item { DocID = 300 }), "", "ItemsCachingTime", "720", "UseDateTime", "False", "GroupFieldID", "-1");
			}
			finally
			{
				EntityBaseCache<Item>.RemoveItem(300L);
				EntityBaseCache<TemplatesFields>.RemoveItem("1_-1_-1");
				EntityBaseCache<FullTemplate>.RemoveItem(10L);
			}

			Assert.Equal(301, Assert.Single(subItems).DocID);
		}
	}
}
