using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	public class ABTemplateAttachment
	{
		public long AttachID { get; set; }
		public long TemplateID { get; set; }
	}
}
