using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	public class ABInfluencingTable
	{
		public long InfluencingTableID { get; set; }
		public string Name { get; set; }
	}
}
