/*
 * A serializable set of changes to a template; its DetailsMask property reads and writes the mask
 * kept by DetailsBase, typed as TemplateDetailsValidFields, and the public fields let callers pass
 * principal lists by ref.
 */
using System;

namespace SelraNia.Common.Types
{
	/// <summary>Changes to a template: only the fields whose bit DetailsMask holds are applied.</summary>
	[Serializable]
	public class TemplateDetails : DetailsBase<TemplateDetailsValidFields>
	{
		public bool AllowForward { get; set; }
		public bool AllowModifyCCList { get; set; }
		public bool AllowReject { get; set; }
		public bool AllowSkipPendingApproval { get; set; }
		public long[] AttachmentIDs { get; set; }
		// the principal lists are fields: TemplateLogic passes them by ref
		public long[] DecisionCC;
		public long[] DecisionTo;
		public string DefaultDescription { get; set; }
		public int DefaultDuration { get; set; }
		public string DefaultSubject { get; set; }
		public string Description { get; set; }
		public bool Disabled { get; set; }
		public int DocType { get; set; }
		public bool HasDescription { get; set; }
		public bool HasDueDate { get; set; }
		public bool IsCorrespondence { get; set; }
		public bool IsParentItem { get; set; }
		public bool IsRecurrent { get; set; }
		public long[] MeetingAbsents;
		public long[] MeetingDistribution;
		public long[] MeetingParticipants;
		public string Name { get; set; }
		public long RecurrenceSubTypeID { get; set; }
		/// <summary>
		/// The mask bit for this property is named ResponseOnCompleteRequired, not after the
		/// property, so look it up by that name.
		/// </summary>
		public bool RequireResponseOnComplete { get; set; }
		/// <summary>
		/// StateMachineID and TemplateID have no bit in TemplateDetailsValidFields, so the mask
		/// cannot mark them as changed.
		/// </summary>
		public long StateMachineID { get; set; }
		public long[] TaskCC;
		public long[] TaskTo;
		public long TemplateID { get; set; }

		/// <summary>
		/// Passes straight through to the base Mask, so a set replaces the whole mask; to mark
		/// several fields, combine their bits, e.g. Name | Disabled.
		/// </summary>
		public TemplateDetailsValidFields DetailsMask
		{
			get { return Mask; }
			set { Mask = value; }
		}
	}
}
