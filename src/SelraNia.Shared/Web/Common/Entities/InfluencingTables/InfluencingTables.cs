using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.InfluencingTables
{
	public class InfluencingTables
	{
		public List<object> Tables { get; set; }
		public List<SelraNia.Common.Entities.IDValue> TablesColumns { get; set; }
	}
}
