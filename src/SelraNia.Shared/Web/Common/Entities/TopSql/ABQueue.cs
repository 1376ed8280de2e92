/*
 * Maps an ABQueue row keyed by QueueID, which the database generates on insert.
 */
using System;
using System.Collections.Generic;
using NPoco;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	[TableName("ABQueue")]
	[PrimaryKey("QueueID")]
	public class ABQueue
	{
		public long CreatedBy { get; set; }
		public long CreatedByDelegate { get; set; }
		public DateTime? CreatedOn { get; set; }
		public string Info { get; set; }
		/// <summary>
		/// Unlike CreatedOn, ModifiedOn is not nullable here, so it is always a plain DateTime
		/// value.
		/// </summary>
		public DateTime ModifiedOn { get; set; }
		public long QueueID { get; set; }
		public int Status { get; set; }
		public int Type { get; set; }
	}
}
