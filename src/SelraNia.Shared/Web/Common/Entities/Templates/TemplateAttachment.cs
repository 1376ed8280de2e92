/*
 * Holds only data: one attachment of a template by AttachID, with its type, name, URL and bytes;
 * NotificationAttachment and PreviewAttachment extend it.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.Templates
{
	public class TemplateAttachment
	{
		public long AttachID { get; set; }
		public SelraNia.Common.Types.AttachmentTypeEnum AttachType { get; set; }
		public byte[] BinaryData { get; set; }
		public string Name { get; set; }
		public long TemplateID { get; set; }
		public string Url { get; set; }
	}
}
