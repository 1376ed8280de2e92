using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	public class ABFieldList
	{
		public long FieldID { get; set; }
		public long ListID { get; set; }
	}
}
