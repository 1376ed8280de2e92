using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	public class ABVariable
	{
		public string Name { get; set; }
		public string Value { get; set; }
	}
}
