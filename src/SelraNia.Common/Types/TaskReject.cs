using System;

namespace SelraNia.Common.Types
{
	/// <summary>How a task is rejected (TaskLogic.RejectTask).</summary>
	[Serializable]
	public class TaskReject
	{
		public string Comment { get; set; }
		public string RichComment { get; set; }
		public SendMailEnum MailOptionsKeys { get; set; }
	}
}
