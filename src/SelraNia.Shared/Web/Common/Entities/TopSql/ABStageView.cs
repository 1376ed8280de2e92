/*
 * Maps ABStageViews rows linking a StageID to a ViewID, keyed by that pair; IsDefault may be null.
 */
using System;
using System.Collections.Generic;
using NPoco;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	[TableName("ABStageViews")]
	[PrimaryKey("StageID,ViewID", AutoIncrement = false)]
	public class ABStageView
	{
		public bool? IsDefault { get; set; }
		public long StageID { get; set; }
		public long ViewID { get; set; }
	}
}
