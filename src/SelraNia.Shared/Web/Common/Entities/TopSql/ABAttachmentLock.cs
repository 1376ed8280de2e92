using System;
using System.Collections.Generic;
using NPoco;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	// ABAttachmentLocks holds LockID, AttachID, PrincipalID, DelegateID and LockedOn (LockAttachment, AL.* of the attachment SQL);
	// the other members are read only from a query that names them, never inserted or auto-selected.
	[TableName("ABAttachmentLocks")]
	[PrimaryKey("LockID")]
	public class ABAttachmentLock
	{
		public long AttachID { get; set; }
		[ResultColumn]
		public long AttachmentID { get; set; }
		[ResultColumn]
		public string Culture { get; set; }
		public long DelegateID { get; set; }
		public long LockID { get; set; }
		[ResultColumn]
		public bool Locked { get; set; }
		[ResultColumn]
		public DateTime? LockedDate { get; set; }
		public DateTime? LockedOn { get; set; }
		public long PrincipalID { get; set; }
		[ResultColumn]
		public long UserID { get; set; }
		[ResultColumn]
		public string UserName { get; set; }
	}
}
