using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using SelraNia.Common.Cache;
using SelraNia.Common.DataSets;
using SelraNia.Common.Types;

namespace SelraNia.Common.Entities
{
	/// <summary>The entities a cache holds, by ID, with the time each was read.</summary>
	public sealed class EntityStore<TEntity> where TEntity : Entity
	{
		private readonly ConcurrentDictionary<long, KeyValuePair<DateTime, TEntity>> items = new ConcurrentDictionary<long, KeyValuePair<DateTime, TEntity>>();

		public int Count
		{
			get { return items.Count; }
		}

		public void Clear()
		{
			items.Clear();
		}

		public void Remove(params long[] ids)
		{
			if (ids == null)
				return;
			KeyValuePair<DateTime, TEntity> removed;
			foreach (long id in ids)
				items.TryRemove(id, out removed);
		}

		internal bool TryGet(long id, TimeSpan timeout, out TEntity entity)
		{
			KeyValuePair<DateTime, TEntity> item;
			if (items.TryGetValue(id, out item) && DateTime.UtcNow - item.Key < timeout)
			{
				entity = item.Value;
				return true;
			}
			entity = null;
			return false;
		}

		internal void Put(long id, TEntity entity)
		{
			items[id] = new KeyValuePair<DateTime, TEntity>(DateTime.UtcNow, entity);
		}
	}

	/// <summary>
	/// Reads entities of one kind through the server's entity reader (one cache data set per entity) and keeps them
	/// in AccountCache for the cache timeout (setting SelraNia.Server/DefaultCacheTimeout, minutes, default 5).
	/// </summary>
	public sealed class EntityCacheWrapper<TData, TEntity> where TData : DataSet, new() where TEntity : Entity
	{
		private readonly Func<TData, TEntity> create;
		private readonly EntityStore<TEntity> accountCache = new EntityStore<TEntity>();

		public EntityCacheWrapper(Func<TData, TEntity> create)
		{
			this.create = create;
		}

		public EntityStore<TEntity> AccountCache
		{
			get { return accountCache; }
		}

		private static TimeSpan Timeout
		{
			get
			{
				int minutes = 5;
				try
				{
					minutes = SelraNia.Common.Config.GlobalSettings.ServerSettings["SelraNia.Server"].AsInt("DefaultCacheTimeout", 5);
				}
				catch (Exception)
				{
				}
				return TimeSpan.FromMinutes(minutes);
			}
		}

		public TEntity Get(long id, bool refresh)
		{
			TEntity entity;
			if (!refresh && accountCache.TryGet(id, Timeout, out entity))
				return entity;
			entity = Read(id);
			if (entity == null)
				accountCache.Remove(id);
			else
				accountCache.Put(id, entity);
			return entity;
		}

		public List<TEntity> Get(long[] ids, bool refresh)
		{
			List<TEntity> result = new List<TEntity>();
			if (ids == null)
				return result;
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

		private static readonly Lazy<IEntityReader> reader = new Lazy<IEntityReader>(() => new SelraNia.Server.Data.EntityReader());

		/// <summary>The server's entity reader (SelraNia.Server.Data.EntityReader).</summary>
		private static IEntityReader Reader
		{
			get { return reader.Value; }
		}

		private TEntity Read(long id)
		{
			TData data = new TData();
			CommonSessionInfo session = CommonSessionInfo.GetThreadSession();
			long accountID = session == null ? 0 : session.AccountID;
			Reader.GetEntities(accountID, new[] { id }, data);
			if (data.Tables.Count == 0 || data.Tables[0].Rows.Count == 0)
				return null;
			data.AcceptChanges();
			return create(data);
		}
	}
}
