/*
 * Maps ABPrincipalMonitor rows, one per PrincipalID, which the caller supplies; status and start
 * time may both be null.
 */
using System;
using System.Collections.Generic;
using NPoco;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	[TableName("ABPrincipalMonitor")]
	[PrimaryKey("PrincipalID", AutoIncrement = false)]
	public class ABPrincipalMonitor
	{
		public DateTime? CurrentStartTime { get; set; }
		public int? CurrentStatus { get; set; }
		public long PrincipalID { get; set; }
	}
}
