using System;
using System.Collections.Generic;
using NPoco;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	[TableName("ABAttachmentLocks")]
	[PrimaryKey("LockID")]
	public class ABAttachmentLock
	{
		public long AttachID { get; set; }
		public long AttachmentID { get; set; }
		public string Culture { get; set; }
		public long DelegateID { get; set; }
		public long LockID { get; set; }
		public bool Locked { get; set; }
		public DateTime? LockedDate { get; set; }
		public DateTime? LockedOn { get; set; }
		public long PrincipalID { get; set; }
		public long UserID { get; set; }
		public string UserName { get; set; }
	}
}
