/*
 * The lock on one attachment: who holds it, as principal and delegate ids and names, whether the
 * current user holds it (ByMe), and two lock dates, one of them nullable.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities
{
	public class AttachmentLock
	{
		public long AttachID { get; set; }
		public bool ByMe { get; set; }
		public string Culture { get; set; }
		public long DelegateID { get; set; }
		public string DelegateName { get; set; }
		public bool Locked { get; set; }
		public DateTime LockedDate { get; set; }
		public long LockID { get; set; }
		public DateTime? LockedOn { get; set; }
		public long PrincipalID { get; set; }
		public string PrincipalName { get; set; }
		public string UserName { get; set; }
	}
}
