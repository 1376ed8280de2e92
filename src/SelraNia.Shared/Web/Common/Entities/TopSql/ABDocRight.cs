/*
 * NPoco mapping of ABDocRights: one principal's access right on a document, the pair being a
 * caller-supplied key.
 */
using System;
using System.Collections.Generic;
using NPoco;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	[TableName("ABDocRights")]
	[PrimaryKey("DocID,PrincipalID", AutoIncrement = false)]
	public class ABDocRight
	{
		public int AccessRight { get; set; }
		public long DocID { get; set; }
		public long PrincipalID { get; set; }
	}
}
