using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	public class ABFieldRight
	{
		public int AccessRight { get; set; }
		public long FieldID { get; set; }
		public long PrincipalID { get; set; }
	}
}
