/*
 * Maps an ABStages row for NPoco, keyed by StageID, which the database generates and NPoco writes
 * back after an insert; the stage carries its SolutionID and a SortOrder.
 */
using System;
using System.Collections.Generic;
using NPoco;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	[TableName("ABStages")]
	[PrimaryKey("StageID")]
	public class ABStage
	{
		public long CreatedBy { get; set; }
		public DateTime CreatedOn { get; set; }
		public string Dashboard { get; set; }
		public string Description { get; set; }
		public int Display { get; set; }
		public bool IsDefault { get; set; }
		public string Lang { get; set; }
		public string Name { get; set; }
		public long SolutionID { get; set; }
		public int SortOrder { get; set; }
		public long StageID { get; set; }
	}
}
