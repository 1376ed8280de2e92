using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	public class ABFieldsLabel
	{
		public long FieldID { get; set; }
		public long ID { get; set; }
		public string Labels { get; set; }
		public string Name { get; set; }
		public long TemplateID { get; set; }
		public string ValuesLabels { get; set; }
	}
}
