/*
 * Static access to Report entities. Each method hands its ID, ID array or EntityIDDataSet, with
 * the refresh flag, to the one shared Wrapper, whose factory wraps each ReportDBDataSet in a new
 * Report.
 */
using System.Collections.Generic;
using SelraNia.Common.DataSets;

namespace SelraNia.Common.Entities
{
	/// <summary>The Report entities, read through the entity reader and cached.</summary>
	public static class ReportCache
	{
		public static readonly EntityCacheWrapper<ReportDBDataSet, Report> Wrapper = new EntityCacheWrapper<ReportDBDataSet, Report>(typeof(ReportCache), d => new Report(d));

		public static Report GetReport(long id, bool refresh = false)
		{
			return Wrapper.Get(id, refresh);
		}

		public static List<Report> GetReports(long[] ids, bool refresh = false)
		{
			return Wrapper.Get(ids, refresh);
		}

		public static List<Report> GetReports(EntityIDDataSet ids, bool refresh = false)
		{
			return Wrapper.Get(ids, refresh);
		}
	}
}
