/*
 * Carries the input for completing a task. The constructor presets the completion time to the
 * local clock at construction (not UTC), the action to Complete and mail handling to AsSettings,
 * so a caller only sets what differs. IsCommentEmpty is true only when both the plain and the rich
 * comment are null or empty.
 */
using System;

namespace SelraNia.Common.Types
{
	/// <summary>How one task is completed (TaskLogic.CompleteTask).</summary>
	[Serializable]
	public class TaskComplete
	{
		public TaskComplete()
		{
			DateComplete = DateTime.Now;
			CompleteAction = CompleteActionEnum.Complete;
			MailOptionsKeys = SendMailEnum.AsSettings;
		}

		public string Comment { get; set; }
		public string RichComment { get; set; }
		public DateTime DateComplete { get; set; }
		public CompleteActionEnum CompleteAction { get; set; }
		public CompleteParamFlags CompleteParam { get; set; }
		public bool MoveToRecycle { get; set; }
		public long From { get; set; }
		public string Reference { get; set; }
		public bool SaveAsDraft { get; set; }
		public SendMailEnum MailOptionsKeys { get; set; }

		public bool IsCommentEmpty()
		{
			return string.IsNullOrEmpty(Comment) && string.IsNullOrEmpty(RichComment);
		}
	}
}
