/*
 * Maps ABPrincipalRights rows keyed by the PrincipalID and PrincipalIDWithRights pair, both set by
 * the caller; the two notification option columns may be null.
 */
using System;
using System.Collections.Generic;
using NPoco;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	[TableName("ABPrincipalRights")]
	[PrimaryKey("PrincipalID,PrincipalIDWithRights", AutoIncrement = false)]
	public class ABPrincipalRight
	{
		public int? DocumentsEmailNotificationOptions { get; set; }
		public int? EmailNotificationOptions { get; set; }
		public long PrincipalID { get; set; }
		public long PrincipalIDWithRights { get; set; }
	}
}
