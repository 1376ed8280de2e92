using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities
{
	public class AttachmentDetails
	{
		public byte[] Data { get; set; }
		public string Name { get; set; }
	}
}
