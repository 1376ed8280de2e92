using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	public class ABTemplateRight
	{
		public int AccessRight { get; set; }
		public long PrincipalID { get; set; }
		public long TemplateID { get; set; }
	}
}
