/*
 * Serves one dashboard item as JSON over HTTP. It reads the request parameters, may resolve the
 * document id from a reference and may take a dispatcher lock. It then loads the item through
 * WebModal.Modal and adjusts its allowed delegates list before writing the response. Locking runs
 * before the load, so a lock conflict answers early with a "Locked_" string instead of the item.
 * When no item is found, the response falls back to the document's users.
 */
using SelraNia.Common.Logging;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using static SelraNia.Server.Data.Dashboard.WebModal;
using SelraNia.Shared.Resources;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Entities.Templates;
using SelraNia.Shared.Web.Common.Helpers;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Web;
using Messages = SelraNia.Shared.Resources.Messages;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    public class GetItemHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            long delegateID = context.GetValue("DelegateID", (long)-1);
            long employeeID = context.GetValue("EmployeeID", (long)-1);
            long docID = context.GetValue("DocID", (long)-1);
            long prevDocID = context.GetValue("PrevDocID", (long)-1);
            string lang = context.GetValue("Lang", "he");
            bool lockItem = context.GetValue("LockItem", false);
            bool dispatcherItem = context.GetValue("DispatcherItem", false);
            string selectedJson = context.GetValue("Selected", "{}");
            Selected selected = JSONHelper.ToObject<Selected>(selectedJson);
            string isInArchiveDBStr = context.GetValue("IsInArciveDB", "").ToLower();
            bool isSignalR = context.GetValue("isSignalR", false);
            string reference = context.GetValue("Reference", "");

            // Three-state flag: it stays null for any value other than "true" or "false",
            // including the empty default. Because of the earlier lowercasing, "True" also counts.
            bool? isInArchiveDB = null;
            if (isInArchiveDBStr == "true")
            {
                isInArchiveDB = true;
            }
            else if (isInArchiveDBStr == "false")
            {
                isInArchiveDB = false;
            }

            // Only "he" selects he-IL; any other language falls back to en-US.
            string cultureName = "en-US";
            if (lang == "he")
            {
                cultureName = "he-IL";
            }
            // The UI culture decides which language resource lookups on this thread return, such
            // as the validation message thrown below.
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(cultureName);

            // A reference is consulted only when no positive DocID was sent; the default -1
            // qualifies.
            if (docID <= 0 && !String.IsNullOrEmpty(reference))
            {
                docID = WebModal.Modal.GetDocIDByReference(reference);
            }

            if (lockItem)
            {
                // Releasing the previously viewed document first means moving between items does
                // not leave the old lock in place.
                if (prevDocID != -1)
                {
                    WebModal.DispatcherModal.ReleaseLock(prevDocID);
                }
                // Here a DocID of -1 means nothing is selected: all of the current user's locks
                // are dropped and the response is JSON null.
                if (docID == -1)
                {
                    WebModal.DispatcherModal.ReleaseCurrentUserLocks();
                    context.Write(JSONHelper.ToJSON((object)null));
                    return;
                }
                string lockedBy;
                LockResult lockResult = WebModal.DispatcherModal.LockItem(docID, out lockedBy);
                // Only AlreadyLocked stops the request; any other lock result goes on to load the
                // item.
                if (lockResult == LockResult.AlreadyLocked)
                {
                    context.Write(JSONHelper.ToJSON((object)("Locked_" + lockedBy)));
                    return;
                }
            }

            Item item = WebModal.Modal.GetItem(delegateID, docID, true, employeeID, dispatcherItem, selected, isInArchiveDB, true);
            if (item != null)
            {
                if (item.Template.ID > 0)
                {
                    FullTemplate template = TemplateModal.Modal.GetCachedTemplate(delegateID, item.Template.ID, false);
                    if (template != null && template.SubTypes != null && template.SubTypes.Count > 0)
                    {
                        foreach (SubType subType in template.SubTypes)
                        {
                            // Loading is refused with a LogicException when any subtype of the
                            // item's template has an auto-insertion view and the document is
                            // currently being auto-inserted.
                            if (subType.AutoInsertionViewID > 0 && WebModal.Modal.IsInAutoInsertion(item.DocID))
                            {
                                Log.GetLog().Error("Item " + item.DocID + " is in the middle of auto insertion, canceling get item");
                                throw new LogicException(Messages.Validations.AutoInsertionInProgress, ServerErrorCodes.AutoInsertionInProgress);
                            }
                        }
                    }
                }

                // Fetches made for SignalR updates do not mark the item as read.
                if (!isSignalR)
                {
                    WebModal.Modal.SetIsReadIfNeeded(delegateID, item);
                }

                List<DelegateItem> allowedDelegates = null;
                try
                {
                    string allowedDelegatesJson = item.GetProperty(ItemPropertiesEnum.AllowedDelegates, "");
                    if (!String.IsNullOrEmpty(allowedDelegatesJson))
                    {
                        allowedDelegates = JSONHelper.ToObject<List<DelegateItem>>(allowedDelegatesJson);
                    }
                }
                catch (Exception ex)
                {
                    Log.GetLog().Debug("Error getting Allowed delegates from item: " + item.DocID, ex);
                    allowedDelegates = null;
                }

                // Document users are appended only when the property already names at least one
                // delegate. With ItemLinkUserNumber set to -2 and more than one entry, the list
                // narrows to one entry: for [A type 1, B type 0] it becomes [B], and with no
                // type-0 entry it keeps the first.
                if (allowedDelegates != null && allowedDelegates.Count > 0)
                {
                    allowedDelegates.AddRange(WebModal.Modal.GetDocUsers(docID));
                    int itemLinkUserNumber = SettingsModal.Modal.GetServerSettings("ItemLinkUserNumber", 0);
                    if (itemLinkUserNumber == -2 && allowedDelegates.Count > 1)
                    {
                        DelegateItem firstUser = allowedDelegates.Find(x => x.UserType == 0);
                        if (firstUser != null)
                        {
                            allowedDelegates = new List<DelegateItem>() { firstUser };
                        }
                        else
                        {
                            allowedDelegates = new List<DelegateItem>() { allowedDelegates[0] };
                        }
                    }
                    item.SetProperty(ItemPropertiesEnum.AllowedDelegates, JSONHelper.ToJSON((object)allowedDelegates));
                }
            }

            // Serialized before the null check, so a missing item yields JSON null unless the
            // document has users.
            string json = JSONHelper.ToJSON((object)item);
            if (item == null)
            {
                List<DelegateItem> docUsers = WebModal.Modal.GetDocUsers(docID);
                if (docUsers.Count > 0)
                {
                    json = JSONHelper.ToJSON((object)docUsers);
                }
            }
            context.Write(json);
        }
    }
}
