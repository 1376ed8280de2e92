// ---------------------------------------------
// Type   : SelraNia.Server.Logic.GroupLogic
// Created    On: 06/09/09
// ---------------------------------------------

using System;
using System.Data.SqlClient;
using SelraNia.Common.API;
using SelraNia.Common.Config;
using SelraNia.Common.DataSets;
using SelraNia.Common.Entities;
using SelraNia.Common.Logging;
using SelraNia.Common.Types;
using SelraNia.Server.Data;
using SelraNia.Shared.Resources.Messages;
using System.Collections.Generic;

namespace SelraNia.Server.Logic
{
    /// <summary>
    /// Carries the requested name to OnBeforeCreateGroup handlers. A handler that sets Cancel makes
    /// CreateGroup throw a LogicException with CancelByLogic that includes the handler's Message.
    /// </summary>
    public class BeforeCreateGroupEventArgs : CancellableEventArgs
    {
        string name;

        public BeforeCreateGroupEventArgs(string name)
        {
            this.name = name;
        }

        public string Name
        {
            get { return this.name; }
        }
    }

    /// <summary>
    /// Passed to OnAfterCreateGroup with the new group as read from PrincipalCache after the
    /// insert.
    /// </summary>
    public class AfterCreateGroupEventArgs : EventArgs
    {
        Group group;

        public AfterCreateGroupEventArgs(Group group)
        {
            this.group = group;
        }

        public Group GroupEntity
        {
            get { return this.group; }
        }
    }

    /// <summary>
    /// Cancellable arguments carrying the target group ID and the proposed details for an update.
    /// </summary>
    public class BeforeUpdateGroupEventArgs : CancellableEventArgs
    {
        long groupID;
        GroupDetails details;

        public BeforeUpdateGroupEventArgs(long groupID, GroupDetails details)
        {
            this.groupID = groupID;
            this.details = details;
        }

        public long GroupID
        {
            get { return this.groupID; }
        }

        public GroupDetails Details
        {
            get { return this.details; }
        }
    }

    /// <summary>
    /// Carries the group entity after an update.
    /// </summary>
    public class AfterUpdateGroupEventArgs : EventArgs
    {
        Group group;

        public AfterUpdateGroupEventArgs(Group group)
        {
            this.group = group;
        }

        public Group GroupEntity
        {
            get { return this.group; }
        }
    }

    /// <summary>
    /// Carries the ID of the group about to be deleted; setting Cancel makes DeleteGroup throw
    /// before any validation or permission check runs.
    /// </summary>
    public class BeforeDeleteGroupEventArgs : CancellableEventArgs
    {
        long groupID;

        public BeforeDeleteGroupEventArgs(long groupID)
        {
            this.groupID = groupID;
        }

        public long GroupID
        {
            get { return this.groupID; }
        }
    }

    /// <summary>
    /// Carries only the ID, because DeleteGroup raises this after the row is gone.
    /// </summary>
    public class AfterDeleteGroupEventArgs : EventArgs
    {
        long groupID;

        public AfterDeleteGroupEventArgs(long groupID)
        {
            this.groupID = groupID;
        }

        public long GroupID
        {
            get { return this.groupID; }
        }
    }

    /// <summary>
    /// MemberIDs returns the same array that AddMembers goes on to validate and write, so a handler
    /// that changes its elements changes what gets added.
    /// </summary>
    public class BeforeAddMembersEventArgs : CancellableEventArgs
    {
        long groupID;
        long[] principalIDs;

        public BeforeAddMembersEventArgs(long groupID, long[] principalIDs)
        {
            this.groupID = groupID;
            this.principalIDs = principalIDs;
        }

        public long GroupID
        {
            get { return this.groupID; }
        }

        public long[] MemberIDs
        {
            get { return this.principalIDs; }
        }
    }

    /// <summary>
    /// Carries the group as reloaded from PrincipalCache after the members were written.
    /// </summary>
    public class AfterAddMembersEventArgs : EventArgs
    {
        Group group;

        public AfterAddMembersEventArgs(Group group)
        {
            this.group = group;
        }

        public Group GroupEntity
        {
            get { return this.group; }
        }
    }

    /// <summary>
    /// MemberIDs shares its array with RemoveMembers, as in BeforeAddMembersEventArgs.
    /// </summary>
    public class BeforeRemoveMembersEventArgs : CancellableEventArgs
    {
        long groupID;
        long[] principalIDs;

        public BeforeRemoveMembersEventArgs(long groupID, long[] principalIDs)
        {
            this.groupID = groupID;
            this.principalIDs = principalIDs;
        }

        public long GroupID
        {
            get { return this.groupID; }
        }

        public long[] MemberIDs
        {
            get { return this.principalIDs; }
        }
    }

    /// <summary>
    /// Carries the group as reloaded after the members were removed.
    /// </summary>
    public class AfterRemoveMembersEventArgs : EventArgs
    {
        Group group;

        public AfterRemoveMembersEventArgs(Group group)
        {
            this.group = group;
        }

        public Group GroupEntity
        {
            get { return this.group; }
        }
    }

    /// <summary>
    /// Each mutating method follows the same order: raise the Before event and stop on Cancel,
    /// validate the group and the caller's Administrator right, run the GroupCommands call, reload
    /// the group from PrincipalCache, raise the After event, then call the matching RaiseEntity
    /// method.
    /// </summary>
    public class GroupLogic : PrincipalLogic, IGroupLogic
    {
        public delegate void BeforeCreateGroupEventHandler(object sender, BeforeCreateGroupEventArgs args);
        public delegate void AfterCreateGroupEventHandler(object sender, AfterCreateGroupEventArgs args);
        public delegate void BeforeUpdateGroupEventHandler(object sender, BeforeUpdateGroupEventArgs args);
        public delegate void AfterUpdateGroupEventHandler(object sender, AfterUpdateGroupEventArgs args);
        public delegate void BeforeDeleteGroupEventHandler(object sender, BeforeDeleteGroupEventArgs args);
        public delegate void AfterDeleteGroupEventHandler(object sender, AfterDeleteGroupEventArgs args);
        public delegate void BeforeAddMembersEventHandler(object sender, BeforeAddMembersEventArgs args);
        public delegate void AfterAddMembersEventHandler(object sender, AfterAddMembersEventArgs args);
        public delegate void BeforeRemoveMembersEventHandler(object sender, BeforeRemoveMembersEventArgs args);
        public delegate void AfterRemoveMembersEventHandler(object sender, AfterRemoveMembersEventArgs args);

        /// <summary>
        /// Each event is checked for null before it is raised, so the operations work with no
        /// subscribers.
        /// </summary>
        public event BeforeCreateGroupEventHandler OnBeforeCreateGroup;
        public event AfterCreateGroupEventHandler OnAfterCreateGroup;
        public event BeforeUpdateGroupEventHandler OnBeforeUpdateGroup;
        public event AfterUpdateGroupEventHandler OnAfterUpdateGroup;
        public event BeforeDeleteGroupEventHandler OnBeforeDeleteGroup;
        public event AfterDeleteGroupEventHandler OnAfterDeleteGroup;
        public event BeforeAddMembersEventHandler OnBeforeAddMembers;
        public event AfterAddMembersEventHandler OnAfterAddMembers;
        public event BeforeRemoveMembersEventHandler OnBeforeRemoveMembers;
        public event AfterRemoveMembersEventHandler OnAfterRemoveMembers;

        /// <summary>
        /// Only checks that the ID is an existing group before counting; no access right is
        /// checked.
        /// </summary>
        public int GetMemberCount(long groupID)
        {
            CommonSessionInfo sessionInfo = CommonSessionInfo.GetThreadSession();
            // The using block scopes the session text as a wrapper for every log entry written
            // inside it.
            using (Log.GetLog().AddWrapperText(sessionInfo.ToString()))
            {
                try
                {
                    GetValidGroup(groupID);
                    int val = GroupCommands.GetMemberCount(groupID);
                    return val;
                }
                catch (LogicException)
                {
                    // LogicExceptions are expected validation results, so they are rethrown
                    // without being logged; any other exception is logged with the group ID and
                    // then rethrown.
                    throw;
                }
                catch (Exception e)
                {
                    Log.GetLog().Error("GetMemberCount failed\n\tgroupID: " + groupID, e);
                    throw;
                }
            }

        }

        public long CreateGroup(string name, string[] emails, bool canCreateDoc, bool canReceiveDoc, string ldapID)
        {
            CommonSessionInfo sessionInfo = CommonSessionInfo.GetThreadSession();
            using (Log.GetLog().AddWrapperText(sessionInfo.ToString()))
            {
                try
                {

                    // The Before event fires ahead of the name check, so handlers can receive a
                    // null or blank name.
                    if (OnBeforeCreateGroup != null)
                    {
                        BeforeCreateGroupEventArgs args = new BeforeCreateGroupEventArgs(name);
                        OnBeforeCreateGroup(this, args);
                        if (args.Cancel)
                        {
                            throw new LogicException(string.Format(Errors.ErrorCancelByLogic, args.Message), ServerErrorCodes.CancelByLogic);
                        }
                    }

                    // A name made only of whitespace is rejected the same way as null or empty.
                    if (name == null || name.Trim().Equals(""))
                    {
                        throw new LogicException(Errors.ErrorGroupMustHaveName, ServerErrorCodes.GroupMustHaveName);
                    }
                    // The group is created under the session's account. A returned ID of zero
                    // skips the events and falls through to the final return of 0.
                    var groupID = GroupCommands.CreateGroup(sessionInfo.AccountID, name, emails, canCreateDoc, canReceiveDoc, ldapID);
                    if (groupID != 0)
                    {
                        Principal group = PrincipalCache.GetPrincipal(groupID);

                        if (OnAfterCreateGroup != null)
                        {
                            OnAfterCreateGroup(this, new AfterCreateGroupEventArgs((Group)group));
                        }
                        RaiseEntityInserted(group);
                        return groupID; // success
                    }
                }
                catch (LogicException)
                {
                    throw;
                }
                catch (SqlException e)
                {
                    // A duplicate name is recognised by text in the SQL error message and turned
                    // into a GroupNameDuplicate LogicException without being logged.
                    if (e.Message.IndexOf(@"Group name already exist for owner") >= 0)
                    {
                        throw new LogicException(Errors.ErrorGroupDuplicateName, ServerErrorCodes.GroupNameDuplicate); ;
                    }
                    Log.GetLog().Error("CreateGroup failed\n\tname: " + name, e);
                    throw;
                }
                catch (Exception e)
                {
                    Log.GetLog().Error("CreateGroup failed\n\tname: " + name, e);
                    throw;
                }
                // Reached only when GroupCommands.CreateGroup returned 0.
                return 0;
            }
        }


        /// <summary>
        /// Get array of Groups (ID and Name) for a given email
        /// </summary>
        /// <param name="email">email to look up</param>
        public List<Principal> GroupsByEmail(string email)
        {
	        CommonSessionInfo sessionInfo = CommonSessionInfo.GetThreadSession();
	        using (Log.GetLog().AddWrapperText(sessionInfo.ToString()))
	        {
		        try
		        {
			        // The lookup goes through PrincipalCommands.PrincipalsByEmail, and the result
			        // is not filtered by principal type here.
			        EntityIDDataSet ds = PrincipalCommands.PrincipalsByEmail(email);
			        // The IDs are turned into entities through PrincipalCache.
			        var groups = PrincipalCache.GetPrincipals(ds);
					int size = ds.IDS.Rows.Count;
			        return groups;
		        }
		        catch (LogicException)
		        {
			        throw;
		        }
		        catch (Exception e)
		        {
			        Log.GetLog().Error("GetUsersByEmail failed\n\temail: " + email, e);
			        throw;
		        }
	        }
        }


        public bool DeleteGroup(long groupID)
        {
            CommonSessionInfo sessionInfo = CommonSessionInfo.GetThreadSession();
            using (Log.GetLog().AddWrapperText(sessionInfo.ToString()))
            {
                // Declared outside the try so it keeps the pre-delete entity that
                // RaiseEntityDeleted receives.
                Group group = null; //For post op
                try
                {

                    if (OnBeforeDeleteGroup != null)
                    {
                        BeforeDeleteGroupEventArgs args = new BeforeDeleteGroupEventArgs(groupID);
                        OnBeforeDeleteGroup(this, args);
                        if (args.Cancel)
                        {
                            throw new LogicException(string.Format(Errors.ErrorCancelByLogic, args.Message), ServerErrorCodes.CancelByLogic);
                        }
                    }

                    group = GetValidGroup(groupID);
                    // The session account is cast to User; if it is some other kind of principal,
                    // the InvalidCastException is logged and rethrown.
                    User user = (User)PrincipalCache.GetPrincipal(sessionInfo.AccountID);

                    if (!group.HasRight(user, UserAccessRightsEnum.Administrator))
                    {
                        throw new LogicException(Errors.ErrorGroupNotAdministratorForDelete, ServerErrorCodes.NoPermission);
                    }

                    // Only an empty group can be deleted; members must be removed first with
                    // RemoveMembers.
                    if (group.Members.Count != 0)
                    {
                        throw new LogicException(Errors.ErrorGroupHasMember, ServerErrorCodes.GroupMemberExist);
                    }

                    GroupCommands.DeleteGroup(groupID);
                    // The true argument is used here, as in GetValidGroup; a null result means the
                    // group is gone, and that becomes the return value.
                    Group groupAfter = (Group)PrincipalCache.GetPrincipal(groupID, true);

                    if (OnAfterDeleteGroup != null)
                    {
                        OnAfterDeleteGroup(this, new AfterDeleteGroupEventArgs(groupID));
                    }

                    RaiseEntityDeleted(group);
                    return groupAfter == null;
                }
                catch (LogicException)
                {
                    throw;
                }
                catch (SqlException e)
                {
                    // SQL Server error 547 is a constraint conflict. When the message names the
                    // principal-rights foreign key, the group is still referenced by rights and
                    // the caller gets CannotDeleteRowLocked.
                    if (e.Number == 547 && e.Message.IndexOf(@"FK_ABPrincipalRights_ABPrincipals") > 0)
                    {
                        throw new LogicException(Errors.ErrorGroupIsReferenced, ServerErrorCodes.CannotDeleteRowLocked);
                    }
                    Log.GetLog().Error("DeleteGroup failed\n\tgroupID: " + groupID, e);
                    throw;
                }
                catch (Exception e)
                {
                    Log.GetLog().Error("DeleteGroup failed\n\tgroupID: " + groupID, e);
                    throw;
                }
            }
        }


        public EntityIDDataSet GetMembers(long groupID)
        {
            CommonSessionInfo sessionInfo = CommonSessionInfo.GetThreadSession();
            using (Log.GetLog().AddWrapperText(sessionInfo.ToString()))
            {
                try
                {
                    // Validation only, with no rights check; the group entity it returns is not
                    // used.
                    GetValidGroup(groupID);
                    EntityIDDataSet val = GroupCommands.GetMembers(groupID);
                    return val;
                }
                catch (LogicException)
                {
                    throw;
                }
                catch (Exception e)
                {
                    Log.GetLog().Error("GetMembers failed\n\tgroupID: " + groupID, e);
                    throw;
                }
            }
        }


        public Principal AddMembers(long groupID, long[] principalIDs)
        {
            CommonSessionInfo sessionInfo = CommonSessionInfo.GetThreadSession();
            using (Log.GetLog().AddWrapperText(sessionInfo.ToString()))
            {
                try
                {
                    if (OnBeforeAddMembers != null)
                    {
                        BeforeAddMembersEventArgs args = new BeforeAddMembersEventArgs(groupID, principalIDs);
                        OnBeforeAddMembers(this, args);
                        if (args.Cancel)
                        {
                            throw new LogicException(string.Format(Errors.ErrorCancelByLogic, args.Message), ServerErrorCodes.CancelByLogic);
                        }
                    }

                    Group group = GetValidGroup(groupID);
                    User user = (User)PrincipalCache.GetPrincipal(sessionInfo.AccountID);

                    if (!group.HasRight(user, UserAccessRightsEnum.Administrator))
                    {
                        throw new LogicException(Errors.ErrorGroupNotAdministratorForMembers, ServerErrorCodes.NoPermission);
                    }

                    // The members snapshot is taken once, before the loop, and is not updated
                    // while checking.
                    var members = group.Members;

                    // Every ID is checked before anything is written, so one invalid or
                    // already-present ID aborts the whole batch. An ID repeated within
                    // principalIDs passes both times, because members is not updated inside the
                    // loop.
                    for (int i = 0; i < principalIDs.Length; i++)
                    {
                        GetValidPrincipal(principalIDs[i]);
                        if (members.Find((x) => x.EntityID == principalIDs[i]) != null)
                        {
                            throw new LogicException(string.Format(Errors.ErrorGroupPrincipalAlreadyMember, principalIDs[i]), ServerErrorCodes.GroupMemberExist);
                        }
                    }

                    // The write happens only after all checks have passed.
                    GroupCommands.AddMembers(groupID, principalIDs);

                    // The group is reloaded so the returned entity and the After event show the
                    // new membership rather than the snapshot checked above.
                    group = (Group)PrincipalCache.GetPrincipal(groupID, true);

                    if (OnAfterAddMembers != null)
                    {
                        OnAfterAddMembers(this, new AfterAddMembersEventArgs(group));
                    }

                    RaiseEntityUpdated(group);
                    return group;
                }
                catch (LogicException)
                {
                    throw;
                }
                catch (Exception e)
                {
                    Log.GetLog().Error("AddMembers failed\n\tgroupID: " + groupID + "\n\tprincipalIDs: " + principalIDs, e);
                    throw;
                }
            }
        }


        public Principal RemoveMembers(long groupID, long[] principalIDs)
        {
            CommonSessionInfo sessionInfo = CommonSessionInfo.GetThreadSession();
            using (Log.GetLog().AddWrapperText(sessionInfo.ToString()))
            {
                try
                {

                    if (OnBeforeRemoveMembers != null)
                    {
                        BeforeRemoveMembersEventArgs args = new BeforeRemoveMembersEventArgs(groupID, principalIDs);
                        OnBeforeRemoveMembers(this, args);
                        if (args.Cancel)
                        {
                            throw new LogicException(string.Format(Errors.ErrorCancelByLogic, args.Message), ServerErrorCodes.CancelByLogic);
                        }
                    }

                    Group group = GetValidGroup(groupID);
                    User user = (User)PrincipalCache.GetPrincipal(sessionInfo.AccountID);

                    if (!group.HasRight(user, UserAccessRightsEnum.Administrator))
                    {
                        throw new LogicException(Errors.ErrorGroupNotAdministratorForMembers, ServerErrorCodes.NoPermission);
                    }

                    // Same batch rule as AddMembers: each ID must exist and already be a member,
                    // or nothing is removed.
                    var members = group.Members;

                    for (int i = 0; i < principalIDs.Length; i++)
                    {
                        GetValidPrincipal(principalIDs[i]);
                        if (members.Find(x => x.EntityID == principalIDs[i]) == null)
                        {
                            throw new LogicException(string.Format(Errors.ErrorGroupPrincipalIdNotMember, principalIDs[i]), ServerErrorCodes.PrincipalNotMember);
                        }
                    }

                    GroupCommands.RemoveMembers(groupID, principalIDs);

                    // Reloaded for the same reason as in AddMembers.
                    group = (Group)PrincipalCache.GetPrincipal(groupID, true);

                    if (OnAfterRemoveMembers != null)
                    {
                        OnAfterRemoveMembers(this, new AfterRemoveMembersEventArgs(group));
                    }

                    RaiseEntityUpdated(group);
                    return group;
                }
                catch (LogicException)
                {
                    throw;
                }
                catch (Exception e)
                {
                    Log.GetLog().Error("RemoveMembers failed\n\tgroupID: " + groupID + "\n\tprincipalIDs: " + principalIDs, e);
                    throw;
                }
            }
        }

        /// <summary>
        /// Shared by every method here as the existence check. A missing ID gives PrincipalNotExist
        /// and a non-group principal gives PrincipalNotGroup, with the same message text for both.
        /// </summary>
        internal static Group GetValidGroup(long groupID)
        {
            Principal principal = PrincipalCache.GetPrincipal(groupID, true);
            if (principal == null)
            {
                throw new LogicException(string.Format(Errors.ErrorGroupIdNotGroup, groupID), ServerErrorCodes.PrincipalNotExist);
            }
            if (!Principal.IsGroup(principal.PrincipalType))
            {
                throw new LogicException(string.Format(Errors.ErrorGroupIdNotGroup, groupID), ServerErrorCodes.PrincipalNotGroup);
            }
            return (Group)principal;

        }



    }
}
