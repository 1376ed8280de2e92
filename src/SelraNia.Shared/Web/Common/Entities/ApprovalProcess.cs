/*
 * Holds whether an approval process is allowed, with the ids of its date field and sub task.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities
{
	public class ApprovalProcess
	{
		public long ApprovalDateFieldID { get; set; }
		public bool ApprovalProcessAllowed { get; set; }
		public long ApprovalSubTaskID { get; set; }
	}
}
