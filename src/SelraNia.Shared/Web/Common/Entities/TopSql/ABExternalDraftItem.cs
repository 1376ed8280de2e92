using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	public class ABExternalDraftItem
	{
		public long DocID { get; set; }
		public long FormID { get; set; }
		public string LoginName { get; set; }
	}
}
