using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	public class ABEmail
	{
		public string Email { get; set; }
		public long PrincipalID { get; set; }
	}
}
