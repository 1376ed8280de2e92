using System.Collections.Generic;
using System.Linq;
using SelraNia.Common.Logging;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Shared.Web.Common.Entities;

namespace SelraNia.Server.Calculations.Utilities
{
	/// <summary>
	/// Loads items by their IDs through a caller-held cache: items already in the cache are not read again.
	/// </summary>
	public static class ItemCacheHelper
	{
		// The system user (1) sees every item; the callers have already filtered the IDs by the user's view.
		private const long SystemUserID = 1;

		public static List<Item> GetItems(List<long> docIDs, ref Dictionary<long, Item> itemsCache)
		{
			if (itemsCache == null)
			{
				itemsCache = new Dictionary<long, Item>();
			}
			List<Item> result = new List<Item>();
			if (docIDs == null || docIDs.Count == 0)
			{
				return result;
			}

			Dictionary<long, Item> cache = itemsCache;
			List<long> missingIDs = docIDs.Distinct().Where(id => !cache.ContainsKey(id)).ToList();
			if (missingIDs.Count > 0)
			{
				Log.GetLog().DebugFormat("ItemCacheHelper.GetItems: loading {0} items not in cache", missingIDs.Count);
				PrincipalItem systemPrincipal = DashboardModal.Modal.GetPrincipal(SystemUserID, false, false);
				List<Item> loaded = WebModal.Modal.GetItems(systemPrincipal, SystemUserID, missingIDs, false, -1, true);
				if (loaded != null)
				{
					foreach (Item item in loaded)
					{
						if (item != null)
						{
							cache[item.DocID] = item;
						}
					}
				}
			}

			foreach (long docID in docIDs)
			{
				Item item;
				if (cache.TryGetValue(docID, out item))
				{
					result.Add(item);
				}
			}
			return result;
		}
	}
}
