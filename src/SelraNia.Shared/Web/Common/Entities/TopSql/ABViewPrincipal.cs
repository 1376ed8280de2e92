using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	public class ABViewPrincipal
	{
		public bool IsFavorite { get; set; }
		public long PrincipalID { get; set; }
		public long ViewID { get; set; }
	}
}
