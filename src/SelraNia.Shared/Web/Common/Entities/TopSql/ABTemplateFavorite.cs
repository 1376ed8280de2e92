using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	public class ABTemplateFavorite
	{
		public long PrincipalID { get; set; }
		public long TemplateID { get; set; }
	}
}
