/*
 * Pairs a list of ABInfluencingTable rows with TablesColumns, a list of IDValue entries.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.InfluencingTables
{
	public class InfluencingTables
	{
		public List<TopSql.ABInfluencingTable> Tables { get; set; }
		public List<SelraNia.Common.Entities.IDValue> TablesColumns { get; set; }
	}
}
