/*
 * Maps ABStageStatistics rows linking a StageID to a StatisticID, keyed by that pair; IsDefault
 * may be null.
 */
using System;
using System.Collections.Generic;
using NPoco;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	[TableName("ABStageStatistics")]
	[PrimaryKey("StageID,StatisticID", AutoIncrement = false)]
	public class ABStageStatistic
	{
		public bool? IsDefault { get; set; }
		public long StageID { get; set; }
		public long StatisticID { get; set; }
	}
}
