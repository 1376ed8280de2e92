/*
 * Serializable request data for reopening a task: its ID and time stamp, plain and rich comment,
 * mail options and the users it is reopened for.
 */
using System;

namespace SelraNia.Common.Types
{
	/// <summary>How a task is reopened (TaskLogic.ReopenTask).</summary>
	[Serializable]
	public class TaskReopen
	{
		public long TaskID { get; set; }
		public int Timestamp { get; set; }
		public string Comment { get; set; }
		public string RichComment { get; set; }
		public SendMailEnum MailOptionsKeys { get; set; }
		public long[] ReopenForUsers { get; set; }
	}
}
