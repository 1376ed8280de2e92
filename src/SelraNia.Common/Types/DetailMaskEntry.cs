/*
 * Constants equal to MeetingDetailsValidFields values; pass them to a DetailsBase over that enum
 * like the originals.
 */
namespace SelraNia.Common.Types
{
	/// <summary>The MeetingDetailsValidFields values under the name older code uses for them.</summary>
	public static class DetailMaskEntry
	{
		/// <summary>
		/// Set finds its target by the enum names sharing this value, so a meeting change set needs
		/// a writable property named Agenda, or the value lands in GetValue's store.
		/// </summary>
		public const MeetingDetailsValidFields Agenda = MeetingDetailsValidFields.Agenda;
		public const MeetingDetailsValidFields DateEnd = MeetingDetailsValidFields.DateEnd;
		public const MeetingDetailsValidFields DateStart = MeetingDetailsValidFields.DateStart;
		public const MeetingDetailsValidFields DelegatePrivacy = MeetingDetailsValidFields.DelegatePrivacy;
		public const MeetingDetailsValidFields DescriptionHtml = MeetingDetailsValidFields.DescriptionHtml;
		public const MeetingDetailsValidFields DescriptionText = MeetingDetailsValidFields.DescriptionText;
		public const MeetingDetailsValidFields Flags = MeetingDetailsValidFields.Flags;
		public const MeetingDetailsValidFields FromUser = MeetingDetailsValidFields.FromUser;
		public const MeetingDetailsValidFields MailOptionKeys = MeetingDetailsValidFields.MailOptionKeys;
		public const MeetingDetailsValidFields MinutedBy = MeetingDetailsValidFields.MinutedBy;
		public const MeetingDetailsValidFields Reference = MeetingDetailsValidFields.Reference;
		public const MeetingDetailsValidFields Scratchpad = MeetingDetailsValidFields.Scratchpad;
		/// <summary>
		/// Const: callers embed the value when compiled, so renumbering MeetingDetailsValidFields
		/// needs them rebuilt.
		/// </summary>
		public const MeetingDetailsValidFields Subject = MeetingDetailsValidFields.Subject;
	}
}
