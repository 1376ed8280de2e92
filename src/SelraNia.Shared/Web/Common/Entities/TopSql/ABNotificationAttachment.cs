using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	public class ABNotificationAttachment
	{
		public long AttachID { get; set; }
		public int DocType { get; set; }
		public string Interface { get; set; }
		public long TemplateID { get; set; }
	}
}
