/*
 * Maps ABViewWidth rows keyed by ViewID and PrincipalID, storing that principal's widths as a JSON
 * string.
 */
using System;
using System.Collections.Generic;
using NPoco;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	[TableName("ABViewWidth")]
	[PrimaryKey("ViewID,PrincipalID", AutoIncrement = false)]
	public class ABViewWidth
	{
		public long PrincipalID { get; set; }
		public long ViewID { get; set; }
		public string widthJSON { get; set; }
	}
}
