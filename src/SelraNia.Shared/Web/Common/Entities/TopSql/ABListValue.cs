using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	public class ABListValue
	{
		public bool? Enabled { get; set; }
		public long ListID { get; set; }
		public long LookupID { get; set; }
		public string LookupValue { get; set; }
		public long ParentLookupID { get; set; }
		public int TStamp { get; set; }
	}
}
