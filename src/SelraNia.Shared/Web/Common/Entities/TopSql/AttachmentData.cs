using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	public class AttachmentData
	{
		public string Data { get; set; }
		public byte[] Hash { get; set; }
	}
}
