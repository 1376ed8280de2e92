/*
 * NPoco mapping of ABAttachentPermissions: one permission on an attachment, with its action and a
 * type code. PrincipalID may be null, and PermissionID is the generated key.
 */
using System;
using System.Collections.Generic;
using NPoco;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	[TableName("ABAttachentPermissions")]
	[PrimaryKey("PermissionID")]
	public class ABAttachentPermission
	{
		public AttachmentPrincipalActions Action { get; set; }
		public long AttachID { get; set; }
		public long AttachmentID { get; set; }
		public long PermissionID { get; set; }
		public int PermissionType { get; set; }
		public long? PrincipalID { get; set; }
	}
}
