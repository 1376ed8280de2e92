using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	public class ABViewWidth
	{
		public long PrincipalID { get; set; }
		public long ViewID { get; set; }
		public string widthJSON { get; set; }
	}
}
