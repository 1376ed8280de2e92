/*
 * Business logic for documents: loading them, listing the documents in a folder or linked to
 * another document, linking a child to a parent, adding users under a role, and reading and
 * writing document property XML. Each changing method follows the same path. It takes the thread's
 * session and wraps every log line in the session text. It raises a Before event whose handlers
 * can cancel with a message, then checks rights and state, and writes through DocCommands. It then
 * reloads the document from DocCache with the refresh flag, queues distribution events, raises the
 * After event and calls RaiseEntityUpdated. LogicException passes through untouched, while other
 * exceptions are logged and then rethrown.
 */
using System;
using System.Web;
using System.Collections.Generic;
using System.Security.Permissions;
using System.Security.Principal;
using System.Reflection;
using System.DirectoryServices;
using SelraNia.Common.API;
using SelraNia.Common;
using SelraNia.Common.DataSets;
using SelraNia.Common.Entities;
using SelraNia.Common.Logging;
using SelraNia.Common.Types;
using SelraNia.Common.Utilities;
using SelraNia.Server.Data;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using SelraNia.Shared.Web.Common;

using SelraNia.Shared.Resources.Messages;
using Messages = SelraNia.Shared.Resources.Messages;

namespace SelraNia.Server.Logic
{
    /// <summary>
    /// Business logic for documents.
    /// </summary>
    public partial class DocLogic : StandAloneLogic, IDocLogic
    {

        #region Events
        /// <summary>
        /// Called right before a user is added to the document
        /// </summary>
        public event BeforeAddUsersEventHandler OnBeforeAddUsers;

        /// <summary>
        /// Called right after a user is added to the document
        /// </summary>
        public event AfterAddUsersEventHandler OnAfterAddUsers;

        /// <summary>
        /// Called right before a user is removed from the document
        /// </summary>
        public event BeforeRemoveUsersEventHandler OnBeforeRemoveUsers;

        /// <summary>
        /// Called right after a user is removed from the document
        /// </summary>
        public event AfterRemoveUsersEventHandler OnAfterRemoveUsers;

        /// <summary>
        /// Called right before the notification is sent
        /// </summary>
        public new event NotificationEventHandler OnBeforeNotification;

        /// <summary>
        /// Called right after the notification is sent
        /// </summary>
        public new event NotificationEventHandler OnNotification;

        /// <summary>
        /// Called right before the document properties are changed
        /// </summary>
        public event BeforeSetDocPropertiesEventHandler OnBeforeSetDocProperties;

        /// <summary>
        /// Called right after the document properties are changed
        /// </summary>
        public event AfterSetDocPropertiesEventHandler OnAfterSetDocProperties;

        /// <summary>
        /// Called right before the document properties are changed
        /// </summary>
        public event BeforeSetDocPropertyEventHandler OnBeforeSetDocProperty;

        /// <summary>
        /// Called right after the document property is changed
        /// </summary>
        public event AfterSetDocPropertyEventHandler OnAfterSetDocProperty;

        /// <summary>
        /// Called right before the user properties are changed
        /// </summary>
        public event BeforeSetUserPropertiesEventHandler OnBeforeSetUserProperties;

        /// <summary>
        /// Called right after the user properties are changed
        /// </summary>
        public event AfterSetUserPropertiesEventHandler OnAfterSetUserProperties;

        /// <summary>
        /// Called right before a document is added a parent
        /// </summary>
        public event BeforeAddToParentEventHandler OnBeforeAddToParent;

        /// <summary>
        /// Called right after a document is added a parent
        /// </summary>
        public event AfterAddToParentEventHandler OnAfterAddToParent;

        /// <summary>
        /// Called right before a document is removed a parent
        /// </summary>
        public event BeforeRemoveFromParentEventHandler OnBeforeRemoveFromParent;

        /// <summary>
        /// Called right after a document is removed a parent
        /// </summary>
        public event AfterRemoveFromParentEventHandler OnAfterRemoveFromParent;

        /// <summary>
        /// Called right before a document is moved to a folder
        /// </summary>
        public event BeforeMoveToFolderEventHandler OnBeforeMoveToFolder;

        /// <summary>
        /// Called right after a document is moved to a folder
        /// </summary>
        public event AfterMoveToFolderEventHandler OnAfterMoveToFolder;

        /// <summary>
        /// Called right before a document is published
        /// </summary>
        public event BeforePublishDocEventHandler OnBeforePublishDoc;

        /// <summary>
        /// Called right after a document is published
        /// </summary>
        public event AfterPublishDocEventHandler OnAfterPublishDoc;
        #endregion // Events

        #region Functions
        /// <summary>
        /// Return a Doc object
        /// </summary>
        public Doc GetDoc(long docID)
        {
            // Use the optimized function instead
            List<Doc> docs = GetDocs(new long[] { docID });

            // Relies on the ID-array overload of GetDocs putting the requested document at index
            // 0; if that list comes back empty, this indexer throws ArgumentOutOfRangeException
            // instead of returning null.
            return docs[0];
        }

        /// <summary>
        /// Return an array of Doc objects
        /// </summary>
        /// <param name="ds">The dataset holding the document lists that you want to get</param>
        /// <returns></returns>
        public List<Doc> GetDocs(EntityIDDataSet ds)
        {
            // Flattens the dataset into a plain ID array, so the array overload does all the
            // actual loading and both overloads behave the same.
            long[] docIDs = Entity.GetEntityIDs(ds);

            return GetDocs(docIDs);
        }


        /// <summary>
        /// Returns Document Lists in a specific folder
        /// </summary>
        /// <param name="folderID">The ID of the directory which its Document Lists should be returned</param>
        /// <param name="showModifyOnly">Return only documents that have modify rights</param>
        /// <returns></returns>
        public EntityIDDataSet GetDocsInFolder(long accountID, long folderID, bool showModifyOnly, RoleFlags role, StatusEnum status)
        {
            // The session is read once so its text can label every log line written while this
            // method runs.
            CommonSessionInfo session = CommonSessionInfo.GetThreadSession();
            // AddWrapperText returns a disposable, and the using block disposes it when the method
            // returns or throws, so the session label is scoped to this call.
            using (Log.GetLog().AddWrapperText(session.ToString()))
            {
                try
                {
                    // The user ID comes from the thread session, not from a parameter, so the
                    // listing is always done for the calling user; note that the status and role
                    // arguments are passed to DocCommands in the opposite order from this method's
                    // signature.
                    return DocCommands.DocumentsInFolder(CommonSessionInfo.GetThreadSession().UserID, accountID, folderID, showModifyOnly, status, role);
                }
                catch (Exception e)
                {
                    // Only the folder ID and the modify-only flag are written to the log; the
                    // account, role and status filter are left out.
                    Log.GetLog().Error("GetDocsInFolder failed\n\tfolderID: " + folderID + "\n\tshowModifyOnly: " + showModifyOnly.ToString(), e);
                    // A bare throw keeps the original exception and its stack trace for the
                    // caller.
                    throw;
                }
            }
        }

        /// <summary>
        /// Returns Document Lists in a specific folder
        /// </summary>
        /// <param name="folderID">The ID of the directory which its Document Lists should be returned</param>
        /// <param name="showModifyOnly">Return only documents that have modify rights</param>
        /// <returns></returns>
        public EntityIDDataSet GetDocsInFolder(long accountID, long folderID, bool showModifyOnly, RoleFlags role, StatusEnum[] statuses)
        {
            // Same flow as the single-status overload; only the status filter differs, and here it
            // is an array.
            CommonSessionInfo session = CommonSessionInfo.GetThreadSession();
            using (Log.GetLog().AddWrapperText(session.ToString()))
            {
                try
                {
                    // Hands the whole status array to a multi-status query, so one call covers
                    // several statuses, for example Open and Sent together, instead of one query
                    // per status.
                    return DocCommands.DocumentsInFolderMultiStatus(CommonSessionInfo.GetThreadSession().UserID, accountID, folderID, showModifyOnly, statuses, role);
                }
                catch (Exception e)
                {
                    // The log text is the same as in the single-status overload, so the two
                    // overloads can't be told apart from the log alone.
                    Log.GetLog().Error("GetDocsInFolder failed\n\tfolderID: " + folderID + "\n\tshowModifyOnly: " + showModifyOnly.ToString(), e);
                    throw;
                }
            }
        }

        /// <summary>
        /// Returns the child-Document Lists of a specific Document List
        /// </summary>
        /// <param name="docID"></param>
        /// <returns></returns>
        public EntityIDDataSet GetSubDocs(long docID)
        {
            // Check permissions
            Doc doc = GetValidEntity(docID);

            // When the caller may not view the document, an empty dataset is returned instead of
            // an error, so "no children" and "no access" look the same to the caller.
            if (doc.CanViewDoc)
            {
                return DocCommands.GetSubDocs(docID);
            }

            // An empty dataset, not null, lets callers iterate the result without a null check.
            return new EntityIDDataSet();
        }

        /// <summary>
        /// Returns the child-Document Lists of a specific Document List
        /// </summary>
        /// <param name="docID"></param>
        /// <returns></returns>
        public List<Doc> GetSubDocsList(long docID)
        {
            // Starts as an empty list; it is replaced only if both the ID lookup and the cache
            // load succeed.
            List<Doc> docs = new List<Doc>();
            // Add a wrapper message to all logs created from now on
            CommonSessionInfo session = CommonSessionInfo.GetThreadSession();
            using (Log.GetLog().AddWrapperText(session.ToString()))
            {
                try
                {
                    // Goes through GetSubDocs so the view-permission check applies here too; a
                    // document the caller can't view yields an empty ID set.
                    EntityIDDataSet docIDs = GetSubDocs(docID);
                    // DocCache turns the child IDs into Doc objects.
                    docs = DocCache.GetDocs(docIDs);
                }
                catch (LogicException)
                {
                    // Rule violations from GetSubDocs are rethrown without being logged as errors;
                    // only unexpected failures reach the logging catch below.
                    throw;
                }
                catch (Exception e)
                {
                    Log.GetLog().Error("GetSubDocsList failed\r\n\tdetails: " + docID, e);
                    throw;
                }
            }

            return docs;
        }

        /// <summary>
        /// Returns the parent Document Lists of a specific Document List
        /// </summary>
        /// <param name="docID"></param>
        /// <returns></returns>
        public EntityIDDataSet GetParentDocs(long docID)
        {
            // Check permissions
            Doc doc = GetValidEntity(docID);

            // Same access rule as GetSubDocs: a caller without view rights gets an empty set
            // rather than an exception.
            if (doc.CanViewDoc)
            {
                return DocCommands.GetParentsByDocument(docID);
            }

            // Empty dataset for a document the caller can't view.
            return new EntityIDDataSet();
        }

        /// <summary>
        /// Add a child Document to parent Document
        /// </summary>
        /// <param name="parentID">Id of parent</param>
        /// <param name="childID">Id of child</param>
        /// <param name="checkIfExists">1 - check if flag job.Sublistproperties exist, 0 - don't verify</param>
        public Doc AddToParent(long parentID, long childID, bool checkIfExists, bool copyFromParent)
        {
            // Short form of the call: parent and child activities are both recorded and
            // distribution is on.
            return AddToParent(parentID, childID, checkIfExists, copyFromParent, true, true, true);
        }

        /// <summary>
        /// Add a child Document to parent Document
        /// </summary>
        /// <param name="parentID">Id of parent</param>
        /// <param name="childID">Id of child</param>
        /// <param name="checkIfExists">1 - check if flag job.Sublistproperties exist, 0 - don't verify</param>
        public Doc AddToParent(long parentID, long childID, bool checkIfExists, bool copyFromParent, bool addParentActivity, bool addChildActivity, bool distribute)
        {
            // Non-positive IDs return null before any event, permission check or database call.
            // For example, parentID 0 with childID 42 is only written to the debug log.
            if (parentID <= 0 || childID <= 0)
            {
                Log.GetLog().Debug("AddToParent skipped add wrong parameters, childID: " + childID + ", parentID: " + parentID);
                return null;
            }

            // Add a wrapper message to all logs created from now on
            CommonSessionInfo session = CommonSessionInfo.GetThreadSession();
            using (Log.GetLog().AddWrapperText(session.ToString()))
            {
                try
                {
                    // The Before handlers run before either document is loaded, so a handler can
                    // veto the link even when an ID is invalid.
                    if (OnBeforeAddToParent != null)
                    {
                        BeforeAddToParentEventArgs args = new BeforeAddToParentEventArgs(parentID, childID);
                        OnBeforeAddToParent(this, args);

                        // A handler that sets Cancel stops the operation; its Message is put into
                        // the ErrorCancelByLogic text, and the LogicCancel code reaches the caller
                        // unchanged through the LogicException catch.
                        if (args.Cancel == true)
                        {
                            throw new LogicException(String.Format(Messages.Errors.ErrorCancelByLogic, args.Message), ServerErrorCodes.LogicCancel);
                        }
                    }

                    // Both documents are loaded and checked before anything is written. These
                    // objects are the state from before the link and are compared later with the
                    // reloaded copies.
                    Doc parent = GetValidEntity(parentID);
                    Doc oldChild = GetValidEntity(childID);

                    // TrimExcess only shrinks spare capacity; it does not change which parents are
                    // listed.
                    oldChild.ParentDocs.TrimExcess();

                    // When asked, an existing link is detected by matching EntityID among the
                    // parent's children. A duplicate returns null with no error, no After event
                    // and no write, which is the same result as for invalid IDs.
                    if (checkIfExists == true)
                    {
                        // check if child is already a sub job of this parent
                        if (parent.ChildDocs != null && parent.ChildDocs.Find(delegate(Doc x) { return x.EntityID == oldChild.EntityID;}) != null)
                        {
                            return null;
                        }
                    }
                    // CheckForChange returns an empty string when the parent may be changed, or a
                    // reason otherwise. Only the parent is checked this way, and the check runs
                    // after the duplicate test, so a duplicate link on a locked parent still
                    // returns null.
                    string reason = CheckForChange(parent, session.AccountID, false);
                    if (!reason.Equals(""))
                    {
                        throw new LogicException(String.Format(Messages.Errors.ErrorDocCannotUpdate, reason), ServerErrorCodes.DocCannotUpdate);
                    }

                    // Activities are recorded only when the child is not a draft; the flags choose
                    // whether the entry goes on the parent, the child or both.
                    if (!oldChild.IsDraft)
                    {
                        AddSubitemActivity(parent, oldChild, false, addParentActivity, addChildActivity);
                    }

                    // The link itself is written here, after all checks; copyFromParent is passed
                    // through to the database command.
                    DocCommands.AddToParent(session.AccountID, session.UserID, parentID, childID, copyFromParent);

                    // The refresh flag reloads both documents after the write. Despite its name,
                    // oldParent holds the parent as it is after the link, and it is compared below
                    // with the pre-link parent.
                    Doc oldParent = DocCache.GetDoc(parentID, true);
                    Doc newChild = DocCache.GetDoc(childID, true);

                    // Uses the template ID from the child as loaded before the link.
                    FixNumeratorParentDocIDBookmark(session.AccountID, parentID, childID, oldChild.CustomTemplateID);

                    // This inner try covers only the follow-up work. If distribution, the After
                    // event or RaiseEntityUpdated fails, the error is logged and swallowed, the
                    // link stays in place, and newChild is still returned.
                    try
                    {
                        if (distribute)
                        {
                            using (ConnectionContext context = ConnectionContext.Current)
                            {
                                // Distribution events are queued only inside an active
                                // transaction; outside one, nothing is queued even when distribute
                                // is true.
                                if (context.InTransaction == true)
                                {
                                    DistributionCollection collection = ConnectionContext.GetDistributionCollection();
                                    // Parent and child are both queued as UpdatedCustomProperties,
                                    // each with its status from before the link.
                                    collection.Add(parentID, DistributionEventTypeEnum.UpdatedCustomProperties, parent.Status);
                                    collection.Add(childID, DistributionEventTypeEnum.UpdatedCustomProperties, oldChild.Status);

                                    if (oldParent != null)
                                    {
                                        // Parent-level activity is recorded and distributed upward
                                        // only when the link changed the parent's status and the
                                        // child is not a draft. For example, a parent that was
                                        // Saved and is now some other status after the link
                                        // triggers it, while an unchanged status does not.
                                        if ((oldParent.Status != parent.Status) && (!oldChild.IsDraft))
                                        {
                                            AddParentActivity(parent);
                                            DistributeParents(collection, parent);
                                        }
                                    }
                                }
                            }
                        }

                        if (OnAfterAddToParent != null)
                        {
                            // After handlers receive the reloaded parent and child, not the
                            // snapshots taken before the write.
                            OnAfterAddToParent(this, new AfterAddToParentEventArgs(oldParent, newChild));
                        }

                        // The reloads can yield null, so each update notice is raised only for a
                        // document that was actually reloaded.
                        if (oldParent != null)
                        {
                            RaiseEntityUpdated(oldParent);
                        }
                        if (newChild != null)
                        {
                            RaiseEntityUpdated(newChild);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.ServerLog.Error("AddToParent failed to send distribution!!!", ex);
                    }

                    // Returns the reloaded child; the null returns earlier mean the link was
                    // skipped.
                    return newChild;
                }
                catch (LogicException)
                {
                    throw;
                }
                catch (Exception e)
                {
                    Log.GetLog().Error("AddToParent failed\n\t parentID: " + parentID + " childID: " + childID, e);
                    // Unexpected failures are turned into a LogicException with UnknownError, and
                    // only the original message is passed along. Callers of AddToParent therefore
                    // only ever see LogicException for errors that escape here.
                    throw new LogicException(e.Message, ServerErrorCodes.UnknownError);
                }
            }
        }

        public Doc AddUsers(long docID, long[] users, DocRightsEnum role, bool addActivity = true)
        {
            // Short form of the call: addedUser and forceStatusUpdate are both false, so a
            // Document still needs the CanModifyCC right.
            return AddUsers(docID, users, role, false, false, addActivity);
        }

        /// <summary>
        /// Add users to the document
        /// </summary>
        /// <param name="docID">the document id</param>
        /// <param name="users">users</param>
        /// <param name="role">rights</param>
        public Doc AddUsers(long docID, long[] users, DocRightsEnum role, bool addedUser, bool forceStatusUpdate = false, bool addActivity = true)
        {
            CommonSessionInfo session = CommonSessionInfo.GetThreadSession();

            string errorSubject;
            // The disabled-user check comes first, before the log wrapper and the Before event.
            // Its failure is therefore not logged here, and handlers never see the call.
            if (AreUsersDisabled(users, out errorSubject))
            {
                throw new LogicException(string.Format(Messages.Errors.UsersAreDisabled, errorSubject), ServerErrorCodes.UsersAreDisabled);
            }

            using (Log.GetLog().AddWrapperText(session.ToString()))
            {
                try
                {
                    // Handlers see the user list before any group expansion below.
                    if (OnBeforeAddUsers != null)
                    {
                        BeforeAddUsersEventArgs args = new BeforeAddUsersEventArgs(docID, users, role);
                        OnBeforeAddUsers(this, args);

                        if (args.Cancel == true)
                        {
                            throw new LogicException(String.Format(Messages.Errors.ErrorCancelByLogic, args.Message), ServerErrorCodes.LogicCancel);
                        }
                    }

                    Doc doc = GetValidEntity(docID);

                    doc.ParentDocs.TrimExcess();

                    // The template's tracked system fields decide whether a change to the CC or TO
                    // list is written to change tracking below.
                    HashSet<string> trackedFieldsSet = GetTrackedSystemFieldsSet(session.AccountID, doc.CustomTemplateID);

                    List<ABTrackChange> toTracked = new List<ABTrackChange>();

                    // check if user is already in list
                    string errorUsers = CheckUserExist(users);
                    // A non-empty result names the users already present and aborts the whole call
                    // before any write.
                    if (!errorUsers.Equals(""))
                    {
                        throw new LogicException(String.Format(Messages.Errors.ErrorUserAlreadyInList, errorUsers), ServerErrorCodes.UserAlreadyInList);
                    }

                    // If we're trying to add cc's (which are actually tasks), we may need
                    // to change the job's status
                    StatusEnum newStatus = doc.Status;
                    // Only To and CC additions go through group expansion and the recipient limit.
                    // Other roles, such as the meeting roles, skip this block.
                    if ((role == DocRightsEnum.To) || (role == DocRightsEnum.CC))
                    {
                        switch (newStatus)
                        {
                            // While the document is Hold, Sent or Saved, the list is kept as
                            // given, so groups stay as single entries.
                            case StatusEnum.Hold:
                            case StatusEnum.Sent:
                            case StatusEnum.Saved:
                                break;

                            default:
                                // Remove all groups from the user list
                                List<long> tempUsers = new List<long>();
                                
                                // A null list becomes an empty array here, which the recipient
                                // check below then rejects.
                                if (users != null)
                                {
                                    foreach (long userID in users)
                                    {
                                        Principal principal = PrincipalCache.GetPrincipal(userID);
                                        // Each group is replaced by its members. For example, a
                                        // group with members 7 and 8 plus user 9 gives [7, 8, 9].
                                        // Duplicates are not removed, so 9 would appear twice if
                                        // it were also a group member.
                                        if (principal.PrincipalType == PrincipalTypeEnum.Group)
                                        {
                                            foreach (Principal p in ((Group)principal).Members)
                                            {
                                                tempUsers.Add(p.EntityID);
                                            }
                                        }
                                        else
                                        {
                                            tempUsers.Add(userID);
                                        }
                                    }
                                }

                                users = tempUsers.ToArray();
                                break;
                        }

                        // Check if there are any actual users in the list
                        if (users.Length < 1)
                        {
                            throw new LogicException(Messages.Errors.ErrorTaskNoRecipients, ServerErrorCodes.TaskNoRecipients);
                        }

                        // The limit counts the new users plus some of the existing ones.
                        int totalUsers = users == null ? 0 : users.Length;

                         // For a Document or TaskDefinition, adding To recipients also counts the
                         // existing CC users. For example, 3 new To users on a Document with 5 CC
                         // users counts as 8. Existing To users are not counted.
                         if (doc.DocType == DocTypeEnum.Document || doc.DocType == DocTypeEnum.TaskDefinition)
                         {
                             if (role == DocRightsEnum.To)
                             {
                                 totalUsers += role == DocRightsEnum.To ? doc.DocUsers(DocRightsEnum.CC).Length : doc.DocUsers(DocRightsEnum.To).Length; 
                             }
                        }

                        // For CC additions the existing CC users are counted for every document
                        // type, so 2 new CC users plus 4 existing ones gives 6.
                        if (role == DocRightsEnum.CC)
                        {
                            totalUsers += doc.DocUsers(DocRightsEnum.CC).Length;
                        }                        
                        
                        // The error message shows the type's maximum, read from
                        // GetMaxUsersFromServer.
                        if (!CheckValidUserNumber(totalUsers, doc.DocType))
                        {
                            throw new LogicException(String.Format(Messages.Errors.ErrorDocExceedMaxUsers, GetMaxUsersFromServer(doc.DocType)), ServerErrorCodes.DocExceedsUserLimit);
                        }
                    }

                    // For a Document, this block applies to every role, not only To and CC.
                    if (doc.DocType == DocTypeEnum.Document)
                    {
                        // Adding users to a Document needs the CC-modify right unless the caller
                        // passes addedUser true, which skips the right check.
                        if (!(CanModifyCC(docID, session.AccountID) || addedUser))
                        {
                            throw new LogicException(Messages.Errors.ErrorDocNoPermissionAddUser, ServerErrorCodes.AccessDenied);
                        }
                        else
                        {
                            // Adding users to a Document always moves it into an approval status:
                            // Open becomes WaitingForMyApproval, and any other status becomes
                            // WaitingForOthersApproval. Other document types keep their current
                            // status as the target.
                            newStatus = ((doc.Status == StatusEnum.Open) ? StatusEnum.WaitingForMyApproval : StatusEnum.WaitingForOthersApproval);
                        }
                    }
                    else if (doc.DocType == DocTypeEnum.Task)
                    {
                        // For a Task, a non-owner can't add users once it is Sent.
                        if (!doc.IsOwner && doc.Status == StatusEnum.Sent)
                        {
                            throw new LogicException(Messages.Errors.ErrorDocNoPermissionUpdate, ServerErrorCodes.AccessDenied);
                        }
                        else if (doc.HasRight(session.AccountID, DocRightsEnum.CC) && (doc.Flags & DocFlagsEnum.AllowUpdateParent) != DocFlagsEnum.AllowUpdateParent && !doc.IsOwner)
                        {
                            throw new LogicException(Messages.Errors.ErrorDocNoPermissionUpdate, ServerErrorCodes.AccessDenied);
                        }
                    }
                    else if (!doc.IsOwner)
                    {
                        // For other types, a non-owner who is a To or CC recipient needs the
                        // AllowCC flag. A non-owner with neither right passes this check.
                        if (doc.HasRight(session.AccountID, DocRightsEnum.To) || doc.HasRight(session.AccountID, DocRightsEnum.CC))
                        {
                            if ((doc.Flags & DocFlagsEnum.AllowCC) != DocFlagsEnum.AllowCC)
                            {
                                throw new LogicException(Messages.Errors.ErrorDocNoPermissionUpdate, ServerErrorCodes.AccessDenied);
                            }
                        }
                    }

                    //Create the changed fields list for tracking
                    string prevValues = "";
                    string field =  "";
                    string unionOfNames = "";
                    string value2 = "";
                    if (role == DocRightsEnum.CC)
                    {
                        field = "CC_RECIPIENTS";
                        prevValues = GetUserNameList(doc.DocUsers(DocRightsEnum.CC));
                        value2 = GetUserNameList(users);
                        // The union puts a comma between the lists only when both are non-empty.
                        // For example, "A,B" plus "C" gives "A,B,C", and an empty list plus "C"
                        // gives "C".
                        unionOfNames = prevValues + ((!prevValues.Equals("") && !value2.Equals("")) ? "," : "") + value2;
                        // A change-tracking row is added only if the template tracks CC; FieldID
                        // -1 marks it as a system field and not a custom one.
                        if (trackedFieldsSet.Contains("CC"))
                        {
                            toTracked.Add(new ABTrackChange() { Date = DateTime.Now, DelegateID = session.AccountID, DocID = docID, FieldID = -1, FieldName = "CC", prevValue = prevValues, PrincipalID = session.UserID, ReasonFieldID = "", TransactionID = ConnectionContext.Current.TransactionID, Value = value2 });
                        }
                    }

                    if (role == DocRightsEnum.To)
                    {
                        field = "TO_RECIPIENTS";
                        prevValues = GetUserNameList(doc.DocUsers(DocRightsEnum.To));
                        value2 = GetUserNameList(users);
                        unionOfNames = prevValues + ((!prevValues.Equals("") && !value2.Equals("")) ? "," : "") + value2;
                        // Same rule as for CC, keyed on the TO field.
                        if (trackedFieldsSet.Contains("TO"))
                        {
                            toTracked.Add(new ABTrackChange() { Date = DateTime.Now, DelegateID = session.AccountID, DocID = docID, FieldID = -1, FieldName = "TO", prevValue = prevValues, PrincipalID = session.UserID, ReasonFieldID = "", TransactionID = ConnectionContext.Current.TransactionID, Value = value2 });
                        }
                    }

                    // Meeting roles get activity text but never a change-tracking row. For any
                    // other role, the field and names stay empty strings.
                    if (role == DocRightsEnum.MeetingMembers)
                    {
                        field = "MEETING_PARTICIPANT";
                        prevValues = GetUserNameList(doc.DocUsers(DocRightsEnum.MeetingMembers));
                        value2 = GetUserNameList(users);
                        unionOfNames = prevValues + ((!prevValues.Equals("") && !value2.Equals("")) ? "," : "") + value2;
                    }

                    if (role == DocRightsEnum.MeetingAbsentees)
                    {
                        field = "MEETING_ABSENT";
                        prevValues = GetUserNameList(doc.DocUsers(DocRightsEnum.MeetingAbsentees));
                        value2 = GetUserNameList(users);
                        unionOfNames = prevValues + ((!prevValues.Equals("") && !value2.Equals("")) ? "," : "") + value2;
                    }

                    // The activity parameters are the field, the previous names and the combined
                    // names, built in that order.
                    string activityXML = Activity.CreateParamsXML(session.AccountID, ActivityTypeEnum.DocUserRightsChanged,
                        new object[] { field, prevValues, unionOfNames });

                    long rootID;

                    // A single command stores the users, the chosen target status and the
                    // activity. addActivity and forceStatusUpdate are passed through unchanged.
                    DocCommands.AddDocUsers(docID, session.AccountID, users, role, newStatus, 100, activityXML, session.UserID, addActivity, out rootID, forceStatusUpdate);

                    // One AddedUser event is queued per user in the final list, so group members
                    // each get their own event after expansion.
                    DistributionCollection collectionAddUsers = ConnectionContext.GetDistributionCollection();

                    foreach (long userID in users)
                    {
                        collectionAddUsers.Add(docID, userID, DistributionEventTypeEnum.AddedUser, StatusEnum.Created);
                    }

                    // Tracked changes are written only after the users have been stored.
                    if (toTracked != null && toTracked.Count > 0)
                    {
                        UpdateTrackedChanges(toTracked);
                    }

                    // The reload with refresh is needed to see the status that the write produced.
                    Doc newDoc = DocCache.GetDoc(docID, true);

                    // Parent activity and upward distribution happen only when adding the users
                    // changed the status, and they use the document as it was before the change.
                    if (newDoc.Status != doc.Status)
                    {
                        AddParentActivity(doc);
                        DistributeParents(collectionAddUsers, doc);
                    }

                    if (OnAfterAddUsers != null)
                    {
                        OnAfterAddUsers(this, new AfterAddUsersEventArgs(newDoc));
                    }

                    // The update notice is raised even when no After handler is attached.
                    RaiseEntityUpdated(newDoc);

                    return newDoc;
                }
                catch (LogicException)
                {
                    throw;
                }
                catch (Exception e)
                {
                    // Unlike AddToParent, unexpected errors here are rethrown as they are, not
                    // wrapped in LogicException; the log lists the user IDs, which may already be
                    // expanded from groups.
                    Log.GetLog().Error("Add Users failed\n\tdetails: " + UtilitiesFormat.ArrayToString(users), e);
                    throw;
                }
            }
        }

        /// <summary>
        /// Returns the document's properties
        /// </summary>
        /// <param name="docID">the document id</param>
        /// <returns>the document properties</returns>
        public SettingsCollection GetDocProperties(long docID)
        {
            // Reads from the cache without the refresh flag and without any permission check.
            return DocCache.GetDoc(docID).Properties;
        }

        /// <summary>
        /// Returns the document's properties in the desired section under the desired key
        /// </summary>
        /// <param name="docID">the document id</param>
        /// <param name="propertiesSection">the desired section</param>
        /// <param name="propertiesKey">the desired key</param>
        /// <param name="defaultValue">the default value that will be returned if section/key is empty</param>
        /// <returns>the document properties in the desired section under the desired key</returns>
        public string GetDocProperty(long docID, string propertiesSection, string propertiesKey, string defaultValue)
        {
            // Falls back to defaultValue both when the section or key is missing and when
            // GetProperty returns null; any other value is returned through ToString.
            object o = DocCache.GetDoc(docID).GetProperty(propertiesSection, propertiesKey, defaultValue);
            if (o == null)
            {
                return defaultValue;
            }

            return o.ToString();
        }

		/// <summary>
		/// Add or override the property XML of a document
		/// </summary>
		/// <param name="docID">the document id</param>
		/// <param name="properties">the XML to add or override</param>
        public Doc SetDocProperties(long docID, string properties)
        {
            try
            {
                SettingsCollection sc;
                try
                {
                    // A null argument becomes an empty settings collection instead of an error.
                    if (properties == null)
                    {
                        sc = new SettingsCollection();
                    }
                    else
                    {
                        sc = new SettingsCollection(properties);
                    }
                }
                catch (Exception e)
                {
                    // Parse failures are recognised only by the "Failed to parse XML" text in the
                    // message and become an InvalidXml LogicException; other errors are logged and
                    // rethrown.
                    if (e.Message.IndexOf("Failed to parse XML") != -1)
                    {
                        throw new LogicException(Messages.Errors.ErrorInvalidXml, ServerErrorCodes.DocumentProperitiesInvalidXml);
                    }
                    else
                    {
                        Log.GetLog().Error("SetProperties failed\n\tdocumentID: " + docID + ",\tproperties: " + properties, e);
                        throw;
                    }
                }

                // Parsing is kept apart so the collection overload holds the single copy of the
                // events, the rights check and the write.
                return SetDocProperties(docID, sc);
            }
            catch (LogicException)
            {
                // LogicException, including the InvalidXml one built above, reaches the caller
                // without being logged.
                throw;
            }
            catch (Exception e)
            {
                // An error already logged in the inner catch is logged again here before it is
                // rethrown.
                Log.GetLog().Error("SetDocProperties failed\n\tdocumentID: " + docID + ",\tproperties: " + properties, e);
                throw;
            }
        }

        public Doc SetDocProperties(long docID, SettingsCollection properties)
        {
            CommonSessionInfo session = CommonSessionInfo.GetThreadSession();
            using (Log.GetLog().AddWrapperText(session.ToString()))
            {
                try
                {
                    if (OnBeforeSetDocProperties != null)
                    {
                        // Handlers see the collection before the rights check, so they run even
                        // for callers who will be refused.
                        BeforeSetDocPropertiesEventArgs args = new BeforeSetDocPropertiesEventArgs(docID, properties);
                        OnBeforeSetDocProperties(this, args);

                        if (args.Cancel == true)
                        {
                            throw new LogicException(String.Format(Messages.Errors.ErrorCancelByLogic, args.Message), ServerErrorCodes.LogicCancel);
                        }
                    }

                    Doc doc = DocCache.GetDoc(docID);
                    
                    // Only the creator or the From account of the document may change its
                    // properties; both are compared with the session account.
                    if (doc.CreatedBy != session.AccountID && doc.From != session.AccountID)
                    {
                        throw new LogicException(Messages.Errors.ErrorDocNoPermissionSetProperty, ServerErrorCodes.AccessDenied);
                    }

                    // A null collection is replaced by an empty one before it is written.
                    DocCommands.SetProperties(docID, properties == null ? new SettingsCollection() : properties);
                    // Reloading with refresh makes the After handlers and the update notice see
                    // the stored properties.
                    Doc newDoc = DocCache.GetDoc(docID, true);

                    if (OnAfterSetDocProperties != null)
                    {
                        OnAfterSetDocProperties(this, new AfterSetDocPropertiesEventArgs(newDoc));
                    }

                    RaiseEntityUpdated(newDoc);

                    return newDoc;
                }
                catch (LogicException)
                {
                    throw;
                }
                catch (Exception e)
                {
                    // The log names SetDocProperty even though this is SetDocProperties.
                    Log.GetLog().Error("SetDocProperty failed\n\tdocumentID: " + docID + ",\tproperties: " + properties, e);
                    throw;
                }
            }
        }

        public Doc SetDocProperty(long docID, string propertiesSection, string propertiesKey, string propertiesValue)
        {
            CommonSessionInfo session = CommonSessionInfo.GetThreadSession();
            using (Log.GetLog().AddWrapperText(session.ToString()))
            {
                try
                {
                    if (OnBeforeSetDocProperty != null)
                    {
                        // Handlers get the section, key and value before anything is read or
                        // checked.
                        BeforeSetDocPropertyEventArgs args = new BeforeSetDocPropertyEventArgs(docID, propertiesSection, propertiesKey, propertiesValue);
                        OnBeforeSetDocProperty(this, args);

                        if (args.Cancel == true)
                        {
                            throw new LogicException(String.Format(Messages.Errors.ErrorCancelByLogic, args.Message), ServerErrorCodes.LogicCancel);
                        }
                    }

                    Doc doc = DocCache.GetDoc(docID);

                    // The same creator-or-From rule as SetDocProperties.
                    if (doc.CreatedBy != session.AccountID && doc.From != session.AccountID)
                    {
                        throw new LogicException(Messages.Errors.ErrorDocNoPermissionSetProperty, ServerErrorCodes.AccessDenied);
                    }

                    // Read, modify, write: the cached property collection gets the one key set in
                    // the chosen section, and then the whole collection is written back.
                    SettingsCollection properties = DocCache.GetDoc(docID).Properties;
                    properties[propertiesSection].Set(propertiesKey, propertiesValue);
                    DocCommands.SetProperties(docID, properties);

                    // Reload with refresh so the returned document holds the written value.
                    Doc newDoc = DocCache.GetDoc(docID, true);

                    if (OnAfterSetDocProperty != null)
                    {
                        OnAfterSetDocProperty(this, new AfterSetDocPropertyEventArgs(newDoc));
                    }

                    RaiseEntityUpdated(newDoc);

                    return newDoc;
                }
                catch (LogicException)
                {
                    throw;
                }
                catch (Exception e)
                {
                    Log.GetLog().Error("SetDocProperty failed\n\tdocID: " + docID + ",\tpropertiesSection: " + propertiesSection + ",\tpropertiesKey: " + propertiesKey + ",\tpropertiesValue: " + propertiesValue, e);
                    throw;
                }
            }
        }

        /// <summary>
        /// Return a specific user's properties
        /// </summary>
        /// <param name="docID"></param>
        /// <param name="principalID"></param>
        /// <returns></returns>
        public SettingsCollection GetUserProperties(long docID, long principalID)
        {
            return null;
        }

        /// <summary>
        /// Get a specific user properties
        /// </summary>
        /// <param name="docID"></param>
        /// <param name="principalID"></param>
        /// <param name="propertiesSection"></param>
        /// <param name="propertiesKey"></param>
        /// <returns></returns>
        public string GetUserProperty(long docID, long principalID, string propertiesSection, string propertiesKey, string defaultValue)
        {
            return null;
        }

        public Doc SetUserProperties(long docID, long principalID, string properties)
        {
            try
            {
                SettingsCollection sc;
                try
                {
                    // Same parsing rules as SetDocProperties: null gives an empty collection, and
                    // XML parse failures become InvalidXml.
                    if (properties == null)
                    {
                        sc = new SettingsCollection();
                    }
                    else
                    {
                        sc = new SettingsCollection(properties);
                    }
                }
                catch (Exception e)
                {
                    if (e.Message.IndexOf("Failed to parse XML") != -1)
                    {
                        throw new LogicException(Messages.Errors.ErrorInvalidXml, ServerErrorCodes.DocumentProperitiesInvalidXml);
                    }
                    else
                    {
                        Log.GetLog().Error("SetUserProperties failed\ndocID: " + docID + ",\tprincipalID: " + principalID + ",\tproperties: " + properties, e);
                        throw;
                    }
                }

                // Delegates to the SettingsCollection overload of SetUserProperties.
                return SetUserProperties(docID, principalID, sc);
            }
            catch (LogicException)
            {
                // LogicException passes through without being logged; other failures are logged
                // with the document, principal and raw XML, then rethrown.
                throw;
            }
            catch (Exception e)
            {
                Log.GetLog().Error("SetUserProperties failed\ndocID: " + docID + ",\tprincipalID: " + principalID + ",\tproperties: " + properties, e);
                throw;
            }
        }
        #endregion //Functions
    }
}
