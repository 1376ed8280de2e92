/*
 * Maps ABViewRights rows, one per ViewID and PrincipalID pair, holding the principal's
 * AccessRight.
 */
using System;
using System.Collections.Generic;
using NPoco;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	[TableName("ABViewRights")]
	[PrimaryKey("ViewID,PrincipalID", AutoIncrement = false)]
	public class ABViewRight
	{
		public int AccessRight { get; set; }
		public long PrincipalID { get; set; }
		public long ViewID { get; set; }
	}
}
