using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.Templates
{
	public class ItemUniqueData
	{
		public string CreatedBy { get; set; }
		public string CreatedByDelegate { get; set; }
		public long CreatedByDelegateID { get; set; }
		public long CreatedByID { get; set; }
		public long DocID { get; set; }
		public string From { get; set; }
		public long FromID { get; set; }
		public int TemplateID { get; set; }
		public string TemplateName { get; set; }
		public string UniqueValue { get; set; }
	}
}
