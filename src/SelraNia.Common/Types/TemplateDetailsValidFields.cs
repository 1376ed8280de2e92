/*
 * Flags over a long that mark which template fields a change carries, one bit each from bit 0 to
 * bit 32, in alphabetical order; inserting a name in the middle would renumber every later value.
 */
using System;

namespace SelraNia.Common.Types
{
	[Flags]
	public enum TemplateDetailsValidFields : long
	{
		None = 0,
		AllowForward = 1L << 0,
		AllowModifyCCList = 1L << 1,
		AllowReject = 1L << 2,
		AllowSkipPendingApproval = 1L << 3,
		AttachmentIDs = 1L << 4,
		CreatorForm = 1L << 5,
		DecisionCC = 1L << 6,
		DecisionTo = 1L << 7,
		DefaultDescription = 1L << 8,
		DefaultDuration = 1L << 9,
		DefaultSubject = 1L << 10,
		Description = 1L << 11,
		Disabled = 1L << 12,
		DocType = 1L << 13,
		HasDescription = 1L << 14,
		HasDueDate = 1L << 15,
		IsCorrespondence = 1L << 16,
		IsParentItem = 1L << 17,
		IsRecurrent = 1L << 18,
		IsRightToLeft = 1L << 19,
		LifeCycleID = 1L << 20,
		MeetingAbsents = 1L << 21,
		MeetingDistribution = 1L << 22,
		MeetingParticipants = 1L << 23,
		MeetingTemplate = 1L << 24,
		Name = 1L << 25,
		RecipientForm = 1L << 26,
		RecurrenceDuration = 1L << 27,
		RecurrenceRunTime = 1L << 28,
		RecurrenceSubTypeID = 1L << 29,
		ResponseOnCompleteRequired = 1L << 30,
		TaskCC = 1L << 31,
		/// <summary>
		/// Bit 32 is past int range, so the enum is backed by long; the 1L keeps the shift from
		/// wrapping, since 1 &lt;&lt; 32 on an int gives 1.
		/// </summary>
		TaskTo = 1L << 32,
		/// <summary>
		/// -1L sets all 64 bits, so All covers every field, including bits added later.
		/// </summary>
		All = -1L,
	}
}
