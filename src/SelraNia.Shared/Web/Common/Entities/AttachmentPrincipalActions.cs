using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities
{
	public class AttachmentPrincipalActions
	{
		public static string Delete { get; set; }
		public static AttachmentPrincipalActions Readonly { get; set; }
		public static string Update { get; set; }
	}
}
