namespace SelraNia.Common.Meeting.MeetingsPublish
{
    /// <summary>Whether a user may publish a meeting document.</summary>
    public enum PublushPermissionsResult
    {
        /// <summary>
        /// HasPermission is 0, so default(PublushPermissionsResult) reads as permitted.
        /// </summary>
        HasPermission,
        DoesNotHavePermission,
        CannotPublishWithoutTheTemplate,
        Offline
    }
}
