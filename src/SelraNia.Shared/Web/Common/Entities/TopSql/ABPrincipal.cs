using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	public class ABPrincipal
	{
		public string Interface { get; set; }
		public int LastFailedLoginAttempts { get; set; }
		public DateTime? LastLoginTime { get; set; }
		public long PrincipalID { get; set; }
		public string PrincipalName { get; set; }
	}
}
