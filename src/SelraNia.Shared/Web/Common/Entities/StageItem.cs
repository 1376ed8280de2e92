/*
 * A stage of a solution: its dashboard, default view and statistic, display mode and sort order,
 * plus lists of views, statistics, meetings and tasks.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities
{
	public class StageItem
	{
		public long CreatedBy { get; set; }
		public DateTime? CreatedOn { get; set; }
		public DashboardItem Dashboard { get; set; }
		/// <summary>
		/// DefaultViewID and DefaultStatisticID are plain ids, while QueryDefaultView holds a
		/// separate query object.
		/// </summary>
		public long DefaultStatisticID { get; set; }
		public long DefaultViewID { get; set; }
		public string Description { get; set; }
		public Enums.DisplayEnum Display { get; set; }
		public bool IsDefault { get; set; }
		public string Lang { get; set; }
		public List<long> Meetings { get; set; }
		public string Name { get; set; }
		public Views.QueryItem QueryDefaultView { get; set; }
		public int SortOrder { get; set; }
		public long StageID { get; set; }
		public List<TopSql.StageViewItem> Statistics { get; set; }
		public List<long> Tasks { get; set; }
		public List<TopSql.StageViewItem> Views { get; set; }
	}
}
