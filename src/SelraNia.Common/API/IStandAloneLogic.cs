/*
 * Declares the activity calls that IDocLogic and its extensions inherit. These are batch updates,
 * adding one activity with a params argument list, and fetching activities by ID data set or ID
 * array.
 */
using System.Collections.Generic;
using SelraNia.Common.DataSets;
using SelraNia.Common.Entities;
using SelraNia.Common.Types;

namespace SelraNia.Common.API
{
	public interface IStandAloneLogic
	{
		List<Activity> ActivityBatchUpdate(ActivityBatchItem[] batch);
		Activity AddDocActivity(long entityID, ActivityTypeEnum activityType, string description, string richDescription, params object[] parameters);
		List<Activity> GetActivities(EntityIDDataSet ds);
		List<Activity> GetActivities(long[] activityIDs);
	}
}
