using System;
using SelraNia.Common.Types;

namespace SelraNia.Common.Meeting.MeetingsPublish
{
    /// <summary>
    /// Which details of a meeting form are set. The meeting logic tests these bits against MeetingDetails.DetailMask,
    /// so each detail that MeetingDetailsValidFields knows has the same bit; the others use bits it leaves free.
    /// </summary>
    [Flags]
    public enum FormDetailsMask : long
    {
        None = 0,
        Agenda = (long)MeetingDetailsValidFields.Agenda,
        CcRecipients = (long)MeetingDetailsValidFields.CcRecipients,
        DateStart = (long)MeetingDetailsValidFields.DateStart,
        DescriptionText = (long)MeetingDetailsValidFields.DescriptionTextGenerated,
        DateEnd = (long)MeetingDetailsValidFields.EndDate,
        MinutedBy = (long)MeetingDetailsValidFields.MinutedBy,
        ParticipentRecipients = (long)MeetingDetailsValidFields.ParticipentRecipients,
        Scratchpad = (long)MeetingDetailsValidFields.Scratchpad,
        Subject = (long)MeetingDetailsValidFields.Subject,
        FolderID = 1L << 24,
        TemplateID = 1L << 25,
        ParentID = 1L << 26,
        AbsentRecipients = 1L << 27
    }
}
