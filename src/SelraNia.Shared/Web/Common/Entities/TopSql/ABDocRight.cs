using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	public class ABDocRight
	{
		public int AccessRight { get; set; }
		public long DocID { get; set; }
		public long PrincipalID { get; set; }
	}
}
