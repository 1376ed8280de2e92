/*
 * Maps ABTemplateRights rows, one per TemplateID and PrincipalID pair, holding that principal's
 * AccessRight as an integer.
 */
using System;
using System.Collections.Generic;
using NPoco;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	[TableName("ABTemplateRights")]
	[PrimaryKey("TemplateID,PrincipalID", AutoIncrement = false)]
	public class ABTemplateRight
	{
		public int AccessRight { get; set; }
		public long PrincipalID { get; set; }
		public long TemplateID { get; set; }
	}
}
