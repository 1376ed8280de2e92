/*
 * Records a lock on a doc: who holds it, its type code and when it was taken. LockedOn is
 * nullable, so a lock may carry no time.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities
{
	public class DocLock
	{
		public long DocID { get; set; }
		public int LockType { get; set; }
		public DateTime? LockedOn { get; set; }
		public long PrincipalID { get; set; }
		public string PrincipalName { get; set; }
	}
}
