/*
 * Personalizes a dashboard item for one user. SetUserInfoToItem picks that user's ItemUserInfo
 * row, or builds one from team, implicit or process-manager rights, and adds empty values for
 * template fields the item lacks. It then copies the row's status, folder and read state onto the
 * item, prunes parent items, recurses into sub-items and filters attachments. The helpers map
 * postponed statuses to their base statuses and back, compute an on-time status from start and due
 * dates, and choose the row with the lowest AccessRight number. The item is passed by ref and is
 * set to null when checkRights finds no right, or finds a draft the user did not create. The
 * fields dictionary is also by ref, so a template reload is reused by later sub-item calls.
 */
using SelraNia.Common.Logging;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Base;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using SelraNia.Shared.Web.Common.Entities.Templates;
using SelraNia.Shared.Web.Common.Helpers;
using NetSqlAzMan;
using NetSqlAzMan.Cache;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Microsoft.AspNet.SignalR;
using SelraNia.Common.Config;
using SelraNia.Common.Types;
using IDNameItem = SelraNia.Shared.Web.Common.Entities.IDNameItem;
using System.Runtime;
using System.Data.SqlTypes;
using SelraNia.Shared.Web.Common;
using SelraNia.Common.Helpers;
using UserStatus = SelraNia.Shared.Web.Common.Entities.UserStatus;

namespace SelraNia.Server.Data.Dashboard
{
    public partial class ServerWebModal : BaseModal
    {
        /// <summary>
        /// Works on the item in place. When fields is null or lacks a field ID, it is reassigned,
        /// and the new dictionary flows back to the caller and on to the recursive sub-item calls.
        /// TeamID defaults to -1, which skips the team check.
        /// </summary>
        private void SetUserInfoToItem(ref SelraNia.Shared.Web.Common.Entities.Item item, long userID, bool checkRights, ref Dictionary<long, Field> fields, long TeamID = -1)
        {
            if (item == null)
            {
                return;
            }
            // Only this user's rows are kept, in a separate list, so a synthesized row added below
            // does not change item.ItemUserInfo.
            List<SelraNia.Shared.Web.Common.Entities.ItemUserInfo> userInfoList = new List<SelraNia.Shared.Web.Common.Entities.ItemUserInfo>(item.ItemUserInfo.Where(u => u.PrincipalID == userID).ToList());
            bool isSubordinateRight = false;
            // Fixed principal (ID 1, Manager role) used only to read the template cache.
            PrincipalItem principal = new PrincipalItem { PrincipalID = 1, Role = UserRoleEnum.Manager.ToString() };
            // The non-short-circuit & gives the same result as && here. Rights are derived only
            // when the user has no explicit row and rights are being checked.
            if (userInfoList.Count == 0 & checkRights)
            {
                bool useRight = false;
                // Evaluated even when a team or implicit right already applies; it decides whether
                // the synthesized row gets AccessRight 1 or 3.
                bool isManager = DashboardModal.Modal.IsProcessManager(userID, item.Template.ID);
                // Team membership is checked first; implicit rights are consulted only when TeamID
                // is not positive or the item is not in the user's team.
                if (TeamID > 0 && IsItemInTeam(item, TeamID, userID))
                {
                    useRight = true;
                }
                else
                {
                    if (!IgnoreImplicitRight(item))
                    {
                        // Any positive result grants access; the value 2 also marks a subordinate
                        // right, which later produces the delegate list.
                        int hasRight = HasImplicitRight(item.DocID, userID);
                        if (hasRight > 0)
                        {
                            useRight = true;
                            if (hasRight == 2)
                            {
                                isSubordinateRight = true;
                            }
                        }
                    }
                }

                if (useRight || isManager)
                {
                    Reminder reminder = item.Reminders.FirstOrDefault(x => x.UserID == 0);
                    // The synthesized row gets AccessRight 1 for a process manager and 3
                    // otherwise, sits in folder 100 "ActionBox" and is marked read. Its reminder
                    // comes from the item reminder with UserID 0, else DateTime.MinValue.
                    userInfoList.Add(new SelraNia.Shared.Web.Common.Entities.ItemUserInfo { AccessRight = isManager ? 1 : 3, DocID = item.DocID, ActualWorkDuration = item.ActualWorkDuration, FolderID = 100, FolderName = "ActionBox", PrincipalID = userID, Name = DashboardModal.Modal.GetPrincipal(userID, false).PrincipalName, Reminder = (reminder != null) ? reminder.ReminderDate : (DateTime?)DateTime.MinValue, UserStatus = item.ItemStatus, IsRead = true });
                }
            }

            List<long> existingFields = new List<long>();
            if (fields == null)
            {
                // Loaded only when the caller passed no dictionary; otherwise the caller's
                // dictionary is reused.
                fields = TemplateModal.Modal.GetTemplates(principal).FieldsDic;
            }
            long templateID = item.Template.ID;
            List<FieldsRelation> relations = TemplateModal.Modal.GetTemplates(principal).FieldRelations.Where(fr => fr.TemplateID == templateID).ToList();
            foreach (FieldValue fv in item.FieldsValues)
            {
                existingFields.Add(fv.FieldID);
                // An unknown field ID forces a reload of fields (third argument true) and of this
                // template's relations. If the ID is still unknown afterwards, the else branch
                // below logs an error.
                if (!fields.ContainsKey(fv.FieldID))
                {
                    Log.Debug($"SetUserInfoToItem - Template is not updated - updating...");
                    fields = TemplateModal.Modal.GetTemplates(principal, 1, true).FieldsDic;
                    relations = TemplateModal.Modal.GetTemplates(principal, 1, false).FieldRelations.Where(fr=>fr.TemplateID == templateID).ToList();
                }
                String value = fv.Value;
                if (fields.ContainsKey(fv.FieldID))
                {
                    Field field = fields[fv.FieldID];
                    if (field.DataType == FieldDataTypeItem.User && field.Extra == "1")
                    {
                        value = fv.Key;
                    }
                }
                else
                {
                    Log.Error($"SetUserInfoToItem - Template is not updated!!! this may cause errors custom fields data");
                }
            }
            // Each template relation without a value on the item gets an empty FieldValue with
            // PrincipalID 0. Example: the template relates fields 5, 6 and 7, and the item holds
            // only field 5, so values for 6 and 7 are added.
            List<FieldsRelation> emptyFields = relations.Where(f => !existingFields.Contains(f.FieldID)).ToList();
            foreach (FieldsRelation r in emptyFields)
            {
                item.FieldsValues.Add(new FieldValue()
                {
                    FieldID = r.FieldID,
                    PrincipalID = 0,
                    DocID = item.DocID
                });
            }
            if (userInfoList.Count > 0)
            {
                // Only reached when at least one row exists, which the indexer inside
                // GetHighestAccessRightUserInfo requires.
                SelraNia.Shared.Web.Common.Entities.ItemUserInfo uinfo = GetHighestAccessRightUserInfo(userInfoList);
                // A user status of zero or less falls back to the item's own status.
                uinfo.UserStatus = uinfo.UserStatus > 0 ? uinfo.UserStatus : item.Status;
                // Postponed statuses collapse to their base for the grid, e.g. PostponedInProgress
                // becomes InProgress. On-time status is computed from the raw user status, and its
                // done set lists both forms.
                item.Status = GetGridStatus(uinfo.UserStatus);
                item.OnTimeStatus = GetOnTimeStatus(uinfo.UserStatus, item, uinfo.AccessRight);
                item.ScheduledTo = uinfo.ScheduledTo;
                item.Folder = new IDNameItem(uinfo.FolderID, uinfo.FolderName);
                item.StatusDate = uinfo.StatusDate;
                item.ActualWorkDuration = uinfo.ActualWorkDuration;
                item.IsRead = uinfo.IsRead;

                // Rows with AccessRight 2 become UserStatus entries, one per principal, with the
                // first row winning. They are appended to any existing UsersStatus list.
                var viewers = item.ItemUserInfo.Where(i => i.AccessRight == 2).ToList();
                if (item.UsersStatus == null)
                {
                    item.UsersStatus = new List<UserStatus>();
                }
                var viewDic = new Dictionary<long, UserStatus>();
                foreach (SelraNia.Shared.Web.Common.Entities.ItemUserInfo viewer in viewers)
                {
                    if (!viewDic.ContainsKey(viewer.PrincipalID))
                    {
                        UserStatus us = new UserStatus { DocID = item.DocID, Name = viewer.Name, Status = viewer.UserStatus };
                        viewDic.Add(viewer.PrincipalID, us);
                        item.UsersStatus.Add(us);
                    }
                }
                // Only for a subordinate implicit right (value 2). Each row whose principal is a
                // direct or indirect employee of the user becomes a delegate. The name comes from
                // the principal lookup, falling back to the row's name, and the list is stored on
                // the item as JSON.
                if (isSubordinateRight)
                {
                    var user = DashboardModal.Modal.GetPrincipal(userID, false);
                    var delegates = new List<DelegateItem>();
                    foreach (var iui in item.ItemUserInfo)
                    {
                        if (DashboardModal.Modal.IsMyEmployee(iui.PrincipalID, user) || DashboardModal.Modal.IsMyIndirectEmployee(iui.PrincipalID, user))
                        {
                            var sbrd = DashboardModal.Modal.GetPrincipal(iui.PrincipalID, false);
                            delegates.Add(new DelegateItem { ID = iui.PrincipalID, Name = sbrd.PrincipalName != null ? sbrd.PrincipalName : iui.Name, UserType = 1 });
                        }
                    }
                    item.SetProperty(ItemPropertiesEnum.SubordinateDelegatesOnActionItem, JSONHelper.ToJSON(delegates));
                }

                // Rebuilt as "docID=subject" pairs joined by "|", e.g. "12=Budget|15=Review".
                item.AppearsIn = "";
                if (item.ParentItems != null)
                {
                    var list = new List<Shared.Web.Common.Entities.ParentItem>();
                    string seperator = "";
                    foreach (Shared.Web.Common.Entities.ParentItem pi in item.ParentItems)
                    {
                        // A cached copy of the parent supplies status and subject. In both
                        // branches, the user's own best row on the parent overrides the status
                        // with its grid form.
                        var cachedDoc = Shared.Web.Common.Entities.EntityBaseCache<Shared.Web.Common.Entities.Item>.GetItem(pi.DocID);
                        if (cachedDoc != null)
                        {
                            pi.Status = cachedDoc.Status;
                            pi.Subject = cachedDoc.Subject;
                            List<ItemUserInfo> parentItemUsers = cachedDoc.ItemUserInfo.Where(u => u.PrincipalID == userID).ToList();
                            if (parentItemUsers.Count > 0)
                            {
                                ItemUserInfo parentInfo = GetHighestAccessRightUserInfo(parentItemUsers);
                                pi.Status = GetGridStatus(parentInfo.UserStatus);
                            }
                        }
                        else
                        {
                            List<ItemUserInfo> parentItemUsers = pi.ItemUserInfo.Where(u => u.PrincipalID == userID).ToList();
                            if (parentItemUsers.Count > 0)
                            {
                                ItemUserInfo parentInfo = GetHighestAccessRightUserInfo(parentItemUsers);
                                pi.Status = GetGridStatus(parentInfo.UserStatus);
                            }
                        }
                        // Draft parents are dropped unless the user holds AccessRight 1 in the
                        // parent's own ItemUserInfo. A dropped parent is left out of both the list
                        // and AppearsIn, and the separator is not advanced.
                        if (pi.Status == DashboardStatusEnum.Draft && pi.ItemUserInfo.Where(u => u.PrincipalID == userID && u.AccessRight == 1).Count() <= 0)
                        {
                            continue;
                        }
                        list.Add(pi);
                        item.AppearsIn += seperator + pi.DocID + "=" + pi.Subject;
                        seperator = "|";
                    }
                    // ParentItems now holds only the parents that survived the draft filter.
                    item.ParentItems = list;
                }
                if (item.SubItems != null)
                {
                    for (int i = 0; i < item.SubItems.Count; i++)
                    {
                        SelraNia.Shared.Web.Common.Entities.Item si = item.SubItems[i];
                        // Sub-items are processed with checkRights false and no team, so this call
                        // never nulls them. Their attachment binary data is then cleared.
                        SetUserInfoToItem(ref si, userID, false, ref fields);
                        foreach (var att in si.Attachments)
                        {
                            if (att.BinaryData != null)
                            {
                                att.BinaryData = null;
                            }
                        }
                        // Stores the local reference back into the list.
                        item.SubItems[i] = si;
                    }
                }
                // Attachments are filtered before ReCalcPersonalInfo runs on the item.
                GetUserAttachments(item, userID);
                item.ReCalcPersonalInfo();
                // After all other work, a draft is hidden from a user whose best row has
                // AccessRight above 1, meaning the user is not its creator.
                if (checkRights && uinfo.UserStatus == DashboardStatusEnum.Draft && uinfo.AccessRight > 1)
                {
                    Log.Debug($"Item {item.DocID} is draft and user {userID} is not the creator");
                    item = null;
                }
            }
            else
            {
                // With no row, the item is hidden only when rights are checked and the user is not
                // principal 1. Otherwise it is shown as viewer-level access in ActionBox.
                if (checkRights && userID != 1)
                {
                    Log.Debug($"User {userID} has no right on item {item.DocID}");
                    item = null;
                }
                else
                {
                    // On-time status uses the raw status, and it must run before Status is
                    // overwritten with its grid form on the next line.
                    item.OnTimeStatus = GetOnTimeStatus(item.Status, item, 3);
                    item.Status = GetGridStatus(item.Status);
                    item.Folder = new IDNameItem(100, "ActionBox");
                }
            }
        }
        /// <summary>
        /// Returns true when any field listed in the IgnoreImplicitRightFieldIDs server setting has
        /// the value "1". Example: the setting "12, 40" becomes ["12","40"], and an item whose
        /// field 40 holds "1" returns true. A null item or an exception returns false; the
        /// exception is logged.
        /// </summary>
        public bool IgnoreImplicitRight(SelraNia.Shared.Web.Common.Entities.Item item)
        {
            bool IgnoreImplicitRight = false;
            if (item != null)
            {
                string ignoreImplicitRightFieldIDsString = SettingsModal.Modal.GetServerSettings("IgnoreImplicitRightFieldIDs", "");
                try
                {
                    var ignoreImplicitRightFieldIDs = ignoreImplicitRightFieldIDsString.Replace(" ", "").Split(',').ToList();
                    var ff = item.FieldsValues;
                    var ignoreImplicitRightFields = ff.Where(fv => ignoreImplicitRightFieldIDs.Contains(fv.FieldID.ToString()) && fv.Value == "1").ToList();
                    IgnoreImplicitRight = ignoreImplicitRightFields.Count > 0;
                }
                catch (Exception ex)
                {
                    Log.Error("IgnoreImplicitRight faild! DocID: " + item.DocID + ", IgnoreImplicitRightFieldIDs: " + ignoreImplicitRightFieldIDsString, ex);
                }
            }
            return IgnoreImplicitRight;
        }
        /// <summary>
        /// The creator keeps every attachment. Anyone else keeps an attachment only if it is
        /// allowed through the Edit list (Rights rows with AccessRight 1), the Approve list (TO) or
        /// the View list (CC).
        /// </summary>
        public void GetUserAttachments(SelraNia.Shared.Web.Common.Entities.Item item, long userID)
        {
            try
            {
                if ((item.CreatedBy.ID == userID))
                    //return all the attachments if the user is the creator of the document
                    return;
                else
                {
                    List<Attachment> actualAttachments = new List<Attachment>();
                    foreach (Attachment attachment in item.Attachments)
                    {
                        // The short-circuiting || stops at the first list that grants access. The
                        // Rights and TO lists are rebuilt for each attachment.
                        if (IsAttachmentPermissionByType(attachment,
                            item.Rights.Where(x => x.AccessRight == 1).Select(x => new IDNameItem(x.ID, x.Name)).ToList(),
                            userID, DocRightsEnum.Edit) ||
                            IsAttachmentPermissionByType(attachment,
                            item.TO.Select(u => new IDNameItem(u.ID, u.Name)).ToList(),
                            userID, DocRightsEnum.Approve) ||
                            IsAttachmentPermissionByType(attachment,
                            item.CC, userID, DocRightsEnum.View))
                        { 
                            actualAttachments.Add(attachment);
                            
                        }
                        else
                        {
                            Log.DebugFormat("GetUserAttachments : The principal dont have permission to show attachment. PrincipalID:{0} , AttachID:{1}", userID, attachment.AttachID);
                        }
                    }
                    item.Attachments = actualAttachments;
                }
            }
            catch (Exception er)
            {
                Log.Error($"GetUserAttachments Failed. PrincipalID:{userID}DocID{item.DocID}+", er);
                // On any failure the user gets an empty attachment list, not the unfiltered one.
                item.Attachments = new List<Attachment>();
            }
        }
        /// <summary>
        /// return true if user in users.
        /// return true if permission specified by type exist and it applied to all principals.
        /// return false if principal is not in users or permission is applied but not to principal        
        /// </summary>
        /// <param name="attachment"></param>
        /// <param name="users"></param>
        /// <param name="userID"></param>
        /// <param name="permissionType"></param>
        /// <returns></returns>
        private bool IsAttachmentPermissionByType(Attachment attachment, List<IDNameItem> users, long userID, DocRightsEnum permissionType)
        {
            //loop over users and find the user specified by userID
            bool isUserMatched = false;
            //loop over viewAttachments and find the matched attachID and PermissionTypeID
            bool isAttachmentHasSaperatePermisssion = false;
            // Set only when a matching permission row of this type names the user as its
            // principal.
            bool attachForInvloved = false;
            foreach (IDNameItem user in users)
            {
                if (user.ID == userID)
                {
                    isUserMatched = true;
                    foreach (ABAttachentPermission viewAttachment in attachment.ViewAttachment)
                    {
                        // Only permission rows for this attachment and of the requested type
                        // count. Rows of other types do not restrict access through this list.
                        if (viewAttachment.AttachID == attachment.AttachID && (viewAttachment.PermissionType == (int)permissionType))
                        {
                            isAttachmentHasSaperatePermisssion = true;
                            if (viewAttachment.PrincipalID == userID)
                            {
                                attachForInvloved = true;
                            }
                        }
                    }
                    // Only the first entry with the user's ID is examined.
                    break;
                }
            }
            // Example: the user is in CC, and the attachment has View rows for principals 7 and 9.
            // User 9 gets true, user 8 gets false, and with no View rows at all, any CC member
            // gets true.
            return isUserMatched && ((isAttachmentHasSaperatePermisssion == false) || (isAttachmentHasSaperatePermisssion & attachForInvloved));
        }

        /// <summary>
        /// True when the item's value for the GroupFieldID setting (default -1) has a Key equal to
        /// the Name of one of the user's group lookup values. An item without that field value
        /// returns false.
        /// </summary>
        private bool IsItemInTeam(SelraNia.Shared.Web.Common.Entities.Item item, long teamID, long userID)
        {
            bool itemInTeam = false;
            if (teamID > 0)
            {
                int groupField = SettingsModal.Modal.GetServerSettings("GroupFieldID", -1);
                FieldValue val = item.FieldsValues.Find(i => i.FieldID == groupField);
                GroupItem groupsForThisPrincipal = GetGroups(userID, false);
                if (val != null)
                {
                    itemInTeam = groupsForThisPrincipal.GroupLookupValues.Exists(i => i.Name == val.Key);
                }
            }
            return itemInTeam;
        }

        /// <summary>
        /// Logging wrapper around DocLogic.HasImplicitRightInt. SetUserInfoToItem treats a result
        /// above 0 as a right and 2 as a subordinate right.
        /// </summary>
        private int HasImplicitRight(long docID, long userID)
        {
            Log.Debug($"entering HasImplicitRight, docID: {docID}, userID: {userID}");
            int result = SelraNia.Common.Config.GlobalSettings.Logic.DocLogic.HasImplicitRightInt(docID, userID);
            Log.Debug("Exiting HasImplicitRight, result: " + result);
            return result;
        }
        /// <summary>
        /// Maps each postponed status to its base status; any other value is returned unchanged.
        /// </summary>
        private int GetGridStatus(int status)
        {
            switch (status)
            {
                case DashboardStatusEnum.PostponedDraft:
                    status = DashboardStatusEnum.Draft;
                    break;
                case DashboardStatusEnum.PostponedReceived:
                    status = DashboardStatusEnum.Received;
                    break;
                case DashboardStatusEnum.PostponedInProgress:
                    status = DashboardStatusEnum.InProgress;
                    break;
                case DashboardStatusEnum.PostponedCompleted:
                    status = DashboardStatusEnum.Completed;
                    break;
                case DashboardStatusEnum.PostponedRejected:
                    status = DashboardStatusEnum.Rejected;
                    break;
                case DashboardStatusEnum.PostponedProcessInputReceived:
                    status = DashboardStatusEnum.ProcessInputReceived;
                    break;
                case DashboardStatusEnum.PostponedProcessInputSent:
                    status = DashboardStatusEnum.ProcessInputSent;
                    break;
            }
            return status;
        }
        /// <summary>
        /// Inverse of GetGridStatus, applied only to Action documents; other document types and
        /// statuses pass through unchanged.
        /// </summary>
        private int GetOriginalStatus(int docType, int status)
        {
            if (docType == DashboardDocTypeEnum.Action)
            {
                switch (status)
                {
                    case DashboardStatusEnum.Draft:
                        status = DashboardStatusEnum.PostponedDraft;
                        break;
                    case DashboardStatusEnum.Received:
                        status = DashboardStatusEnum.PostponedReceived;
                        break;
                    case DashboardStatusEnum.InProgress:
                        status = DashboardStatusEnum.PostponedInProgress;
                        break;
                    case DashboardStatusEnum.Completed:
                        status = DashboardStatusEnum.PostponedCompleted;
                        break;
                    case DashboardStatusEnum.Rejected:
                        status = DashboardStatusEnum.PostponedRejected;
                        break;
                    case DashboardStatusEnum.ProcessInputReceived:
                        status = DashboardStatusEnum.PostponedProcessInputReceived;
                        break;
                    case DashboardStatusEnum.ProcessInputSent:
                        status = DashboardStatusEnum.PostponedProcessInputSent;
                        break;
                }
            }
            return status;
        }
        /// <summary>
        /// Checks are ordered. A cached template without a due date gives NotApplicable. Done
        /// statuses, WaitingForApproval for a viewer (accessRight 3), or a draft with no due date
        /// give DoneWithinTarget. Missing dates give NotApplicable, and a due date before now gives
        /// Late. A zero-day span gives NotApplicable; otherwise less than a quarter of the span
        /// remaining gives InJeopardy.
        /// </summary>
        private int GetOnTimeStatus(int userStatus, SelraNia.Shared.Web.Common.Entities.Item item, int accessRight)
        {

            HashSet<int> donestatuses = new HashSet<int>
                {
                (DashboardStatusEnum.Completed), (DashboardStatusEnum.Rejected),
                (DashboardStatusEnum.ProcessInputReceived), (DashboardStatusEnum.ProcessInputSent),
                (DashboardStatusEnum.PostponedCompleted),(DashboardStatusEnum.PostponedRejected),
                (DashboardStatusEnum.PostponedProcessInputReceived), (DashboardStatusEnum.PostponedProcessInputSent),
                (DashboardStatusEnum.Forwarded) };
            DateTime? startDate = item.StartDate;
            DateTime? dueDate = item.DueDate;
            bool isViewer = accessRight == 3;
            bool useDateTime = DashboardModal.Modal.UseDateTime(item.Template.ID, null);

            // With date-time mode the comparison uses the current time, so an item due earlier
            // today is already Late. Otherwise midnight today is used, and such an item is not yet
            // Late.
            DateTime dt = useDateTime ? DateTime.Now : DateTime.Today;
            int res = (int)DashboardOnTimeStatusEnum.InTarget;
            if (item.Template.ID > 0) // not for SimpleForms
            {
                var temp = Shared.Web.Common.Entities.EntityBaseCache<FullTemplate>.GetItem(item.Template.ID);
                if (temp != null)
                {
                    if (!temp.HasDueDate)
                        return (int)DashboardOnTimeStatusEnum.NotApplicable;
                }
            }
            if (donestatuses.Contains(userStatus) || (userStatus == DashboardStatusEnum.WaitingForApproval && isViewer) || (!dueDate.HasValue && (userStatus == DashboardStatusEnum.Draft || userStatus == DashboardStatusEnum.PostponedDraft)))
            {
                res = (int)DashboardOnTimeStatusEnum.DoneWithinTarget;
            }
            else if (!dueDate.HasValue || !startDate.HasValue)
            {

                res = (int)DashboardOnTimeStatusEnum.NotApplicable;
            }
            else if (dueDate.Value < dt)
            {
                //past due date
                res = (int)DashboardOnTimeStatusEnum.Late;
            }
            else if ((dueDate - startDate).Value.Days == 0)
            {
                res = (int)DashboardOnTimeStatusEnum.NotApplicable;
            }
            else if ((((double)(dueDate - dt).Value.Days / (dueDate - startDate).Value.Days) < 0.25))
            {
                res = (int)DashboardOnTimeStatusEnum.InJeopardy;
            }
            else
            {
                res = (int)DashboardOnTimeStatusEnum.NotApplicable;
            }
            return res;
        }
        /// <summary>
        /// Returns the row with the smallest AccessRight number, which outranks higher numbers
        /// here, e.g. 1 over 2 or 3. Ties keep the earliest row, and the list must not be empty.
        /// </summary>
        private ItemUserInfo GetHighestAccessRightUserInfo(List<SelraNia.Shared.Web.Common.Entities.ItemUserInfo> userInfoList)
        {
            SelraNia.Shared.Web.Common.Entities.ItemUserInfo uinfo = userInfoList[0];
            if (userInfoList.Count > 1)
            {
                //preffer item opened in Receiver and Recepient Role 
                for (int i = 1; i < userInfoList.Count; i++)
                {
                    if (userInfoList[i].AccessRight < uinfo.AccessRight)
                    {
                        uinfo = userInfoList[i];
                    }
                }
            }
            return uinfo;
        }
    }
}
