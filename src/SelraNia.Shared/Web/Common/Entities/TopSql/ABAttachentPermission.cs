using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	public class ABAttachentPermission
	{
		public AttachmentPrincipalActions Action { get; set; }
		public long AttachID { get; set; }
		public long AttachmentID { get; set; }
		public int PermissionType { get; set; }
		public long? PrincipalID { get; set; }
	}
}
