using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	public class ABNumeratorValue
	{
		public long FieldID { get; set; }
	}
}
