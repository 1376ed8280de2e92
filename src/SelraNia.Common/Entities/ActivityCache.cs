/*
 * Gives access to Activity entities through one shared EntityCacheWrapper built for
 * ActivityDataSet. Its factory wraps each data set that is read in a new Activity. The three
 * getters pass a single ID, an ID array or an EntityIDDataSet on to Wrapper.Get, together with the
 * refresh flag.
 */
using System.Collections.Generic;
using SelraNia.Common.DataSets;

namespace SelraNia.Common.Entities
{
	/// <summary>The Activity entities, read through the entity reader and cached.</summary>
	public static class ActivityCache
	{
		public static readonly EntityCacheWrapper<ActivityDataSet, Activity> Wrapper = new EntityCacheWrapper<ActivityDataSet, Activity>(typeof(ActivityCache), d => new Activity(d));

		public static Activity GetActivity(long id, bool refresh = false)
		{
			return Wrapper.Get(id, refresh);
		}

		public static List<Activity> GetActivities(long[] ids, bool refresh = false)
		{
			return Wrapper.Get(ids, refresh);
		}

		public static List<Activity> GetActivities(EntityIDDataSet ids, bool refresh = false)
		{
			return Wrapper.Get(ids, refresh);
		}
	}
}
