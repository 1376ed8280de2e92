/*
 * Carries the values of a meeting change next to a MeetingDetailsValidFields mask. The mask is
 * stored in the Mask inherited from DetailsBase, and DetailMask exposes it under this class's own
 * name. The properties only store, with recipients as arrays of longs. Nothing here sets a bit
 * when a property is assigned, so callers set the values and the mask as separate steps.
 */
using System;

namespace SelraNia.Common.Types
{
	/// <summary>Changes to a meeting: only the fields whose bit DetailMask holds are applied.</summary>
	[Serializable]
	public class MeetingDetails : DetailsBase<MeetingDetailsValidFields>
	{
		public long[] AbsentRecipients { get; set; }
		public string Agenda { get; set; }
		public string CalendarReference { get; set; }
		public long[] CcRecipients { get; set; }
		public DateTime DateEnd { get; set; }
		public DateTime DateStart { get; set; }
		public DelegatePrivacyFlags DelegatePrivacy { get; set; }
		public string DescriptionHtml { get; set; }
		public string DescriptionText { get; set; }
		public long[] DocParentIDs { get; set; }
		public DocFlags Flags { get; set; }
		public long FolderID { get; set; }
		public long FromUser { get; set; }
		public SendMailEnum MailOptionsKeys { get; set; }
		public long MinutedBy { get; set; }
		public long[] ParticipentRecipients { get; set; }
		public string Reference { get; set; }
		public DateTime ReminderForMe { get; set; }
		public bool SaveAsDraft { get; set; }
		public string Scratchpad { get; set; }
		public string Subject { get; set; }
		public long TemplateID { get; set; }

		/// <summary>
		/// Reads and writes Mask directly, so assigning replaces every bit set before. Combine bits
		/// with | first, e.g. Subject | DateStart.
		/// </summary>
		public MeetingDetailsValidFields DetailMask
		{
			get { return Mask; }
			set { Mask = value; }
		}
	}
}
