/*
 * Bits for DecisionDetails fields, one per power of two from bit 0 to bit 22, in a long.
 */
using System;

namespace SelraNia.Common.Types
{
	[Flags]
	public enum DecisionDetailsValidFields : long
	{
		None = 0,
		AnticipatedDate = 1L << 0,
		Body = 1L << 1,
		DateDecision = 1L << 2,
		DateStart = 1L << 3,
		Decided_By = 1L << 4,
		DelegatePrivacy = 1L << 5,
		DescriptionHtml = 1L << 6,
		DescriptionText = 1L << 7,
		DueDate = 1L << 8,
		Flags = 1L << 9,
		FromUser = 1L << 10,
		HtmlBody = 1L << 11,
		Priority = 1L << 12,
		Properties = 1L << 13,
		Recipients = 1L << 14,
		Reference = 1L << 15,
		Subject = 1L << 16,
		Viewers = 1L << 17,
		CcRecipients = 1L << 18,
		FolderID = 1L << 19,
		ParentID = 1L << 20,
		TemplateID = 1L << 21,
		ToRecipients = 1L << 22,
		/// <summary>
		/// All bits on, so IsSet of any nonzero value is true and Validate passes.
		/// </summary>
		All = -1L,
	}
}
