using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.Templates
{
	public class NotificationAttachment : TemplateAttachment
	{
		public long AttachID { get; set; }
		public int AttachType { get; set; }
		public string BinaryData { get; set; }
		public string Interface { get; set; }
		public string Name { get; set; }
		public long TemplateID { get; set; }
		public string Url { get; set; }
	}
}
