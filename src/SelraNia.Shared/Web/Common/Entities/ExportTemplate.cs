/*
 * Plain data holder for an export template: an attachment id and type, raw BinaryData, Name,
 * Interface, Url and ViewID, with no behaviour.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities
{
	public class ExportTemplate
	{
		public long AttachID { get; set; }
		public SelraNia.Common.Types.AttachmentTypeEnum AttachType { get; set; }
		public byte[] BinaryData { get; set; }
		public string Interface { get; set; }
		public string Name { get; set; }
		public string Url { get; set; }
		public long ViewID { get; set; }
	}
}
