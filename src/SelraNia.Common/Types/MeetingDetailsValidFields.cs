/*
 * A long [Flags] mask for MeetingDetails with 29 single bits, 0 through 28, so any mix fits in one
 * value. All is -1, which sets all 64 bits, so a test such as (mask & Subject) != 0 holds for All.
 */
using System;

namespace SelraNia.Common.Types
{
	[Flags]
	public enum MeetingDetailsValidFields : long
	{
		None = 0,
		Agenda = 1L << 0,
		Attendees = 1L << 1,
		Body = 1L << 2,
		CcRecipients = 1L << 3,
		DateStart = 1L << 4,
		DelegatePrivacy = 1L << 5,
		DescriptionHtml = 1L << 6,
		DescriptionTextGenerated = 1L << 7,
		EndDate = 1L << 8,
		Flags = 1L << 9,
		From = 1L << 10,
		HtmlBody = 1L << 11,
		Invitees = 1L << 12,
		MailOptionKeys = 1L << 13,
		MailOptions = 1L << 14,
		MinutedBy = 1L << 15,
		ParticipentRecipients = 1L << 16,
		Reference = 1L << 17,
		Scratchpad = 1L << 18,
		StartDate = 1L << 19,
		Subject = 1L << 20,
		Viewers = 1L << 21,
		DateEnd = 1L << 22,
		DescriptionText = 1L << 23,
		FromUser = 1L << 24,
		AbsentRecipients = 1L << 25,
		FolderID = 1L << 26,
		ParentID = 1L << 27,
		TemplateID = 1L << 28,
		All = -1L,
	}
}
