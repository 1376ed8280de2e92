using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	public class ABPrincipalRight
	{
		public int? DocumentsEmailNotificationOptions { get; set; }
		public int? EmailNotificationOptions { get; set; }
		public long PrincipalID { get; set; }
		public long PrincipalIDWithRights { get; set; }
	}
}
