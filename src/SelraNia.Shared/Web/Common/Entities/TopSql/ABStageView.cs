using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	public class ABStageView
	{
		public bool? IsDefault { get; set; }
		public long StageID { get; set; }
		public long ViewID { get; set; }
	}
}
