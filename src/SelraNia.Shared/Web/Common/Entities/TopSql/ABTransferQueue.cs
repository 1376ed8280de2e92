/*
 * Plain class with no table attributes, describing a transfer from SourceUser to TargetUser, with
 * its TransferType, Status and flags for which related data moves along.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	public class ABTransferQueue
	{
		public bool AddActivity { get; set; }
		public bool CreateFolder { get; set; }
		public long CreatedBy { get; set; }
		public DateTime CreatedOn { get; set; }
		public string ExtraInfo { get; set; }
		public bool IsDelayed { get; set; }
		/// <summary>
		/// ModifiedOn is the only nullable field here.
		/// </summary>
		public DateTime? ModifiedOn { get; set; }
		public bool MoveDelegates { get; set; }
		public bool MoveReminders { get; set; }
		public long SourceUser { get; set; }
		public long Status { get; set; }
		public long TargetUser { get; set; }
		public long TransferType { get; set; }
	}
}
