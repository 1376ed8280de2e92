using SelraNia.Common.Types;

namespace SelraNia.Common.Meeting.MeetingsPublish
{
    /// <summary>
    /// The MeetingDetailsValidFields bits of a meeting form's details, under the names the meeting logic tests
    /// against MeetingDetails.DetailMask (the properties of MeetingDetails that each bit sets).
    /// </summary>
    public static class FormDetailsMask
    {
        public const MeetingDetailsValidFields None = MeetingDetailsValidFields.None;
        public const MeetingDetailsValidFields AbsentRecipients = MeetingDetailsValidFields.AbsentRecipients;
        public const MeetingDetailsValidFields Agenda = MeetingDetailsValidFields.Agenda;
        public const MeetingDetailsValidFields CcRecipients = MeetingDetailsValidFields.CcRecipients;
        public const MeetingDetailsValidFields DateEnd = MeetingDetailsValidFields.DateEnd;
        public const MeetingDetailsValidFields DateStart = MeetingDetailsValidFields.DateStart;
        // the description text comes either as such or generated from the HTML description (PublishItem)
        public const MeetingDetailsValidFields DescriptionText = MeetingDetailsValidFields.DescriptionText | MeetingDetailsValidFields.DescriptionTextGenerated;
        public const MeetingDetailsValidFields FolderID = MeetingDetailsValidFields.FolderID;
        public const MeetingDetailsValidFields MinutedBy = MeetingDetailsValidFields.MinutedBy;
        public const MeetingDetailsValidFields ParentID = MeetingDetailsValidFields.ParentID;
        public const MeetingDetailsValidFields ParticipentRecipients = MeetingDetailsValidFields.ParticipentRecipients;
        public const MeetingDetailsValidFields Scratchpad = MeetingDetailsValidFields.Scratchpad;
        public const MeetingDetailsValidFields Subject = MeetingDetailsValidFields.Subject;
        public const MeetingDetailsValidFields TemplateID = MeetingDetailsValidFields.TemplateID;
    }
}
