using System;

namespace SelraNia.Common.AccessControl
{
    /// <summary>
    /// The operations a role may grant. A user's operations are combined as flags
    /// (AccessController.GetOperations / CanPerform); each name is the name of the operation item in the role store.
    /// </summary>
    [Flags]
    public enum OperationCode
    {
        Admin = 1 << 0,
        ManageSystemUsers = 1 << 1,
        ImpersonateUser = 1 << 2,
        ProxyDelegate = 1 << 3,
        CreateNewTemplate = 1 << 4,
        DisableEnableTemplate = 1 << 5,
        CreateTasks = 1 << 6,
        EditTask = 1 << 7,
        EditMeeting = 1 << 8,
        GeneralMeetingPublish = 1 << 9,
        OfflinePublish = 1 << 10,
        Folder = 1 << 11,
        All = Admin | ManageSystemUsers | ImpersonateUser | ProxyDelegate | CreateNewTemplate | DisableEnableTemplate
            | CreateTasks | EditTask | EditMeeting | GeneralMeetingPublish | OfflinePublish | Folder
    }
}
