using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	public class ABStageType
	{
		public long StageID { get; set; }
		public long TemplateID { get; set; }
	}
}
