/*
 * Kinds of change reported through logic events, grouped by what they touch: items and documents,
 * tasks, decisions, meetings, fields, templates and favorite templates.
 */
namespace SelraNia.Server.Logic
{
    /// <summary>
    /// Logic event type.
    /// </summary>
    public enum LogicEventType
    {
        #region item types
        /// <summary>
        /// Members take implicit values from 0 in declaration order, so inserting one in the middle
        /// renumbers every member after it.
        /// </summary>
        EntityInserted, EntityUpdated, EntityDeleted,
        AttachmentAdded, AttachmentDeleted,
        AddToParent, RemoveFromParent,
        AddUsers, RemoveUsers,
        PublishDoc, SendDocument, MoveToFolder,

        SetCustomFieldValues, SetDocDirty,
        SetDocProperties, SetDocProperty,
        SetDocUserProperties, SetDocUserProperty,

        CreateTask, DuplicateTask, SetTaskDetails, CompleteTask, ForwardTask, RejectTask, ReopenTask, UpdateTaskUsers,
        SetReminderForMe, SetReminderForRecipients,

        CreateDecision, DuplicateDecision, DeleteDecision, SetDecisionDetails, ReopenDecision, UpdateDecisionUsers,

        CreateMeeting, DeleteMeeting, DuplicateMeeting, SetMeetingDetails, UpdateMeetingUsers,

        CreateField, SetFieldRights, SetFieldDetails,

        CreateTemplate, AddTemplateFields, SetEnabledTemplateFields, SetTemplateRights,
        SetTemplateDetails, SortTemplateFields, UpdateTemplateOwner,

        //templates
        AddToFavoriteTemplates, RemoveFromFavoritesMulti
        #endregion
    };
}
