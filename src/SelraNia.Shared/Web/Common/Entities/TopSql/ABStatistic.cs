/*
 * Maps an ABStatistics row keyed by a generated StatisticID; a statistic draws on the view in
 * ViewID, with its axis, series and sort columns named as strings.
 */
using System;
using System.Collections.Generic;
using NPoco;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	[TableName("ABStatistics")]
	[PrimaryKey("StatisticID")]
	public class ABStatistic
	{
		public bool? Active { get; set; }
		public string AxisXField { get; set; }
		public string AxisYField { get; set; }
		public string Colors { get; set; }
		public long CreatedBy { get; set; }
		public DateTime CreatedOn { get; set; }
		public bool IsDefaultColors { get; set; }
		public bool IsPublic { get; set; }
		public bool IsSolutionsOnly { get; set; }
		public string Lang { get; set; }
		public string Name { get; set; }
		public string Properties { get; set; }
		/// <summary>
		/// May hold the TopSqlConstants.SERIES_FIELD_VIEW_PREFIX form, which series by views rather
		/// than by a field.
		/// </summary>
		public string SeriesField { get; set; }
		public bool ShowLabels { get; set; }
		public bool ShowTotalColumn { get; set; }
		public string Sort { get; set; }
		public long StatisticID { get; set; }
		public int StatisticType { get; set; }
		public long ViewID { get; set; }
	}
}
