/*
 * Connects the cache layer's transaction hooks to the calling thread's ConnectionContext, taking
 * the context in a using block so each reference is released.
 */
using SelraNia.Common.Cache;

namespace SelraNia.Server.Data
{
	public class CacheTransactionManager : SelraNia.Common.Cache.ITransactionManager
	{
		public void EntityCached(IEntityCache cache, long entityID)
		{
			using(ConnectionContext context = ConnectionContext.Current)
			{
				context.MarkEntityCached(cache, entityID);
			}
		}

		public bool InTransaction
		{
			get
			{
				using(ConnectionContext context = ConnectionContext.Current)
				{
					return context.InTransaction;
				}
			}
		}
	}
}
