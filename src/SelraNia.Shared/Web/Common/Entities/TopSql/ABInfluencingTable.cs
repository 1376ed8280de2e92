/*
 * NPoco mapping of ABInfluencingTables: a named table keyed by the generated InfluencingTableID.
 */
using System;
using System.Collections.Generic;
using NPoco;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	[TableName("ABInfluencingTables")]
	[PrimaryKey("InfluencingTableID")]
	public class ABInfluencingTable
	{
		public long InfluencingTableID { get; set; }
		public string Name { get; set; }
	}
}
