/*
 * A serializable change set for a decision; Set(field, value) writes the property named like the
 * field, and DetailMask reads or replaces all marked bits at once.
 */
using System;

namespace SelraNia.Common.Types
{
	/// <summary>Changes to a decision: only the fields whose bit DetailMask holds are applied.</summary>
	[Serializable]
	public class DecisionDetails : DetailsBase<DecisionDetailsValidFields>
	{
		public long[] CcRecipients { get; set; }
		/// <summary>
		/// Set converts a string given for this field with Convert.ChangeType under the invariant
		/// culture.
		/// </summary>
		public DateTime DateDecision { get; set; }
		public DateTime DateStart { get; set; }
		public string Decided_By { get; set; }
		public DelegatePrivacyFlags DelegatePrivacy { get; set; }
		public string DescriptionHtml { get; set; }
		public string DescriptionText { get; set; }
		/// <summary>
		/// Like ReminderForMe, SaveAsDraft and UserProperties, no mask name matches this, so Set
		/// never fills it and no bit marks it.
		/// </summary>
		public long[] DocParentIDs { get; set; }
		public DocFlags Flags { get; set; }
		public long FolderID { get; set; }
		public PriorityEnum Priority { get; set; }
		public string Properties { get; set; }
		public string Reference { get; set; }
		public DateTime ReminderForMe { get; set; }
		public bool SaveAsDraft { get; set; }
		public string Subject { get; set; }
		public long TemplateID { get; set; }
		public long[] ToRecipients { get; set; }
		public string UserProperties { get; set; }

		public DecisionDetailsValidFields DetailMask
		{
			get { return Mask; }
			set { Mask = value; }
		}
	}
}
