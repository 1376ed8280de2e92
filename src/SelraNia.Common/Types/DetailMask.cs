/*
 * Constants equal to TaskDetailsValidFields values, so each behaves exactly like its counterpart
 * in masks, comparisons and DetailsBase calls.
 */
namespace SelraNia.Common.Types
{
	/// <summary>The TaskDetailsValidFields values under the name older code uses for them.</summary>
	public static class DetailMask
	{
		public const TaskDetailsValidFields CcRecipients = TaskDetailsValidFields.CcRecipients;
		public const TaskDetailsValidFields CustomTemplateID = TaskDetailsValidFields.CustomTemplateID;
		public const TaskDetailsValidFields DatePlannedComplete = TaskDetailsValidFields.DatePlannedComplete;
		public const TaskDetailsValidFields DateStart = TaskDetailsValidFields.DateStart;
		public const TaskDetailsValidFields DescriptionText = TaskDetailsValidFields.DescriptionText;
		public const TaskDetailsValidFields FolderID = TaskDetailsValidFields.FolderID;
		public const TaskDetailsValidFields From = TaskDetailsValidFields.From;
		/// <summary>
		/// IsSet(None) is always false because IsSet rejects zero bits, and marking None with Set
		/// leaves the mask unchanged; test emptiness with IsEmpty instead.
		/// </summary>
		public const TaskDetailsValidFields None = TaskDetailsValidFields.None;
		public const TaskDetailsValidFields Priority = TaskDetailsValidFields.Priority;
		public const TaskDetailsValidFields ReminderForMe = TaskDetailsValidFields.ReminderForMe;
		public const TaskDetailsValidFields Subject = TaskDetailsValidFields.Subject;
		public const TaskDetailsValidFields TaskParent = TaskDetailsValidFields.TaskParent;
		public const TaskDetailsValidFields ToRecipients = TaskDetailsValidFields.ToRecipients;
		/// <summary>
		/// Being const, these values are copied into callers at compile time, so changing
		/// TaskDetailsValidFields needs those callers rebuilt.
		/// </summary>
		public const TaskDetailsValidFields UpdateReminderForRecipients = TaskDetailsValidFields.UpdateReminderForRecipients;
	}
}
