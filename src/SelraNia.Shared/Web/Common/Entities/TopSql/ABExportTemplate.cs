using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	public class ABExportTemplate
	{
		public long AttachID { get; set; }
		public string Interface { get; set; }
		public long ViewID { get; set; }
	}
}
