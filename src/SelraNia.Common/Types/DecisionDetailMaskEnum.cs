/*
 * Constants equal to DecisionDetailsValidFields values, so they pass straight to IsSet, Set and
 * DetailMask.
 */
namespace SelraNia.Common.Types
{
	/// <summary>The DecisionDetailsValidFields values under the name older code uses for them.</summary>
	public static class DecisionDetailMaskEnum
	{
		/// <summary>
		/// Bit 18, separate from Recipients (bit 14); IsSet(CcRecipients) is false when only
		/// Recipients is marked.
		/// </summary>
		public const DecisionDetailsValidFields CcRecipients = DecisionDetailsValidFields.CcRecipients;
		public const DecisionDetailsValidFields DateDecision = DecisionDetailsValidFields.DateDecision;
		public const DecisionDetailsValidFields DateStart = DecisionDetailsValidFields.DateStart;
		public const DecisionDetailsValidFields Decided_By = DecisionDetailsValidFields.Decided_By;
		public const DecisionDetailsValidFields DescriptionText = DecisionDetailsValidFields.DescriptionText;
		public const DecisionDetailsValidFields FolderID = DecisionDetailsValidFields.FolderID;
		/// <summary>
		/// DecisionDetails has no ParentID property, so Set(ParentID, value) keeps the value for
		/// GetValue; the parent list lives in DocParentIDs, which no mask name reaches.
		/// </summary>
		public const DecisionDetailsValidFields ParentID = DecisionDetailsValidFields.ParentID;
		public const DecisionDetailsValidFields Priority = DecisionDetailsValidFields.Priority;
		public const DecisionDetailsValidFields Subject = DecisionDetailsValidFields.Subject;
		public const DecisionDetailsValidFields TemplateID = DecisionDetailsValidFields.TemplateID;
		public const DecisionDetailsValidFields ToRecipients = DecisionDetailsValidFields.ToRecipients;
	}
}
