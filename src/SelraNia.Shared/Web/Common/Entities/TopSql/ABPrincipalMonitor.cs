using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	public class ABPrincipalMonitor
	{
		public DateTime? CurrentStartTime { get; set; }
		public int? CurrentStatus { get; set; }
		public long PrincipalID { get; set; }
	}
}
