/*
 * Maps ABUsers rows keyed by PrincipalID, which the caller supplies and which is not generated;
 * SubDomainID may be null.
 */
using System;
using System.Collections.Generic;
using NPoco;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	[TableName("ABUsers")]
	[PrimaryKey("PrincipalID", AutoIncrement = false)]
	public class ABUser
	{
		public bool IsExternal { get; set; }
		public long PrincipalID { get; set; }
		public long? SubDomainID { get; set; }
		public int UserType { get; set; }
	}
}
