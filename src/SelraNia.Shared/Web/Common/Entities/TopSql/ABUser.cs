using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	public class ABUser
	{
		public bool IsExternal { get; set; }
		public long PrincipalID { get; set; }
		public long? SubDomainID { get; set; }
		public int UserType { get; set; }
	}
}
