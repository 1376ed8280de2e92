/*
 * Plain record of a distribution queue entry's data and optional update time.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	public class ABDistributionQueue
	{
		public string Data { get; set; }
		public DateTime? UpdateTime { get; set; }
	}
}
