/*
 * The moments of an item's life that IItemEvents passes to its modules, from document creation and
 * saving to flow and task steps.
 */
namespace SelraNia.Common.ExitPoints
{
    public enum ItemEvent
    {
        CreateDoc,
        Created,
        Update,
        Updated,
        ItemDeleted,
        BeforeSave,
        AfterSave,
        BeforeComplete,
        SendItem,
        OnItemStart,
        OnFreezeFlow,
        OnCancelFlow,
        IPReopen,
        AcceptMeetingItem,
        AfterTaskApprove,
        AfterTaskReject,
        AfterTaskReopen,
        BeforeTaskReopen
    }
}
