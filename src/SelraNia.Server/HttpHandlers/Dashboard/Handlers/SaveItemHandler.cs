/*
 * Saves a dashboard item with its optional sub-items by calling either the modal's asynchronous
 * save or its synchronous save. Both calls receive the same arguments, and the string each returns
 * is written to the response and then passed to the debug log with the delegate ID.
 */
using static SelraNia.Server.Data.Dashboard.WebModal;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Helpers;
using System.Web;
using SettingsModal = SelraNia.Server.Data.Dashboard.SettingsModal;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    public class SaveItemHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            long delegateID = context.GetValue("DelegateID", -1L);
            string itemStr = context.GetValue("Item", "");
            // SubItems defaults to the literal JSON text null rather than an empty array.
            string subItemsStr = context.GetValue("SubItems", "null");
            bool dispatcherSubItem = context.GetValue("DispatcherSubItem", false);
            string commentFields = context.GetValue("CommentFields", "");
            Item item = JSONHelper.ToObject<Item>(itemStr);
            System.Collections.Generic.List<Item> subItems = JSONHelper.ToObject<System.Collections.Generic.List<Item>>(subItemsStr);
            long bindedViewID = context.GetValue("bindedViewID", 0L);
            string docIds = context.GetValue("DocIds", "[]");
            bool createRetroactiveRecurrentItem = context.GetValue("CreateRetroactiveRecurrentItem", false);
            bool isAsync = context.GetValue("IsAsync", true);
            bool systemAsyncMode = SettingsModal.Modal.GetServerSettings("AsyncMode", false);
            bool isSaveSynced = item.GetProperty(ItemPropertiesEnum.SyncMode);
            string result = "";
            // The async path needs three things. An async trigger must be set, either the item's
            // SyncMode property or the server AsyncMode setting. The client must allow it through
            // IsAsync, which defaults to true. The status must be something other than Assigned or
            // ActionRequired. For example, an item with SyncMode on and status Assigned is still
            // saved synchronously.
            if ((isSaveSynced || systemAsyncMode) && isAsync &&
                item.Status != (long)ItemStatus.Assigned && item.Status != (long)ItemStatus.ActionRequired)
            {
                result = Modal.HandleSaveItemAsync(delegateID, item, subItems, dispatcherSubItem, commentFields, bindedViewID, docIds, createRetroactiveRecurrentItem);
            }
            else
            {
                result = Modal.HandleSaveItem(delegateID, item, subItems, dispatcherSubItem, commentFields, bindedViewID, docIds, createRetroactiveRecurrentItem);
            }
            context.Write(result);
            context.Debug(delegateID, result);
        }
    }
}
