/*
 * Maps ABStatisticRights rows, one per StatisticID and PrincipalID pair, holding that principal's
 * AccessRight as an integer.
 */
using System;
using System.Collections.Generic;
using NPoco;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	[TableName("ABStatisticRights")]
	[PrimaryKey("StatisticID,PrincipalID", AutoIncrement = false)]
	public class ABStatisticRight
	{
		public int AccessRight { get; set; }
		public long PrincipalID { get; set; }
		public long StatisticID { get; set; }
	}
}
