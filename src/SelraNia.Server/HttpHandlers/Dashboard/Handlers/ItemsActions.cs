/*
 * Applies one workflow action, chosen by SubKey, to a set of items for a delegate and returns the
 * resulting items as JSON. Every listed document is marked read before the action runs, and the
 * action is then dispatched to the matching WebModal method. If the action yields nothing, the
 * first document is reloaded. Unless the action was Close, posted field values are then merged
 * into the first resulting item, which is saved and returned alone.
 */
using SelraNia.Server.Data.Dashboard;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Shared.Resources;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Templates;
using SelraNia.Shared.Web.Common.Helpers;
using System;
using System.Collections.Generic;
using System.Web;
using SelraNia.Common.Logging;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    public class ItemsActionsHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            string subKey = context.GetValue("SubKey", "");
            long delegateID = context.GetValue("DelegateID", (long)-1);
            // DocIDs, UserIDs and FieldsValues default to "[]", so they parse to empty lists
            // rather than null when absent.
            List<long> DocIDs = JSONHelper.ToObject<List<long>>(context.GetValue("DocIDs", "[]"));
            string comment = context.GetValue("Comment", "");
            string fieldsValuesStr = context.GetValue("FieldsValues", "[]");
            bool dispatcherItem = context.GetValue("DispatcherItem", false);
            List<long> userIDs = JSONHelper.ToObject<List<long>>(context.GetValue("UserIDs", "[]"));
            bool isWorkWithLowerPermissions = context.GetValue("IsWorkWithLowerPermissions", false);
            // The comment is HTML-decoded once here, so every action below receives the decoded
            // text.
            comment = HtmlHelper.DecodeHtml(comment);

            List<FieldValue> fieldsValues = JSONHelper.ToObject<List<FieldValue>>(fieldsValuesStr);

            PrincipalItem currentPrincipal = PrincipalInfo.GetPrincipal();
            List<Item> items = new List<Item>();

            // This runs for all DocIDs before the switch, so the items are marked read even when
            // SubKey matches no case or the action that follows throws.
            WebModal.Modal.SetIsRead(delegateID, DocIDs, true);
            bool saveItem = true;

            // Actions that take one ID (Reopen, Comment, Decline and the dispatcher branch of
            // Close) use only the first document. With an empty DocIDs list, docID stays -1.
            long docID = -1;
            if (DocIDs.Count > 0)
            {
                docID = DocIDs[0];
            }

            switch (subKey)
            {
                case ("Restore"):
                    {
                        items = WebModal.Modal.RestoreItem(currentPrincipal.PrincipalID, delegateID, DocIDs.ToArray());
                        break;
                    }
                case ("Start"):
                    {
                        items = WebModal.Modal.StartItems(currentPrincipal.PrincipalID, delegateID, DocIDs.ToArray());
                        break;
                    }
                case ("Close"):
                    {
                        // Close turns off the later field-value save; for a regular close the
                        // field values go to CloseItems instead.
                        saveItem = false;
                        Item item = WebModal.Modal.GetItem(delegateID, docID, true,-1,false,null,null,false);
                        long dispatcherID = -1;
                        // The configured dispatcher type ID is text. If it does not parse, -1 is
                        // used, so the dispatcher branch is taken only when the template ID is
                        // also -1.
                        if (!long.TryParse(DashboardModal.Modal.DispatcherTypeID(), out dispatcherID))
                            dispatcherID = -1;
                        if (item.Template.ID == dispatcherID)
                        {
                            items = WebModal.Modal.CloseDispatcherItem(currentPrincipal.PrincipalID, delegateID, docID, comment, isWorkWithLowerPermissions);
                        }
                        else
                        {
                            items = WebModal.Modal.CloseItems(currentPrincipal.PrincipalID, delegateID, DocIDs.ToArray(), comment, fieldsValues, isWorkWithLowerPermissions);
                        }
                        break;
                    }
                case ("Reopen"):
                    {
                        Item item = WebModal.Modal.ReopenItem(currentPrincipal.PrincipalID, delegateID, docID, comment, userIDs, dispatcherItem);
                        items.Add(item);
                        break;
                    }
                case ("Comment"):
                    {
                        // An empty comment skips the call and leaves items empty, so the fallback
                        // below reloads the document.
                        if (String.IsNullOrEmpty(comment))
                        {
                            break;
                        }
                        items = WebModal.Modal.CommentItem(currentPrincipal.PrincipalID, delegateID, docID, comment);
                        break;
                    }
                case ("Decline"):
                    {
                        items = WebModal.Modal.RejectItem(currentPrincipal.PrincipalID, delegateID, docID, comment);
                        break;
                    }
                case ("Freeze"):
                    {
                        items = WebModal.Modal.FreezeItems(currentPrincipal.PrincipalID, delegateID, DocIDs.ToArray(), comment);
                        break;
                    }
                case ("Cancel"):
                    {
                        items = WebModal.Modal.CancelItems(currentPrincipal.PrincipalID, delegateID, DocIDs.ToArray(), comment);
                        break;
                    }
                case ("Archive"):
                    {
                        items = WebModal.Modal.ArchiveItem(currentPrincipal.PrincipalID, delegateID, DocIDs.ToArray());
                        break;
                    }
                case ("CloseAndArchive"):
                    {
                        items = WebModal.Modal.CloseAndArchiveItem(currentPrincipal.PrincipalID, delegateID, DocIDs.ToArray(), comment, fieldsValues);
                        break;
                    }
            }

            // When the action returns nothing (an unknown SubKey, an empty comment or an empty
            // result), the document docID is fetched again, this time with the last GetItem
            // argument set to true, unlike the Close lookup.
            Item singleItem = null;
            if (items.Count > 0)
            {
                singleItem = items[0];
            }
            else
            {
                singleItem = WebModal.Modal.GetItem(delegateID, docID, true,-1,false,null,null,true);
                items.Add(singleItem);
            }
            if (saveItem)
            {
                // Field values are merged into the first item only and then saved. The response
                // holds just that saved item, so any other items returned by a multi-item action
                // are dropped from it.
                if (fieldsValues.Count > 0)
                {
                    WebModal.Modal.MergeItemFieldsValues(singleItem, fieldsValues);
                    string msg;
                    singleItem = WebModal.Modal.SaveItem(delegateID, singleItem, out msg, singleItem.SubItems,false,null, true);
                    items.Clear();
                    items.Add(singleItem);
                }
            }
            string jsonItems = JSONHelper.ToJSON(items);
            context.Write(jsonItems);
        }
    }
}
