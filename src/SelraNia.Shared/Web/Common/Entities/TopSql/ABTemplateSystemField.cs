using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	public class ABTemplateSystemField
	{
		public string FieldName { get; set; }
		public bool IsTracked { get; set; }
		public long TemplateID { get; set; }
	}
}
