using System;
using System.Collections.Generic;
using System.Data;
using SelraNia.Common.Cache;
using SelraNia.Common.DataSets;
using SelraNia.Common.Types;

namespace SelraNia.Common.Entities
{
	/// <summary>
	/// Reads entities of one kind through the entity cache CacheLogic builds for their cache type (one a type,
	/// in AccountCache): the entity reader, the TStamp check of what it holds, and the transaction manager that drops what a
	/// transaction cached when it ends.
	/// </summary>
	public sealed class EntityCacheWrapper<TData, TEntity> where TData : DataSet, new() where TEntity : Entity
	{
		private readonly Func<TData, TEntity> create;
		private readonly Lazy<EntityCache<TData>> accountCache;

		public EntityCacheWrapper(Type cacheType, Func<TData, TEntity> create)
		{
			this.create = create;
			// The cache is created for account 0. With PublicationOnly, concurrent first uses may
			// each run the factory, but all callers get the one instance that is published. A
			// throwing factory is not cached and runs again on the next use.
			accountCache = new Lazy<EntityCache<TData>>(() => (EntityCache<TData>)new SelraNia.Server.Logic.CacheLogic().CreateCache(0, cacheType), System.Threading.LazyThreadSafetyMode.PublicationOnly);
		}

		public EntityCache<TData> AccountCache
		{
			get { return accountCache.Value; }
		}

		public TEntity Get(long id, bool refresh)
		{
			if (refresh)
				AccountCache.Remove(id);
			TData data = AccountCache.GetEntities(new[] { id });
			// An unknown ID gives null. Only the first table's rows are checked.
			if (data.Tables.Count == 0 || data.Tables[0].Rows.Count == 0)
				return null;
			// Every row becomes Unchanged, so the entity starts with no pending changes and no
			// Deleted rows.
			data.AcceptChanges();
			return create(data);
		}

		public List<TEntity> Get(long[] ids, bool refresh)
		{
			List<TEntity> result = new List<TEntity>();
			if (ids == null)
				return result;
			// IDs with no entity are skipped, so results may be fewer and not aligned with ids.
			// Duplicate IDs give duplicate entities.
			foreach (long id in ids)
			{
				TEntity entity = Get(id, refresh);
				if (entity != null)
					result.Add(entity);
			}
			return result;
		}

		public List<TEntity> Get(EntityIDDataSet ids, bool refresh)
		{
			return Get(Entity.GetEntityIDs(ids), refresh);
		}
	}
}
