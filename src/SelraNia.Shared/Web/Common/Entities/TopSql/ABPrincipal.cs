/*
 * Maps an ABPrincipals row keyed by a generated PrincipalID, holding the principal's name with its
 * last login time and failed-attempt count.
 */
using System;
using System.Collections.Generic;
using NPoco;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	[TableName("ABPrincipals")]
	[PrimaryKey("PrincipalID")]
	public class ABPrincipal
	{
		public string Interface { get; set; }
		public int LastFailedLoginAttempts { get; set; }
		public DateTime? LastLoginTime { get; set; }
		public long PrincipalID { get; set; }
		public string PrincipalName { get; set; }
	}
}
