/*
 * Plain result row with Year and Month plus the Activities, Meetings and Tasks figures, all held
 * as strings.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	public class UsageSystemOverallItem
	{
		public string Activities { get; set; }
		public string Meetings { get; set; }
		public string Month { get; set; }
		public string Tasks { get; set; }
		public string Year { get; set; }
	}
}
