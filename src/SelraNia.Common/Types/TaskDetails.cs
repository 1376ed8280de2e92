/*
 * Holds the values of a task change next to a TaskDetailsValidFields mask, stored in the Mask
 * inherited from DetailsBase and exposed as DetailMask. Most members are auto-properties, but
 * CcRecipients and ToRecipients are plain public fields. Flags is a TaskFlagsValue, so it takes
 * DocFlags or OptionsFlags by assignment and can be masked with either. Extra reminders come as a
 * list of Reminder objects, and DetailMaskEnum gives constants for six of the mask's bits.
 */
using System;

namespace SelraNia.Common.Types
{
	/// <summary>Changes to a task: only the fields whose bit DetailMask holds are applied.</summary>
	[Serializable]
	public class TaskDetails : DetailsBase<TaskDetailsValidFields>
	{
		public string CalendarReference { get; set; }
		// a field: TaskLogic passes it (and ToRecipients) by ref
		public long[] CcRecipients;
		public string Comment { get; set; }
		public DateTime DatePlannedComplete { get; set; }
		public DateTime DateStart { get; set; }
		public DelegatePrivacyFlags DelegatePrivacy { get; set; }
		public string DescriptionHtml { get; set; }
		public string DescriptionText { get; set; }
		public long[] DocParentIDs { get; set; }
		public bool DuplicatesIncludeSubject { get; set; }
		public int DuplicatesSearchXDaysBefore { get; set; }
		/// <summary>
		/// Converts implicitly from either flags enum. For example, Flags =
		/// OptionsFlags.AllowReject stores 4, and (Flags &amp; OptionsFlags.AllowReject) then gives
		/// 4.
		/// </summary>
		public TaskFlagsValue Flags { get; set; }
		public long FolderID { get; set; }
		public long From { get; set; }
		public bool HideFromAncestors { get; set; }
		public bool HideFromParentRecipient { get; set; }
		public SendMailEnum MailOptionsKeys { get; set; }
		public bool NotifyClosed { get; set; }
		public bool NotifyClosedByOtherRecipient { get; set; }
		public bool NotifyModified { get; set; }
		public string NotifyTypes { get; set; }
		public string[] ParentReferences { get; set; }
		public bool PerformDuplicationCheck { get; set; }
		public PriorityEnum Priority { get; set; }
		public string Properties { get; set; }
		public string Reference { get; set; }
		public DateTime ReminderForMe { get; set; }
		public DateTime ReminderForRecipients { get; set; }
		/// <summary>
		/// Null unless a caller sets it; nothing here creates the list.
		/// </summary>
		public System.Collections.Generic.List<Reminder> RemindersExtra { get; set; }
		public string RichComment { get; set; }
		public bool Routed { get; set; }
		public bool SaveAsDraft { get; set; }
		public DateTime ScheduledTo { get; set; }
		public string Subject { get; set; }
		public long TemplateID { get; set; }
		/// <summary>
		/// Turning this or CcRecipients into a property would stop it being passed by ref, since C#
		/// cannot pass properties that way.
		/// </summary>
		public long[] ToRecipients;
		public string UserProperties { get; set; }

		/// <summary>The TaskDetailsValidFields values under the name older code uses for them.</summary>
		public static class DetailMaskEnum
		{
			/// <summary>
			/// Each constant equals the TaskDetailsValidFields member of the same name. As
			/// constants, their values are copied into calling assemblies at compile time.
			/// </summary>
			public const TaskDetailsValidFields Atachments = TaskDetailsValidFields.Atachments;
			public const TaskDetailsValidFields DatePlannedComplete = TaskDetailsValidFields.DatePlannedComplete;
			public const TaskDetailsValidFields Description = TaskDetailsValidFields.Description;
			public const TaskDetailsValidFields Originator = TaskDetailsValidFields.Originator;
			public const TaskDetailsValidFields StartDate = TaskDetailsValidFields.StartDate;
			public const TaskDetailsValidFields Subject = TaskDetailsValidFields.Subject;
		}

		/// <summary>
		/// Same storage as the inherited Mask, so assigning replaces all bits. OR the wanted bits
		/// together first, e.g. DetailMaskEnum.Subject | DetailMaskEnum.StartDate.
		/// </summary>
		public TaskDetailsValidFields DetailMask
		{
			get { return Mask; }
			set { Mask = value; }
		}
	}
}
