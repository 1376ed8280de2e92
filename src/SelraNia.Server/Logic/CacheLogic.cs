/*
 * Builds the per-user entity cache for a requested cache type. CreateCache matches the type
 * against a fixed chain of ten cache types and reads that cache's size setting from the server
 * settings section. It then constructs an EntityCache over the matching data set type with the
 * shared timeout, the fixed purge interval, a fresh EntityReader, a named performance counter and
 * a NullCacheStorage. Every cache it returns gets the single static transaction manager before it
 * leaves the method, and an unmatched type raises NotSupportedException.
 */
using System;
using System.Diagnostics;
using SelraNia.Common.API;
using SelraNia.Common.Cache;
using SelraNia.Common.Config;
using SelraNia.Common.DataSets;
using SelraNia.Common.Entities;
using SelraNia.Common.Types;
using SelraNia.Common.LocalDatabase;
using SelraNia.Server.Data;

namespace
SelraNia.Server.Logic
{
	public class CacheLogic : ICacheLogic
	{
		/// <summary>
		/// Passed as the purge interval to every cache built here; unlike the size and timeout, it
		/// is not read from settings.
		/// </summary>
		private const int CachePurgeInterval = 10;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private static readonly ITransactionManager transactionManager = new CacheTransactionManager();

		#region ICacheFactory Members

		/// <summary>
		/// Settings are read on every call, so a changed size or timeout applies to caches created
		/// after the change.
		/// </summary>
		public IEntityCache CreateCache(long userID, Type type)
		{
			int maxSize;
			//Client side handles the full Cache Purge of timed out cache so this is not necessary as often
			int interval = GlobalSettings.ServerSettings["SelraNia.Server"].AsInt("DefaultCacheTimeout",5);
			IEntityCache result;

			// Types are compared with ==, so only these exact types match; a derived cache type
			// falls through to the NotSupportedException branch.
			if (type == typeof(PrincipalCache))
			{
				// Each size lookup passes 1000 as its default. For example, without a
				// PrincipalCacheSize key this cache is built with maxSize 1000, the shared
				// interval and a purge interval of 10.
				maxSize = GlobalSettings.ServerSettings["SelraNia.Server"].AsInt("PrincipalCacheSize", 1000);
				result = new EntityCache<PrincipalDataSet>(userID, maxSize, interval, CachePurgeInterval, new EntityReader(),
						new CachePerformance("Principal Cache"),
						new NullCacheStorage(), true);
			}
			else if (type == typeof(DocCache))
			{
				maxSize = GlobalSettings.ServerSettings["SelraNia.Server"].AsInt("DocCacheSize", 1000);
				result = new EntityCache<DocDataSet>(userID, maxSize, interval, CachePurgeInterval, new EntityReader(),
					new CachePerformance("Document Cache"),
						new NullCacheStorage(), true);
			}
			else if (type == typeof(ActivityCache))
			{
				maxSize = GlobalSettings.ServerSettings["SelraNia.Server"].AsInt("ActivityCacheSize", 1000);
				result = new EntityCache<ActivityDataSet>(userID, maxSize, interval, CachePurgeInterval, new EntityReader(),
					new CachePerformance("Activity Cache"),
						new NullCacheStorage(), true);
			}
			else if (type == typeof(AttachmentCache))
			{
				maxSize = GlobalSettings.ServerSettings["SelraNia.Server"].AsInt("AttachmentCacheSize", 1000);
				result = new EntityCache<AttachmentDataSet>(userID, maxSize, interval, CachePurgeInterval, new EntityReader(),
					new CachePerformance("Attachment Cache"),
						new NullCacheStorage(), true);
			}
			else if (type == typeof(FolderCache))
			{
				maxSize = GlobalSettings.ServerSettings["SelraNia.Server"].AsInt("FolderCacheSize", 1000);
				result = new EntityCache<FolderDataSet>(userID, maxSize, interval, CachePurgeInterval, new EntityReader(),
					new CachePerformance("Folder Cache"),
						new NullCacheStorage(), true);
			}
			else if (type == typeof(TemplateCache))
			{
				maxSize = GlobalSettings.ServerSettings["SelraNia.Server"].AsInt("TemplateCacheSize", 1000);
				result = new EntityCache<TemplateDataSet>(userID, maxSize, interval, CachePurgeInterval,
						new EntityReader(),
						new CachePerformance("Template Cache"), new NullCacheStorage(), true);
			}
			else if (type == typeof(FieldCache))
			{
				maxSize = GlobalSettings.ServerSettings["SelraNia.Server"].AsInt("FieldCacheSize", 1000);
				result = new EntityCache<FieldDataSet>(userID, maxSize, interval, CachePurgeInterval, new EntityReader(),
					new CachePerformance("Field Cache"),
						new NullCacheStorage(), true);
			}
			else if (type == typeof(LookupValueCache))
			{
				maxSize = GlobalSettings.ServerSettings["SelraNia.Server"].AsInt("LookupValueCacheSize", 1000);
				result = new EntityCache<LookupValueDataSet>(userID, maxSize, interval, CachePurgeInterval, new EntityReader(),
					new CachePerformance("LookupValue Cache"),
						new NullCacheStorage(), true);
			}
			else if (type == typeof(SearchCache))
			{
				maxSize = GlobalSettings.ServerSettings["SelraNia.Server"].AsInt("SearchCacheSize", 1000);
				result = new EntityCache<SearchDataSet>(userID, maxSize, interval, CachePurgeInterval, new EntityReader(),
					new CachePerformance("Search Cache"),
						new NullCacheStorage(), true);
			}
			else if (type == typeof(ReportCache))
			{
				maxSize = GlobalSettings.ServerSettings["SelraNia.Server"].AsInt("ReportCacheSize", 1000);
				result = new EntityCache<ReportDBDataSet>(userID, maxSize, interval, CachePurgeInterval, new EntityReader(),
					new CachePerformance("Report Cache"),
						new NullCacheStorage(), true);
			}
			else
			{
				// The message embeds the requested type, so the caller's unsupported type shows up
				// in the error text.
				throw new NotSupportedException(string.Format("'{0}' isn't supported.", type));
			}

			// Set after construction rather than passed in, so this one assignment covers every
			// branch above.
			result.TransactionManager = transactionManager;
			return result;
		}

		#endregion
	}
}
