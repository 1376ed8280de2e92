using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	public class ABNumerator
	{
		public long FieldID { get; set; }
		public long LookupID { get; set; }
		public int StartIndex { get; set; }
	}
}
