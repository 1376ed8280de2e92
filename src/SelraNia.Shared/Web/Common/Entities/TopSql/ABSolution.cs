/*
 * Maps an ABSolutions row keyed by SolutionID, which the database generates on insert.
 */
using System;
using System.Collections.Generic;
using NPoco;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	[TableName("ABSolutions")]
	[PrimaryKey("SolutionID")]
	public class ABSolution
	{
		/// <summary>
		/// Nullable, so a NULL column reads as null, which is distinct from false.
		/// </summary>
		public bool? Active { get; set; }
		public long CreatedBy { get; set; }
		public DateTime CreatedOn { get; set; }
		public string Description { get; set; }
		public string Icon { get; set; }
		public string Lang { get; set; }
		public string Name { get; set; }
		public long SolutionID { get; set; }
	}
}
