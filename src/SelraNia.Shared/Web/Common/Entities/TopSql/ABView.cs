/*
 * Maps an ABViews row keyed by ViewID, which the database generates on insert. Its flags and
 * creation fields are nullable, except IsSolutionsOnly.
 */
using System;
using System.Collections.Generic;
using NPoco;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	[TableName("ABViews")]
	[PrimaryKey("ViewID")]
	public class ABView
	{
		public bool? Active { get; set; }
		/// <summary>
		/// Held as one string, which this class does not split.
		/// </summary>
		public string Columns { get; set; }
		public int? CopyItemsType { get; set; }
		public long? CreatedBy { get; set; }
		public DateTime? CreatedOn { get; set; }
		public bool? IsCopyItems { get; set; }
		public bool? IsPublic { get; set; }
		public bool IsSolutionsOnly { get; set; }
		public string Lang { get; set; }
		public string Name { get; set; }
		public long ViewID { get; set; }
		// the view's Query column (INSERT INTO ABViews (…, Query, …) with _Query, SolutionsLogic)
		[Column("Query")]
		public string _Query { get; set; }
	}
}
