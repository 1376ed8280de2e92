/*
 * Handles what happens around an item change: finding the users involved, marking the item unread
 * for them, queuing refresh notices for polling clients, logging feature usage and raising
 * distribution events. It also manages groups and team members and looks up vacations by date.
 * AddToPollingQueue drives the item path. It gets user IDs from GetUserIdsForPolling, resets read
 * state through SetIsReadForItem and setIsRead when no transaction is open, then writes one queue
 * row for the controller-client users. The group methods turn a delegateID of -1 into the current
 * principal and check delegation rights through DashboardModal before calling stored procedures.
 */
using SelraNia.Common.Entities;
using SelraNia.Common.ExitPoints;
using SelraNia.Common.Logging;
using SelraNia.Common.Types;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Server.Logic;
using SelraNia.Shared.Resources.Messages;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Templates;
using SelraNia.Shared.Web.Common.ExitPoints;
using SelraNia.Shared.Web.Common.Helpers;
using SelraNia.Shared.Web.Resources;
using Dapper;
using NPoco;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using User = SelraNia.Common.Entities.User;
using DbType = System.Data.DbType;
using TopSql = SelraNia.Shared.Web.Common.Entities.TopSql;

namespace SelraNia.Server.Data.Dashboard
{
    public partial class ServerWebModal : BaseModal
    {
        /// <summary>
        /// Does the work only when at least one IEntityEvents or IItemEvents exit point module is
        /// loaded. It builds newItem from item with TO replaced by recipients and, if asked, the
        /// user added to CC. It then runs the SendItem exit point with no old items.
        /// </summary>
        private void PrepareDataAndRunExitPointsForForwardIfNeeded(long userID, Item item, List<IDNameItemWithStatus> recipients, bool addUserAsCC, bool dispatcherMode)
        {
            IList<IExitPointModule<IEntityEvents>> entitiesModules = ExitPointsManager.Instance.LoadModules<IEntityEvents>();
            IList<IExitPointModule<IItemEvents>> itemsModules = ExitPointsManager.Instance.LoadModules<IItemEvents>();

            if ((entitiesModules != null && entitiesModules.Count > 0) || (itemsModules != null && itemsModules.Count > 0))
            {
                // Templates are loaded only inside this branch, so the lookup is not paid for when
                // no module would use them.
                TemplatesFields templates = TemplateModal.Modal.GetTemplates(userID, false, dispatcherMode);

                List<Item> oldItems = null;
                Item newItem = item.Copy(false, false);
                newItem.TO = recipients;
                if (addUserAsCC)
                {
                    PrincipalItem user = DashboardModal.Modal.GetPrincipal(userID, false, false);
                    // Checks CC by ID so a user who is already in CC is not added a second time.
                    if (!newItem.CC.Select(x => x.ID).Contains(userID))
                    {
                        newItem.CC.Add(new IDNameItem(userID, user.PrincipalName));
                    }
                }
                // oldItems stays null here because a forward has no earlier item state to pass to
                // the exit point.
                RunExitPoint(ref newItem, ref oldItems, templates, ItemEvent.SendItem, false, null);
            }
        }

        /// <summary>
        /// Builds a one-element TaskComplete array for a delegation complete call. Comment and
        /// RichComment get the same text only for Reject; other actions leave them at their
        /// default. The action param is 0, the completion time is local DateTime.Now and the item
        /// is not sent to the recycle bin.
        /// </summary>
        private TaskComplete[] CreateCompleteParams(CompleteActionEnum completeAction, string comment)
        {
            TaskComplete[] delegationCompleteParams = new TaskComplete[1];
            if (completeAction == CompleteActionEnum.Reject)
            {
                delegationCompleteParams[0].Comment = comment;
                delegationCompleteParams[0].RichComment = comment;
            }
            delegationCompleteParams[0].CompleteAction = completeAction;
            delegationCompleteParams[0].CompleteParam = 0;
            delegationCompleteParams[0].DateComplete = DateTime.Now;
            delegationCompleteParams[0].MoveToRecycle = false;
            return delegationCompleteParams;
        }

        /// <summary>
        /// Returns From first, then TO IDs not yet in the list, then CC IDs not yet in the list. A
        /// null From starts the list empty. Example: From=5, TO=[5,7], CC=[7,9] gives [5,7,9].
        /// </summary>
        public List<long> GetUserIdsForPolling(Item item)
        {
            var userIDs = item.From == null ? new List<long>() : new List<long> {item.From.ID};
            var usersDic = userIDs.ToDictionary(x => x, x => x);
            userIDs.AddRange(item.TO.Where(x => !usersDic.ContainsKey(x.ID)).Select(x => x.ID));
            // The dictionary is rebuilt after TO is added, so CC entries are checked against both
            // From and TO.
            usersDic = userIDs.ToDictionary(x => x, x => x);
            userIDs.AddRange(item.CC.Where(x => !usersDic.ContainsKey(x.ID)).Select(x => x.ID));
            return userIDs;
        }

        /// <summary>
        /// Uses principalIDs as given when the caller passes them, and otherwise computes the
        /// polling users from the item.
        /// </summary>
        public void SetIsReadForItem(Item item, List<long> principalIDs = null)
        {
            List<long> userIDs = principalIDs ?? GetUserIdsForPolling(item);
            bool setIsReadSucceeded = setIsRead(item.DocID, item.ItemUserInfo, userIDs);

            // The cached item is dropped only when at least one user's read state was reset, so
            // the next read reloads that state.
            if (setIsReadSucceeded)
            {
                SelraNia.Shared.Web.Common.Entities.EntityBaseCache<Item>.RemoveItem(item.DocID);
            }
        }

        /// <summary>
        /// Marks docID unread for every principal in userIDs except the one in the current thread
        /// session. Principals already unread in usersList are skipped. Principals with no entry in
        /// usersList, or with IsRead true, get SetIsRead(..., false) for this single doc. Returns
        /// true as soon as one such call is made.
        /// </summary>
        public bool setIsRead(long docID, List<ItemUserInfo> usersList, List<long> userIDs)
        {
            bool addedToPolling = false;
            // Stays -1 if the session lookup throws, so no real principal is skipped and the
            // acting user is reset as well.
            long currentPrincipalID = -1;
            try
            {
                CommonSessionInfo sessionState = CommonSessionInfo.GetThreadSession();
                currentPrincipalID = sessionState.AccountID;
            }
            catch (Exception ex)
            {
                Log.Error("Can't get DelegateID for item: " + docID, ex);
            }
            Log.Debug("Setting isRead true for item: " + docID + " and for principal: " + currentPrincipalID);

            foreach (long principalID in userIDs)
            {
                if (principalID != currentPrincipalID)
                {
                    ItemUserInfo userState = usersList.Find(u => u.PrincipalID == principalID);
                    // A missing ItemUserInfo is treated like a read item, so users with no stored
                    // state are also reset.
                    if (userState == null || userState.IsRead)
                    {
                        SetIsRead(principalID, new List<long> { docID }, false);
                        addedToPolling = true;
                    }
                }
            }

            return addedToPolling;
        }

        /// <summary>
        /// Records a refresh notice for the item's users and logs feature usage. Every exception is
        /// logged and swallowed, so callers never see a failure here.
        /// </summary>
        public void AddToPollingQueue(Item item, FeatureCode featureCode, DistributionEntityTypeEnum entityType = DistributionEntityTypeEnum.Item, DistributionEventTypeEnum eventType = DistributionEventTypeEnum.RefreshRequired)
        {
            try
            {
                var clientUsers = new List<string>();
                List<long> userIDs = GetUserIdsForPolling(item);
                if (entityType == DistributionEntityTypeEnum.Item)
                {
                    using (ConnectionContext cc = ConnectionContext.Current)
                    {
                        // Read state is reset only when the current connection context has no open
                        // transaction. Inside a transaction this step is skipped and the queue
                        // insert still runs.
                        if (cc.TransactionCount <= 0)
                        {
                            SetIsReadForItem(item, userIDs);
                        }
                    }
                }


                // When AddUpdatesToWebUsers returns true, clientUsers stays empty and no queue row
                // is written. Only the false branch collects recipients.
                if (!AddUpdatesToWebUsers())
                {
                    var clientUsersList = new List<string>();
                    var logic = new PrincipalLogic();
                    var users = logic.GetPrincipals(userIDs.ToArray());
                    foreach (var user in users)
                    {

                        // Only principals whose UserClient is Controller are queued. Other client
                        // types get no polling row.
                        if ((user as User).UserClient == ClientType.Controller)
                        {
                            clientUsersList.Add(user.EntityID.ToString());
                        }
                    }
                    clientUsers = clientUsersList;
                }
                if (clientUsers.Count > 0)
                {
                    // The procedure gets the IDs as one comma-separated string, for example users
                    // 12 and 40 become "12,40".
                    var usersList = String.Join(",", clientUsers);
                    Sql dashSql = TopSql.StoredProcedures.SelraNia.DASHAddToPollingQueue(item.DocID, (int)entityType, (int)eventType, usersList);
                    Database dash = GetDB();
                    dash.Execute(dashSql);
                }

                //Add Feature Usage
                var principal = BusinessLogic.PrincipalInfo.GetPrincipal(false, false);
                // Usage is logged under principal 0 when there is no current principal or its ID
                // is not positive.
                long principalID = 0;
                if (principal != null)
                {
                    if (principal.PrincipalID > 0)
                    {
                        principalID = principal.PrincipalID;
                    }
                }
                // The whole item is serialized to JSON as the usage payload.
                FeatureLogic.Instance.LogFeatureUsage(featureCode, principalID, JSONHelper.ToJSON(item));
            }
            catch (Exception ex)
            {
                Log.Error("Failed adding doc " + item.DocID + " to polling queue", ex);
            }
        }

        /// <summary>
        /// Runs the DeleteOldFeatureUsageEntries procedure. Errors are logged and not rethrown.
        /// </summary>
        public void DeleteOldFeatureUsageEntries()
        {
            try
            {
                Database db = GetDB();
                db.Execute("; EXEC DeleteOldFeatureUsageEntries");
            }
            catch (Exception ex)
            {
                Log.Error("Failed delete old feature usage entries", ex);
            }
        }

        /// <summary>
        /// Runs the DeleteOldPollingQueueEntries procedure. Errors are logged and not rethrown.
        /// </summary>
        public void DeleteOldPollingEntries()
        {
            try
            {
                Database db = GetDB();
                db.Execute("; EXEC DeleteOldPollingQueueEntries");
            }
            catch (Exception ex)
            {

                Log.Error("Failed delete old polling queue entries", ex);
            }
        }

        public void Distribute(Item item, DistributionEventTypeEnum distributionEventTypeEnum = DistributionEventTypeEnum.RefreshRequired)
        {
            // Informal items keep their stored status. Other doc types are mapped through
            // GetOriginalStatus before the status is cast to StatusEnum.
            int originalStatus = item.DocType == (int)DocTypeEnum.Informal ? item.Status : this.GetOriginalStatus(item.DocType, item.Status);
            this.Distribute(item.DocID, (StatusEnum)originalStatus, distributionEventTypeEnum);
        }

        public void Distribute(long docID, StatusEnum status, DistributionEventTypeEnum distributionEventTypeEnum = DistributionEventTypeEnum.RefreshRequired)
        {
            // Adds the doc to the connection context's distribution collection and distributes at
            // once, without waiting for later additions.
            DistributionCollection collection = ConnectionContext.GetDistributionCollection();
            collection.Add(docID, distributionEventTypeEnum, status);
            collection.Distribute();
        }

        public long GetDelegateFirstGroup(long delegateID)
        {
            // -1 stands for the current principal in all the group methods.
            if (delegateID == -1)
            {
                delegateID = BusinessLogic.PrincipalInfo.GetPrincipal(false, false).PrincipalID;
            }
            Log.Debug("Entering GetDelegateFirstGroup parameters are: delegateID: " + delegateID);
            long groupID = -1;
            // Passes false so groups are not limited to the manager-only filter. The result is the
            // ID of the first returned group, or -1 when access is refused or no group comes back.
            GroupItem groups = this.GetGroups(delegateID, false);
            if (groups != null && groups.GroupNames != null && groups.GroupNames.Count > 0)
            {
                DelegateItem di = groups.GroupNames[0];
                groupID = di.ID;
            }
            Log.Debug("Exiting GetDelegateFirstGroup GroupID: " + groupID);
            return groupID;
        }

        public GroupItem GetGroups(long delegateID, bool isManagerOnly = true)
        {
            if (delegateID == -1)
            {
                delegateID = BusinessLogic.PrincipalInfo.GetPrincipal(false, false).PrincipalID;
            }
            Log.Debug("Entering GetGroups parameters are: delegateID: " + delegateID + ", isManagerOnly: " + isManagerOnly);
            GroupItem groupsItem = new GroupItem();
            // Access is granted when delegateID is not a delegate, is a delegate of the caller, or
            // is the caller's employee. Otherwise an empty GroupItem with unset lists is returned.
            if (!DashboardModal.Modal.IsDelegate(delegateID) || DashboardModal.Modal.IsMyDelegate(delegateID) || DashboardModal.Modal.IsMyEmployee(delegateID))
            {
                DynamicParameters parameters = new DynamicParameters();
                parameters.Add("@DelegateID", delegateID, DbType.Int32, ParameterDirection.Input);
                parameters.Add("@IsManagerOnly", isManagerOnly, DbType.Boolean, ParameterDirection.Input);
                SqlConnection con = GetConn();
                // DASHGetGroups returns four result sets. They are read in order as group names,
                // direct members, indirect members and lookup values, so this order must match the
                // procedure's output.
                using (SqlMapper.GridReader reader = con.QueryMultiple("DASHGetGroups", parameters, commandType: CommandType.StoredProcedure))
                {
                    groupsItem.GroupNames = reader.Read<DelegateItem>().ToList();
                    groupsItem.GroupMembers = reader.Read<GroupMember>().ToList();
                    groupsItem.GroupMembersIndirect = reader.Read<GroupMember>().ToList();
                    groupsItem.GroupLookupValues = reader.Read<DelegateItem>().ToList();
                }
            }
            // GroupNames is null when access was refused, and the log then shows an empty ID list.
            string groupIDs = groupsItem.GroupNames != null ? LogJoinList(groupsItem.GroupNames.Select(x => x.ID.ToString())) : "";
            Log.Debug("Exiting GetGroups Groups IDs: " + groupIDs);
            return groupsItem;
        }

        public GroupItem SaveGroup(long delegateID, long groupID, string groupName, List<GroupMember> members)
        {
            if (delegateID == -1)
            {
                delegateID = BusinessLogic.PrincipalInfo.GetPrincipal(false, false).PrincipalID;
            }
            Log.Debug("Entering SaveGroup parameters are: delegateID: " + delegateID + ", groupID: " + groupID +
                ", groupName: " + groupName + ", member count: " + members.Count);
            GroupItem groupItem = new GroupItem();
            // Same rights check as GetGroups, except an admin caller passes regardless of the
            // delegate relationship.
            if ((BusinessLogic.PrincipalInfo.GetPrincipal(false, false).IsAdmin || (!DashboardModal.Modal.IsDelegate(delegateID) || DashboardModal.Modal.IsMyDelegate(delegateID)) || DashboardModal.Modal.IsMyEmployee(delegateID)))
            {
                Database dashDB = WebModal.Modal.GetDB();

                // A negative groupID means create. The procedure returns the new group row, and a
                // missing row or an ID of 0 or less is reported as a duplicate group name.
                if (groupID < 0)
                {
                    var sql = TopSql.StoredProcedures.SelraNia.GroupCreate(delegateID, groupName, string.Empty, string.Empty, (int)PrincipalTypeEnum.Group);
                    var groups = dashDB.Query<DelegateItem>(sql).ToList();
                    var di = groups.SingleOrDefault();
                    groupID = di != null ? di.ID : -1;
                    if (groupID <= 0)
                    {
                        throw new LogicException(Errors.ErrorGroupDuplicateName, ServerErrorCodes.GroupDuplicateName);
                    }
                }

                // Members are rewritten only for group IDs above 1. The relation rebuild below
                // still runs either way.
                if (groupID > 1)
                {
                    List<string> managers = new List<string>();
                    List<string> delegates = new List<string>();

                    for (int i = 0; i < members.Count; i++)
                    {
                        // Roles are compared with the WebCaptions.Manager text. Everything else
                        // counts as a delegate unless the same ID was already listed as manager
                        // earlier in members. For example, [(7,Manager),(7,User)] gives managers
                        // [7] and delegates [].
                        if (members[i].Role == WebCaptions.Manager)
                        {
                            managers.Add(members[i].MemberID.ToString());
                        }
                        else if (!managers.Contains(members[i].MemberID.ToString()))
                        {
                            delegates.Add(members[i].MemberID.ToString());
                        }
                    }
                    // The group's own ID is dropped from both lists so the group is never saved as
                    // its own member.
                    managers.RemoveAll((string i) => { return i == groupID.ToString(); });
                    delegates.RemoveAll((string i) => { return i == groupID.ToString(); });

                    var sql1 = TopSql.StoredProcedures.SelraNia.GroupUpdate(delegateID, groupID, groupName, String.Join(",", managers.ToArray()), String.Join(",", delegates.ToArray()));
                    groupItem.GroupMembers = dashDB.Query<GroupMember>(sql1).ToList();
                    groupItem.GroupNames = new List<DelegateItem> {
                          new DelegateItem {
                             ID = groupID,
                             Name = groupName
                          }
                       };
                }

                // _executeLock keeps relation rebuilds from this instance's callers from running
                // at the same time.
                lock (_executeLock)
                {
                    var sql1 = ";EXEC UpdateGroupMembersRelationsForGroup " + groupID;
                    dashDB.Execute(sql1);
                }
            }
            // Falls back to ID -1 and name "null" for the exit log when no group name was set.
            DelegateItem groupName1 = groupItem.GroupNames.Count <= 0 ? new DelegateItem { ID = -1, Name = "null" } : groupItem.GroupNames[0];
            Log.Debug("Exiting SaveGroup Group ID: " + groupName1.ID + ", Group Name: " + groupName1.Name);
            // The user cache is cleared after every save that reaches this point, whether or not
            // the rights check passed.
            UserModal.Modal.RemoveFromCache();
            return groupItem;
        }

        public void DisableGroup(long delegateID, long groupID)
        {
            if (delegateID == -1)
            {
                delegateID = BusinessLogic.PrincipalInfo.GetPrincipal(false, false).PrincipalID;
            }
            Log.Debug("Entering DisableGroup parameters are: delegateID: " + delegateID + ", groupID: " + groupID);
            // When the rights check fails the method returns without error. For group IDs of 1 or
            // less nothing is deleted.
            if (!DashboardModal.Modal.IsDelegate(delegateID) || DashboardModal.Modal.IsMyDelegate(delegateID) || DashboardModal.Modal.IsMyEmployee(delegateID))
            {
                if (groupID > 1)
                {
                    Database dashDB = WebModal.Modal.GetDB();
                    var sql = TopSql.StoredProcedures.SelraNia.GroupDelete(delegateID, groupID);
                    var groups = dashDB.Query<DelegateItem>(sql).ToList();
                    var di = groups.SingleOrDefault();
                    // The procedure's returned row confirms the delete. A missing row or an ID of
                    // 0 or less is logged and raised as a generic unhandled-error exception.
                    groupID = di != null ? di.ID : -1;

                    if (groupID <= 0)
                    {
                        Log.Error("Failure in DisableGroup - " + (di != null ? di.Name : "null") + "!!!");
                        throw new Exception(Errors.UnhandledException);
                    }
                }
            }
            Log.Debug("Exiting DisableGroup Group ID: " + groupID);
        }

        public List<GroupMember> AddOrRemoveTeamMember(long delegateID, long groupID, long memberID, int memberRole, string action)
        {
            if (delegateID == -1)
            {
                delegateID = BusinessLogic.PrincipalInfo.GetPrincipal(false, false).PrincipalID;
            }
            Log.Debug("Entering AddTeamMember parameters are: delegateID: " + delegateID + ", groupID: " + groupID +
                  ", memberID: " + memberID + ", memberRole: " + memberRole + ", action: " + action);
            List<GroupMember> groupMembersItem = null;
            // After the rights check, delegateID must itself be a Manager in groupID. Each failed
            // check logs at debug level and returns null rather than throwing.
            if (!DashboardModal.Modal.IsDelegate(delegateID) || DashboardModal.Modal.IsMyDelegate(delegateID) || DashboardModal.Modal.IsMyEmployee(delegateID) || BusinessLogic.PrincipalInfo.GetPrincipal(false, false).IsAdmin)
            {
                Database dashDB = WebModal.Modal.GetDB();
                // groupID and delegateID are longs placed straight into the SQL text. Only groups
                // whose principal row has Authentication = 2 are matched.
                string currRoleSql = $@"SELECT GM.AccessRight
FROM ABGroupMembers GM
INNER JOIN ABPrincipals P ON P.PrincipalID = GM.GroupID AND P.Authentication = 2
WHERE GroupID = {groupID} AND MemberID = {delegateID}";
                List<int> currRole = dashDB.Fetch<int>(currRoleSql);
                // No row means delegateID is not a member of that group, and null is returned.
                if (currRole.Count > 0)
                {
                    if (currRole[0] == (int)GroupMemberRoleEnum.Manager)
                    {
                        // memberID must be other than -1 and must exist in ABPrincipals.
                        if (memberID != -1 && dashDB.FetchWhere<TopSql.ABPrincipal>(p => p.PrincipalID == memberID).Count > 0)
                        {
                            if (memberRole == (int)GroupMemberRoleEnum.Manager || memberRole == (int)GroupMemberRoleEnum.User)
                            {
                                var member = new TopSql.ABGroupMember() { GroupID = groupID, MemberID = memberID, AccessRight = memberRole };
                                // Any existing membership row is deleted first. "Add" then inserts
                                // a fresh row with the new role, so it also changes the role of an
                                // existing member. Any other action text only removes the member.
                                if (dashDB.FetchWhere<TopSql.ABGroupMember>(gm => gm.GroupID == groupID && gm.MemberID == memberID).Count > 0)
                                {
                                    dashDB.DeleteWhere<TopSql.ABGroupMember>("GroupID = @GroupID AND MemberID = @MemberID", new { GroupID = groupID, MemberID = memberID });
                                }
                                // The comparison is exact and case-sensitive, so "add" acts as a
                                // removal.
                                if (action == "Add")
                                {
                                    dashDB.Insert(member);
                                }
                                // Relations are rebuilt before the member list is read back, so
                                // the returned list reflects the change.
                                string sql = "EXEC dbo.UpdateGroupMembersRelationsForGroup " + groupID;
                                dashDB.Execute(sql);
                                // A null AccessRight is reported as RoleID 4.
                                string membersSql = @"SELECT GR.GroupID, GR.MemberID, P.PrincipalName AS MemberName, COALESCE(GR.AccessRight, 4) AS RoleID
FROM ABGroupMembers GR
INNER JOIN ABPrincipals P ON GR.MemberID = P.PrincipalID
WHERE GR.GroupID = " + groupID;
                                groupMembersItem = dashDB.Fetch<GroupMember>(membersSql);
                            }
                            else
                            {
                                Log.Debug("memberRole " + memberRole + " is not a legal number");
                                return null;
                            }
                        }
                        else
                        {
                            Log.Debug("memberID " + memberID + " is not a legal ID");
                            return null;
                        }
                    }
                    else
                    {
                        Log.Debug("User " + delegateID + " has no manager rights in group " + groupID);
                        return null;
                    }
                }
                else
                {
                    Log.Debug("Group " + groupID + " with user " + delegateID + " doesnt exist");
                    return null;
                }
            }
            Log.Debug("Exiting AddTeamMember Group ID: " + groupID + ", Members count: " + (groupMembersItem != null ? groupMembersItem.Count : 0));
            return groupMembersItem;
        }

        /// <summary>
        /// All vacation rows are fetched once and kept in EntityBaseCache under "Vacations", and
        /// later calls filter the cached list.
        /// </summary>
        public List<TopSql.ABVacation> GetVacationsByDate(DateTime date)
        {
            Log.Debug("Entering GetVacationsByDate, dueDate: " + date.ToString());
            string name = "Vacations";
            List<TopSql.ABVacation> vacations = EntityBaseCache<TopSql.ABVacation>.GetItems(name);
            if (vacations == null)
            {
                Database dash = GetDB();
                vacations = dash.Fetch<TopSql.ABVacation>();
                EntityBaseCache<TopSql.ABVacation>.SaveItems(name, vacations);
            }
            // Matches by exact DateTime equality, so a date with a time part only matches rows
            // stored with that same time.
            List<TopSql.ABVacation> resultVac = vacations.Where(v => v.VacationDate == date).ToList();
            Log.Debug("Exiting GetVacationsByDate principal ids: " + string.Join(",", resultVac.Select(v => v.PrincipalID)));
            return resultVac;
        }
    }
}
