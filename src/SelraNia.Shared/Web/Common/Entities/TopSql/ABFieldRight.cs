/*
 * NPoco mapping of ABFieldRights: one principal's access right on a field, the pair being a
 * caller-supplied key.
 */
using System;
using System.Collections.Generic;
using NPoco;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	[TableName("ABFieldRights")]
	[PrimaryKey("FieldID,PrincipalID", AutoIncrement = false)]
	public class ABFieldRight
	{
		public int AccessRight { get; set; }
		public long FieldID { get; set; }
		public long PrincipalID { get; set; }
	}
}
