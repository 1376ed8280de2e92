/*
 * Serializable request data for forwarding a task: plain and rich comment, new recipient IDs, mail
 * options, and whether the current owner is copied.
 */
using System;

namespace SelraNia.Common.Types
{
	/// <summary>How a task is forwarded (TaskLogic.ForwardTask).</summary>
	[Serializable]
	public class TaskForward
	{
		public string Comment { get; set; }
		public string RichComment { get; set; }
		public long[] NewRecipients { get; set; }
		public SendMailEnum MailOptionsKeys { get; set; }
		public bool AddCurrentOwnerToCC { get; set; }
	}
}
