using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	public class ABTemplateExistingSubType
	{
		public string Duplicate { get; set; }
		public long ExistingTemplateID { get; set; }
		public long TableID { get; set; }
		public long TemplateID { get; set; }
		public long ViewID { get; set; }
	}
}
