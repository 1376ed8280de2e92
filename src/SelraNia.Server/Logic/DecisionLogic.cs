/*
 * Runs the server-side lifecycle of decision documents: creating, duplicating and editing them,
 * changing their To and Cc recipients, and deleting, cancelling, reopening, freezing and
 * unfreezing them. Each public operation reads the caller's session for the current thread and
 * fires a cancellable Before event. It then checks the input and the caller's rights, writes
 * through DecisionCommands or DocCommands, and reloads the documents through DocCache. Finally it
 * records distribution entries in the connection's DistributionCollection and fires an After event
 * and the base class's entity notification. The CDocDataSet batch methods wrap the status-changing
 * operations in a named transaction on the current ConnectionContext. Parent documents get an
 * activity and a distribution entry whenever a child's status changes.
 */
namespace SelraNia.Server.Logic
{
    using SelraNia.Common.Entities;
    using SelraNia.Common.API;
    using SelraNia.Common.Logging;
    using SelraNia.Common.Types;
    using SelraNia.Server.Data;
    using SelraNia.Common.Validation.Document;
    using SelraNia.Common.Utilities;
    using System;
    using SelraNia.Common.ClientDataSets;
    using System.Collections.Generic;
    using System.Collections;
    using SelraNia.Shared.Resources.Messages;
    using SelraNia.Common.Config;
    using System.Collections.Specialized;
    
    /// <summary>
    /// Holds one event per operation stage, sixteen in all, in Before/After pairs for create,
    /// update, duplicate, delete, reopen, user update, freeze and unfreeze. Every Before handler
    /// can set Cancel on its args, which aborts the call with a LogicException carrying the
    /// handler's Message. The class keeps no state of its own between calls; the session, cache and
    /// distribution collection are reached through static accessors on each call.
    /// </summary>
    public class DecisionLogic : DocLogic, IDecisionLogic
    {
        /// <summary>
        /// The BeforeCreateDecision event handler that calls the business logic.
        /// </summary>
        public event BeforeCreateDecisionEventHandler OnBeforeCreateDecision;

        /// <summary>
        /// The AfterCreateDecision event handler that calls the business logic.
        /// </summary>
        public event AfterCreateDecisionEventHandler OnAfterCreateDecision;

        /// <summary>
        /// The BeforeUpdateDecision event handler that calls the business logic.
        /// </summary>
        public event BeforeUpdateDecisionEventHandler OnBeforeUpdateDecision;

        /// <summary>
        /// The AfterUpdateDecision event handler that calls the business logic.
        /// </summary>
        public event AfterUpdateDecisionEventHandler OnAfterUpdateDecision;

        /// <summary>
        /// The BeforeDuplicateDecision event handler that calls the business logic.
        /// </summary>
        public event BeforeDuplicateDecisionEventHandler OnBeforeDuplicateDecision;

        /// <summary>
        /// The AfterDuplicateDecision event handler that calls the business logic.
        /// </summary>
        public event AfterDuplicateDecisionEventHandler OnAfterDuplicateDecision;

        /// <summary>
        /// The BeforeDeleteDecision event handler that calls the business logic.
        /// </summary>
        public event BeforeDeleteDecisionEventHandler OnBeforeDeleteDecision;

        /// <summary>
        /// The AfterDeleteDecision event handler that calls the business logic
        /// </summary>
        public event AfterDeleteDecisionEventHandler OnAfterDeleteDecision;

        /// <summary>
        /// The BeforeReopenDecision event handler that calls the business logic
        /// </summary>
        public event BeforeReopenDecisionEventHandler OnBeforeReopenDecision;

        /// <summary>
        /// The AfterReopenDecision event handler that calls the business logic
        /// </summary>
        public event AfterReopenDecisionEventHandler OnAfterReopenDecision;

        /// <summary>
        /// The BeforeUpdateUsers event handler that calls the business logic
        /// </summary>
        public event BeforeUpdateUsersEventHandler OnBeforeUpdateUsers;

        /// <summary>
        /// The AfterUpdateUsers event handler that calls the business logic
        /// </summary>
        public event AfterUpdateUsersEventHandler OnAfterUpdateUsers;

        /// <summary>
        /// The BeforeFreezeDecision event handler that calls the business logic
        /// </summary>
        public event BeforeFreezeDecisionEventHandler OnBeforeFreezeDecision;

        /// <summary>
        /// The AfterFreezeDecision event handler that calls the business logic
        /// </summary>
        public event AfterFreezeDecisionEventHandler OnAfterFreezeDecision;

        /// <summary>
        /// The BeforeUnfreezeDecision event handler that calls the business logic
        /// </summary>
        public event BeforeUnfreezeDecisionEventHandler OnBeforeUnfreezeDecision;

        /// <summary>
        /// The AfterUnfreezeDecision event handler that calls the business logic
        /// </summary>
        public event AfterUnfreezeDecisionEventHandler OnAfterUnfreezeDecision;


        /// <summary>
        /// The CreateDecision method validates, creates and returns a Decision object. 
        /// The calling user for this method will be the creator and an owner if the AccountID of the user equals the DecisionDetails.OwnerID parameter.
        /// </summary>
        /// <param name="details">Details of a decision</param>        
        public Doc CreateDecision(DecisionDetails details)
        {
            // Passing null for the custom fields means no custom field values are written,
            // although template creator and recipient fields are still added when
            // details.TemplateID is non-zero.
            return CreateDecision(details, null);
        }

        /// <summary>
        /// The CreateDecision method validates, creates and returns a Decision object. 
        /// The calling user for this method will be the creator and an owner if the AccountID of the user equals the DecisionDetails.OwnerID parameter.
        /// This CreateDecision method is for creating a decision using a template. Use the other method for simple requests.
        /// </summary>
        /// <param name="details">Details of a decision</param>       
        /// <param name="customFields">values for the custom fields (used for Custom Template only)</param>  
        public Doc CreateDecision(DecisionDetails details, CustomFieldStruct[] customFields)
        {
            // The session is read from the current thread, so these methods must run on the thread
            // that set it up. Its AccountID and UserID are used as the acting user for every
            // command below.
            CommonSessionInfo ssn = CommonSessionInfo.GetThreadSession();

            // Every log line written inside this block carries the session text, so failures can
            // be tied to the calling user.
            using (Log.GetLog().AddWrapperText(ssn.ToString()))
            {
                // LogicException is rethrown untouched because it already carries a user-facing
                // message and a server error code. Any other exception is logged with the details
                // before being rethrown, and the bare throw keeps the original stack trace.
                try
                {
                    //	Raise the BeforeCreateDecision event                     
                    if (OnBeforeCreateDecision != null)
                    {
                        // The args hold the same DecisionDetails instance that is validated and
                        // saved below, so a handler that changes it changes what gets created.
                        BeforeCreateDecisionEventArgs args = new BeforeCreateDecisionEventArgs(details);
                        OnBeforeCreateDecision(this, args);

                        if (args.Cancel)
                        {
                            // The handler's message is inserted into the ErrorCancelByLogic
                            // template, and the code ActiontErrorCancelByLogic lets clients tell a
                            // business-rule veto apart from a validation failure.
                            throw new LogicException(string.Format(Errors.ErrorCancelByLogic, args.Message), ServerErrorCodes.ActiontErrorCancelByLogic);
                        }
                    }

                    // Validation of the details object runs before the checks below, which add
                    // decision-specific rules on top of it.
                    details.Validate();

                    // A blank or whitespace-only subject is accepted as long as DescriptionText is
                    // non-empty. For example, subject "  " with description "Approve budget"
                    // passes, while subject "  " with a null or empty description is rejected.
                    if (details.Subject is null || details.Subject.Trim().Length == 0)
                    {
                        // Only null and the exact empty string count as empty here. Unlike the
                        // subject, a description made only of spaces passes this check.
                        if (details.DescriptionText == null || details.DescriptionText.Equals(""))
                        {
                            throw new LogicException(Errors.ErrorDecisionEmptySubjectDescription, ServerErrorCodes.ActiontMissingParameters);
                        }
                    }

                    //	check for a valid date
                    if (Entity.IsNullDate(details.DateStart) || details.DateStart.Equals(null) ||
                        details.DateStart.ToString().Equals(""))
                    {
                        // Both dates are required on creation; unlike updates, there is no stored
                        // value to fall back on.
                        throw new LogicException(Errors.ErrorDecisionDateStartEmpty, ServerErrorCodes.ActiontMissingParameters);
                    }
                    if (Entity.IsNullDate(details.DateDecision) || details.DateDecision.Equals(null) ||
                        details.DateDecision.ToString().Equals(""))
                    {
                        throw new LogicException(Errors.ErrorDecisionDateEmpty, ServerErrorCodes.ActiontMissingParameters);
                    }
                    // The decision date is passed in the first position and the start date in the
                    // second. This matches the rule in GeneralCheckForUpdate that the decision
                    // date may not fall after the start date, so a decision dated the 10th with a
                    // start on the 5th is refused here.
                    if (!Validator.IsStartDateBeforeEndDate(details.DateDecision, details.DateStart))
                    {
                        throw new LogicException(Errors.ErrorDecisionDateBeforeStart, ServerErrorCodes.ActiontCreateWrongObjectOrder);
                    }

                    // At least one To recipient is required; Cc recipients are optional.
                    if (details.ToRecipients == null || details.ToRecipients.Length == 0)
                    {
                        throw new LogicException(Errors.ErrorDecisionNoRecipients, ServerErrorCodes.ActiontMissingParameters);
                    }

                    // The size limit counts To and Cc together, with a null or empty Cc list
                    // counting as zero. For example, 3 To and 2 Cc recipients give 5, which
                    // CheckValidUserNumber compares with the limit for the Decision document type.
                    int numOfRecipients = details.ToRecipients.Length + (details.CcRecipients is null || details.CcRecipients.Length == 0 ? 0 : details.CcRecipients.Length);
                    if (!CheckValidUserNumber(numOfRecipients, DocTypeEnum.Decision))
                    {
                        // The limit shown to the user is read again from the server through
                        // GetMaxUsersFromServer, so the message states the same limit the check
                        // used.
                        throw new LogicException(string.Format(Errors.ErrorDocExceedMaxUsers, GetMaxUsersFromServer(DocTypeEnum.Decision)), ServerErrorCodes.ActiontMaxDocUsers);
                    }
                    
                    // The Cc list is only checked if no To recipient is disabled, because || stops
                    // at the first true result. disabledUser then holds the name from whichever
                    // call found a disabled user.
                    if (AreUsersDisabled(details.ToRecipients, out string disabledUser) || AreUsersDisabled(details.CcRecipients, out disabledUser))
                        throw new LogicException(string.Format(Errors.UsersAreDisabled, disabledUser), ServerErrorCodes.ActiontDisabledUser);

                    // Nothing is written to the database before this point. Every rejection above
                    // leaves no trace, and everything below works on the new entity id returned
                    // here.
                    long entityID = DecisionCommands.CreateDecision(ssn.AccountID, ssn.UserID, details);

                    // A non-zero TemplateID marks a template-based decision. The template is read
                    // from TemplateCache, creator fields are added first, then the caller's custom
                    // values, then the fields for the To recipients.
                    if (details.TemplateID != 0)
                    {
                        Template template = TemplateCache.GetTemplate(details.TemplateID);
                        AddCreatorCustomFields(template, entityID, ssn.AccountID);
                        if (customFields != null)
                        {
                            // The three true flags are passed as they stand; SetDecisionDetails
                            // calls the same method with false in the first position when editing
                            // existing values.
                            SetCustomFieldValues(entityID, customFields, true, true, true);
                        }
                        if (details.ToRecipients != null)
                        {
                            AddRecipientsCustomFields(template, entityID, details.ToRecipients);
                        }
                    }

                    // Every id in DocParentIDs links the new decision as a child of that document.
                    // The array is read without a null check, so callers must supply at least an
                    // empty array.
                    for (int i = 0; i < details.DocParentIDs.Length; i++)
                    {
                        AddToParent(details.DocParentIDs[i], entityID, false, false);
                    }

                    // A decision saved as a draft is stored but not published. Publishing only
                    // happens when SaveAsDraft is false.
                    if (!details.SaveAsDraft)
                    {
                        //	publish original
                        PublishDoc(entityID);
                    }

                    // The decision is reloaded through the cache after all the writes above, so
                    // the returned object reflects published state, parents and custom fields.
                    Decision decision = (Decision)DocCache.GetDoc(entityID, true);
                    // The Create entry is queued on the connection's distribution collection with
                    // StatusNone, because the new document has no previous status.
                    ConnectionContext.GetDistributionCollection().Add(decision.EntityID, DistributionEventTypeEnum.Create, StatusEnum.StatusNone);

                    //	Raise the AfterCreateDecision event                     
                    if (OnAfterCreateDecision != null)
                    {
                        OnAfterCreateDecision(this, new AfterCreateDecisionEventArgs(decision));

                    }
                    // The base class notification runs after the After event, so event handlers
                    // see the decision before generic entity listeners do.
                    RaiseEntityInserted(decision);
                    return decision;
                }
                catch (LogicException)
                {
                    throw;
                }
                catch (Exception ulEx)
                {
                    Log.GetLog().Error("CreateDecision failed\n\tdetails: " + details, ulEx);
                    throw;
                }
            }
        }

        /// <summary>
        /// This method exchange users on decision that the logged in user own
        /// </summary>
        /// <param name="docID">The decision id to update users</param>
        /// <param name="toRecipients">The users list to add to recipients list</param>
        /// <param name="ccRecipients">The users list to add to cc recipients list</param>
        /// <returns>The decision object after update users</returns>
        public Doc UpdateUsers(long docID, long[] toRecipients, long[] ccRecipients)
        {
            // UpdateUsers replaces the To and/or Cc lists of an existing document. A null array
            // leaves that role unchanged, while a non-empty array becomes the new membership.
            CommonSessionInfo ssn = CommonSessionInfo.GetThreadSession();

            using (Log.GetLog().AddWrapperText(ssn.ToString()))
            {
                try
                {
                    //	Raise the BeforeUpdateUsers event                     
                    if (OnBeforeUpdateUsers != null)
                    {
                        BeforeUpdateUsersEventArgs args = new BeforeUpdateUsersEventArgs(docID, toRecipients, ccRecipients);
                        OnBeforeUpdateUsers(this, args);

                        if (args.Cancel)
                        {
                            throw new LogicException(string.Format(Errors.ErrorCancelByLogic, args.Message), ServerErrorCodes.ActiontErrorCancelByLogic);
                        }
                    }
                    
                    // GetValidEntity supplies the document whose ownership, rights and flags drive
                    // the permission checks that follow.
                    Doc doc = GetValidEntity(docID);

                    // Only an owner may change the To list. Passing a non-empty To array as a
                    // non-owner fails before any other check.
                    if (toRecipients != null && toRecipients.Length != 0 && !doc.IsOwner)
                        throw new LogicException(Errors.ErrorDecisionNoPermissions, ServerErrorCodes.ActiontDocNotOwner);
                    if (ccRecipients != null && ccRecipients.Length != 0)
                    {
                        // A non-owner who holds the Cc right may change the Cc list only when the
                        // document's AllowUpdateCcRecipients flag is set.
                        if (!doc.IsOwner && doc.HasRight(ssn.AccountID, DocRightsEnum.CcRecipients) && (doc.Flags & DocFlagsEnum.AllowUpdateCcRecipients) == 0)
                            throw new LogicException(Errors.ErrorDecisionNoPermissions, ServerErrorCodes.ActiontDocNotOwner);
                    }
                    
                    // This check runs whatever lists were passed: a non-owner holding the To right
                    // is refused unless the AllowUpdateCcRecipients flag is set.
                    if (!doc.IsOwner && doc.HasRight(ssn.AccountID, DocRightsEnum.ToRecipients) && (doc.Flags & DocFlagsEnum.AllowUpdateCcRecipients) == 0)
                        throw new LogicException(Errors.ErrorDecisionNoPermissions, ServerErrorCodes.ActiontDocNotOwner);

                    // CheckUserExist returns the names of passed users who are already on the
                    // document, or an empty string. The two results are joined with a comma only
                    // when the first is non-empty. For example, "Ann" and "Bob" give "Ann,Bob",
                    // and any non-empty result rejects the whole call.
                    String strUsers = CheckUserExist(toRecipients);
                    strUsers += strUsers.Equals("") ? CheckUserExist(ccRecipients) : "," + CheckUserExist(ccRecipients);
                    if (!strUsers.Equals(""))
                        throw new LogicException(string.Format(Errors.ErrorUserAlreadyInList, strUsers), ServerErrorCodes.ActiontUserAlreadyInList);

                    // The size limit is checked only when at least one list has members. It uses
                    // the sum of both passed arrays measured against the document's own type, for
                    // example 4 To plus 1 Cc equals 5.
                    if ((toRecipients != null && toRecipients.Length != 0) || (ccRecipients != null && ccRecipients.Length != 0))
                    {
                        int numOfRecipients = (toRecipients == null ? 0 : toRecipients.Length) + (ccRecipients == null ? 0 : ccRecipients.Length);
                        if (!CheckValidUserNumber(numOfRecipients, doc.DocType))
                        {
                            throw new LogicException(string.Format(Errors.ErrorDocExceedMaxUsers, GetMaxUsersFromServer(doc.DocType)), ServerErrorCodes.ActiontMaxDocUsers);
                        }
                    }
                    
                    // These locals build the activity XML for each role. roleName stays empty
                    // unless a non-empty list was passed, and in that case no activity parameters
                    // are created.
                    string roleList = "";
                    string roleName = "";
                    string newValue = "";
                    string activityParams = "";
                    long toTimestamp = 0;
                    long ccTimestamp = 0;

                    // update new to recipients
                    if (toRecipients != null)
                    {
                        // The activity record keeps the old member names (roleList) next to the
                        // new ones (newValue), so history shows the full before and after lists.
                        if (toRecipients.Length != 0)
                        {
                            roleName = "TO_RECIPIENTS";
                            roleList = GetUserNameList(doc.DocUsers(DocRightsEnum.ToRecipients));
                            newValue = GetUserNameList(toRecipients);
                        }

                        if (!roleName.Equals(""))
                            activityParams = Activity.CreateParamsXML(ssn.AccountID, ActivityTypeEnum.Update, roleName, roleList, newValue);
                        
                        // GetUsersToRemove works out which current To members are missing from the
                        // new array, so one command both adds and removes. A non-null empty array
                        // still reaches this call.
                        DocCommands.UpdateUsers(docID, ssn.AccountID, toRecipients, GetUsersToRemove(toRecipients, doc.DocUsers(DocRightsEnum.ToRecipients)), DocRightsEnum.ToRecipients, ssn.UserID, activityParams, out toTimestamp, true);
                    }

                    // update new cc recipients
                    if (ccRecipients != null)
                    {
                        // The Cc role is processed the same way as the To role, against the Cc
                        // members read from the document loaded before any update.
                        if (ccRecipients.Length != 0)
                        {
                            roleName = "CC_RECIPIENTS";
                            roleList = GetUserNameList(doc.DocUsers(DocRightsEnum.CcRecipients));
                            newValue = GetUserNameList(ccRecipients);
                        }

                        if (!roleName.Equals(""))
                            activityParams = Activity.CreateParamsXML(ssn.AccountID, ActivityTypeEnum.Update, roleName, roleList, newValue);

                        DocCommands.UpdateUsers(docID, ssn.AccountID, ccRecipients, GetUsersToRemove(ccRecipients, doc.DocUsers(DocRightsEnum.CcRecipients)), DocRightsEnum.CcRecipients, ssn.UserID, activityParams, out ccTimestamp, true);
                    }

                    // The document is reloaded after both role updates so the returned object and
                    // the After event see the final membership.
                    Doc decision = DocCache.GetDoc(docID, true);

                    //	Raise the AfterUpdateUsers event
                    if (OnAfterUpdateUsers != null)
                    {
                        OnAfterUpdateUsers(this, new AfterUpdateUsersEventArgs(decision));
                    }

                    RaiseEntityUpdated(decision);
                    return decision;
                }
                catch (LogicException)
                {
                    throw;
                }
                catch (Exception ulEx)
                {
                    // The log text names only the document id, since the recipient arrays may be
                    // large.
                    Log.GetLog().Error("Update Users failed\n\tdetails: taskID=" + docID, ulEx);
                    throw;
                }
            }
        }


        /// <summary>
        /// The SetDecisionDetails method will update the decision whose DecisionID matches the decisionID parameter.
        /// This method only handles simple decisions. Please use the overloaded method to update a decision that was created using a template.
        /// </summary>
        /// <param name="decisionID">The id of the Decision</param>
        /// <param name="decisionDetails">Details of a decision</param>        
        public Doc SetDecisionDetails(long decisionID, DecisionDetails decisionDetails)
        {
            // Passing null custom fields means no custom field values are changed, even for a
            // decision created from a template.
            return SetDecisionDetails(decisionID, decisionDetails, null);
        }

        /// <summary>
        /// The SetDecisionDetails method will update the decision whose DecisionID matches the decisionID parameter.
        /// The overload method to update a decision for either a simple or template decision. 
        /// </summary>
        /// <param name="decisionID">The id of the Decision</param>
        /// <param name="decisionDetails">Details of a decision</param>        
        /// <param name="customFields">The values for the custom fields (use for decisions that were created using templates)</param>  
        public Doc SetDecisionDetails(long decisionID, DecisionDetails decisionDetails, CustomFieldStruct[] customFields)
        {
            // SetDecisionDetails applies only the fields selected by DetailMask. It first compares
            // each selected field with the stored decision to build one activity record, then
            // writes the update. Recipients and custom fields are handled after the main update.
            CommonSessionInfo ssn = CommonSessionInfo.GetThreadSession();

            using (Log.GetLog().AddWrapperText(ssn.ToString()))
            {
                try
                {
                    //	Raise the BeforeUpdateDecision event
                    if (OnBeforeUpdateDecision != null)
                    {
                        BeforeUpdateDecisionEventArgs args = new BeforeUpdateDecisionEventArgs(decisionID, decisionDetails);
                        OnBeforeUpdateDecision(this, args);

                        if (args.Cancel)
                        {
                            throw new LogicException(string.Format(Errors.ErrorCancelByLogic, args.Message), ServerErrorCodes.ActiontErrorCancelByLogic);
                        }
                    }

                    // docUpdated decides whether DocCommands.UpdateDetailsTimestamp is called at
                    // the end; it is set when a compared field changed, or whenever recipients or
                    // custom fields are supplied.
                    bool docUpdated = false;
                    // CheckForUpdate
                    Decision oriDecision = (Decision)GetValidEntity(decisionID);
                    oriDecision.ParentDocs.TrimExcess();

                    // GeneralCheckForUpdate throws at once for a folder or template change. For
                    // other problems it returns a message, which is wrapped here in
                    // ErrorDecisionCannotUpdate with the ActiontExecutePermission code.
                    string strCheckUpdate = GeneralCheckForUpdate(oriDecision, decisionDetails, ssn.AccountID);
                    if (!strCheckUpdate.Equals(""))
                        throw new LogicException(string.Format(Errors.ErrorDecisionCannotUpdate, strCheckUpdate), ServerErrorCodes.ActiontExecutePermission);

                    // Validation runs after the update permission checks, so a caller without
                    // rights gets the permission error rather than a validation error.
                    decisionDetails.Validate();

                    // Check details to insert activity record
                    string SubjectFieldName = "";
                    string SubjectOldValue = "";
                    string SubjectNewValue = "";

                    string DateDecisionFieldName = "";
                    string DateDecisionOldValue = "";
                    string DateDecisionNewValue = "";

                    string DateStartFieldName = "";
                    string DateStartOldValue = "";
                    string DateStartNewValue = "";

                    string DescriptionFieldName = "";
                    string DescriptionOldValue = "";
                    string DescriptionNewValue = "";

                    string DuplicateFieldName = "";

                    PriorityEnum OpPriorityEnum = PriorityEnum.Normal;
                    PriorityEnum OpPriorityNewEnum = PriorityEnum.Normal;

                    string OpToRecipients = "";
                    string OpCcRecipients = "";
                    string DocRefFieldName = "";
                    string RemarkFieldName = "";
                    string RemarkOldValue = "";
                    string RemarkNewValue = "";

                    string DecidedByFieldName = "";
                    string OldDecidedBy = "";
                    string NewDecidedBy = "";

                    // Subject is compared with exact, case-sensitive string equality, so changing
                    // only letter case counts as a change.
                    if ((decisionDetails.DetailMask & DecisionDetailMaskEnum.Subject) != 0)
                    {
                        if (!oriDecision.Subject.Equals(decisionDetails.Subject))
                        {
                            SubjectFieldName = "SUBJECT";
                            SubjectOldValue = oriDecision.Subject;
                            SubjectNewValue = decisionDetails.Subject;
                            docUpdated = true;
                        }
                    }


                    if ((decisionDetails.DetailMask & DecisionDetailMaskEnum.DateDecision) != 0)
                    {
                        // Only the calendar date is compared. Moving the decision time from 09:00
                        // to 17:00 on the same day records no change, while moving it to the next
                        // day does.
                        if (oriDecision.DecidedOn.Date != decisionDetails.DateDecision.Date)
                        {
                            DateDecisionFieldName = "DATE_DECISION";
                            DateDecisionOldValue = Activity.DateToString(oriDecision.DecidedOn, true);
                            DateDecisionNewValue = Activity.DateToString(decisionDetails.DateDecision, true);
                        }
                    }


                    if ((decisionDetails.DetailMask & DecisionDetailMaskEnum.DateStart) != 0)
                    {
                        if (oriDecision.StartDate.Date != decisionDetails.DateStart.Date)
                        {
                            DateStartFieldName = "DATE_START";
                            DateStartOldValue = Activity.DateToString(oriDecision.StartDate, true);
                            DateStartNewValue = Activity.DateToString(decisionDetails.DateStart, true);
                            docUpdated = true;
                        }
                    }


                    if ((decisionDetails.DetailMask & DecisionDetailMaskEnum.DescriptionText) != 0)
                    {
                        // A migrated item counts as changed only when CompareDescription also
                        // reports a difference. Non-migrated items need only differ under the
                        // plain string.Compare.
                        if (string.Compare(oriDecision.DescriptionText, decisionDetails.DescriptionText) != 0)
                        {
                            if (!IsItemMigrated(oriDecision) || (CompareDescription(oriDecision.DescriptionText, decisionDetails.DescriptionText) != 0))
                            {
                                DescriptionFieldName = "DESCRIPTION_TEXT";
                                DescriptionOldValue = oriDecision.DescriptionText;
                                DescriptionNewValue = decisionDetails.DescriptionText;
                                docUpdated = true;
                            }
                        }
                    }


                    // Priority is logged through the RemarkFieldName slot with the name
                    // "PRIORITY"; the old and new enum values go in their own parameters.
                    if ((decisionDetails.DetailMask & DecisionDetailMaskEnum.Priority) != 0)
                    {
                        if (oriDecision.Priority != decisionDetails.Priority)
                        {
                            RemarkFieldName = "PRIORITY";
                            OpPriorityEnum = oriDecision.Priority;
                            OpPriorityNewEnum = decisionDetails.Priority;
                            docUpdated = true;
                        }
                    }


                    // Decided_By is compared with exact string equality, and the stored value is
                    // used as the old value in the activity.
                    if ((decisionDetails.DetailMask & DecisionDetailMaskEnum.Decided_By) != 0)
                    {
                        if (!oriDecision.DecidedBy.Equals(decisionDetails.Decided_By))
                        {
                            DecidedByFieldName = "DECIDED_BY";
                            OldDecidedBy = oriDecision.DecidedBy;
                            NewDecidedBy = decisionDetails.Decided_By;
                        }
                    }

                    // Both recipient lists are captured before UpdateDecision runs, so
                    // SetDecisionRecipients can diff the requested lists against membership as it
                    // stood before this call.
                    long[] OpSomeToRecipients = oriDecision.DocUsers(DocRightsEnum.ToRecipients);
                    long[] OpSomeCcRecipients = oriDecision.DocUsers(DocRightsEnum.CcRecipients);

                    string strParams = "";
                    // The activity XML is built only when at least one field name is non-empty.
                    // Otherwise strParams stays empty for UpdateDecision.
                    if (!SubjectFieldName.Equals("") || !DateDecisionFieldName.Equals("") ||
                        !DateStartFieldName.Equals("") || !DescriptionFieldName.Equals("") ||
                        !RemarkFieldName.Equals("") || !OpToRecipients.Equals("") ||
                        !OpCcRecipients.Equals("") || !DecidedByFieldName.Equals("") ||
                        !DocRefFieldName.Equals("") || !DuplicateFieldName.Equals(""))
                    {
                        strParams = Activity.CreateParamsXML(ssn.AccountID, ActivityTypeEnum.Update, SubjectFieldName, SubjectOldValue, SubjectNewValue, DateDecisionFieldName, DateDecisionOldValue, DateDecisionNewValue, DateStartFieldName, DateStartOldValue, DateStartNewValue,
                            DescriptionFieldName, DescriptionOldValue, DescriptionNewValue, RemarkFieldName,
                            OpPriorityEnum, OpPriorityNewEnum, OpToRecipients, RemarkOldValue, RemarkNewValue, DecidedByFieldName, OldDecidedBy, NewDecidedBy);
                    }

                    long decisionTimestamp = 0;
                    // The original decision is passed along with the details so the command has
                    // the stored values to work from.
                    DecisionCommands.UpdateDecision(decisionID, ssn.AccountID, decisionDetails, oriDecision, ssn.UserID, strParams, out decisionTimestamp);

                    // Recipients are only applied when their mask bit is set.
                    // SetDecisionRecipients turns the requested list into separate add and remove
                    // calls.
                    if ((decisionDetails.DetailMask & DecisionDetailMaskEnum.ToRecipients) != 0)
                    {
                        SetDecisionRecipients(decisionID, decisionDetails.ToRecipients, OpSomeToRecipients, DocRightsEnum.ToRecipients);
                        docUpdated = true;
                    }

                    if ((decisionDetails.DetailMask & DecisionDetailMaskEnum.CcRecipients) != 0)
                    {
                        SetDecisionRecipients(decisionID, decisionDetails.CcRecipients, OpSomeCcRecipients, DocRightsEnum.CcRecipients);
                        docUpdated = true;
                    }

                    // Custom fields are written only for decisions that were created from a
                    // template; values passed for a simple decision are ignored.
                    if (oriDecision.CustomTemplateID != 0 && customFields != null)
                    {
                        SetCustomFieldValues(decisionID, customFields, false, true, true);
                        docUpdated = true;
                    }

                    if (docUpdated)
                    {
                        DocCommands.UpdateDetailsTimestamp(decisionID);
                    }

                    // The decision is reloaded after every write above; its status is compared
                    // with the original to see whether parents need updating.
                    Decision decision = (Decision)DocCache.GetDoc(decisionID, true);
                    DistributionCollection dc = ConnectionContext.GetDistributionCollection();
                    // The UpdateDetails entry carries the status from before the update.
                    dc.Add(decisionID, DistributionEventTypeEnum.UpdateDetails, oriDecision.Status);
                    if (decision.Status != oriDecision.Status)
                    {
                        // When the update changed the status, the parents of the original decision
                        // get an activity and are added to the distribution collection. The
                        // original object is used so the parent list is the one from before the
                        // update.
                        StandAloneLogic.AddParentActivity(oriDecision);
                        StandAloneLogic.DistributeParents(dc, oriDecision);

                    }
                    //	Raise the AfterUpdateDecision event
                    if (OnAfterUpdateDecision != null)
                    {
                        OnAfterUpdateDecision(this, new AfterUpdateDecisionEventArgs(decision));
                    }
                    RaiseEntityUpdated(decision);
                    return decision;
                }
                catch (LogicException)
                {
                    throw;
                }
                catch (Exception ulEx)
                {
                    // The log message includes the details object so a failed update can be
                    // reproduced from the log.
                    Log.GetLog().Error("UpdateDecision failed\n\tdetails: " + decisionDetails, ulEx);
                    throw;
                }
            }
        }

        /// <summary>
        /// The DuplicateDecision method creates a new decision with the same property values as 
        /// the decision represented by the decisionID parameter.  It may be useful to copy one of 
        /// your previous decision that may contain many recipients.
        /// </summary>
        /// <param name="decisionID">the decision to duplicate from</param>
        /// <param name="copyAttachment">whether attachment should also be copied</param>
        /// <returns>the new duplicated decision</returns>
        public Doc DuplicateDecision(long decisionID, bool copyAttachment)
        {
            // DuplicateDecision builds a fresh DecisionDetails from a stored decision and hands it
            // to CreateDecision. The copy therefore goes through the same validation, size limit,
            // disabled-user check, events and publishing as a normal creation.
            CommonSessionInfo ssn = CommonSessionInfo.GetThreadSession();

            using (Log.GetLog().AddWrapperText(ssn.ToString()))
            {
                try
                {
                    //	Raise the BeforeDuplicateDecision event
                    if (OnBeforeDuplicateDecision != null)
                    {
                        BeforeDuplicateDecisionEventArgs args = new BeforeDuplicateDecisionEventArgs(decisionID, copyAttachment);
                        OnBeforeDuplicateDecision(this, args);

                        if (args.Cancel)
                        {
                            throw new LogicException(string.Format(Errors.ErrorCancelByLogic, args.Message), ServerErrorCodes.ActiontErrorCancelByLogic);
                        }
                    }

                    // Owners and anyone holding the To or Cc right may duplicate; other users are
                    // refused even if they can see the document.
                    Decision originalDecision = (Decision)GetValidEntity(decisionID);

                    if (!originalDecision.IsOwner && !originalDecision.HasRight(ssn.AccountID, DocRightsEnum.ToRecipients) && !originalDecision.HasRight(ssn.AccountID, DocRightsEnum.CcRecipients))
                    {
                        throw new LogicException(Errors.ErrorDecisionNoPermissions, ServerErrorCodes.ActiontDocNotOwner);
                    }

                    DecisionDetails decDetails = new DecisionDetails();

                    // The recipient lists are copied from the original, so the new decision begins
                    // with the same To and Cc members and must still pass the size and
                    // disabled-user checks in CreateDecision.
                    decDetails.ToRecipients = originalDecision.DocUsers(DocRightsEnum.ToRecipients);
                    decDetails.CcRecipients = originalDecision.DocUsers(DocRightsEnum.CcRecipients);
                    DateTime now = DateTime.Now;
                    // Dates are moved forward to the current time when they lie in the past, and
                    // future dates are kept. For example, an original start of last Monday becomes
                    // now, while a start next week stays as it was. The same rule applies to the
                    // decision date.
                    decDetails.DateStart = originalDecision.StartDate > now ? originalDecision.StartDate : now;
                    decDetails.DateDecision = originalDecision.DecidedOn > now ? originalDecision.DecidedOn : now;
                    decDetails.DescriptionText = originalDecision.DescriptionText;
                    decDetails.DescriptionHtml = originalDecision.DescriptionHtml;
                    decDetails.Subject = originalDecision.Subject;
                    // The folder is the one the original sits in for the calling account, and the
                    // caller's own user properties for the original are copied to the new
                    // decision.
                    decDetails.FolderID = originalDecision.FolderID(ssn.AccountID);
                    decDetails.TemplateID = originalDecision.CustomTemplateID;
                    decDetails.DelegatePrivacy = originalDecision.DelegatePrivacy;
                    decDetails.Flags = originalDecision.Flags;
                    decDetails.Priority = originalDecision.Priority;
                    decDetails.Reference = originalDecision.Reference;
                    decDetails.Properties = originalDecision.Properties.ToXml();
                    SettingsCollection userProperties = GetUserProperties(decisionID, ssn.AccountID);
                    decDetails.UserProperties = userProperties.ToXml();
                    decDetails.Decided_By = originalDecision.DecidedBy;
                    
                    // Custom field values are copied only when the original was created from a
                    // template. With a template id of 0, CreateDecision gets null and writes no
                    // custom values.
                    Decision duplicatedDecision = (Decision)this.CreateDecision(decDetails, originalDecision.CustomTemplateID != 0 ? this.GetCustomFieldValues(originalDecision) : null);

                    //	Raise the AfterDuplicateDecision event
                    if (OnAfterDuplicateDecision != null)
                    {
                        OnAfterDuplicateDecision(this, new AfterDuplicateDecisionEventArgs(duplicatedDecision));
                    }
                    RaiseEntityInserted(duplicatedDecision);
                    return duplicatedDecision;
                }
                catch (LogicException)
                {
                    throw;
                }
                catch (Exception ulEx)
                {
                    Log.GetLog().Error("DuplicateDecision failed\n\tdecisionID: " + decisionID, ulEx);
                    throw;
                }
            }
        }

        /// <summary>
        /// The ReopenDecision method reopens an array of decisions, specified by an array of WebUserIDs 
        /// in the qualifyingUserID element of each DecisionReopen object
        /// </summary>
        /// <param name="decisionIDs">Decision id to reopen</param>
        /// <param name="reopenParams">Options for reopen a decision </param>
        /// <returns>A list of Decision objects</returns>
        public List<Doc> ReopenDecision(long[] decisionIDs, DecisionReopen[] reopenParams)
        {
            // ReopenDecision works through every requested id and collects a message for each one
            // it cannot reopen, rather than stopping at the first. Only after all valid ids are
            // processed are the collected messages thrown together.
            CommonSessionInfo ssn = CommonSessionInfo.GetThreadSession();

            using (Log.GetLog().AddWrapperText(ssn.ToString()))
            {
                try
                {
                    //	Raise the BeforeReopenDecison event
                    if (OnBeforeReopenDecision != null)
                    {
                        BeforeReopenDecisionEventArgs args = new BeforeReopenDecisionEventArgs(decisionIDs);
                        OnBeforeReopenDecision(this, args);

                        if (args.Cancel)
                        {
                            throw new LogicException(string.Format(Errors.ErrorCancelByLogic, args.Message), ServerErrorCodes.ActiontErrorCancelByLogic);
                        }
                    }

                    string strErrors = "";
                    Decision decision = null;
                    // Snapshots of all requested documents are taken before any change, so their
                    // statuses can later be compared with the reloaded versions to find the ones
                    // whose status changed.
                    List<Doc> oriDocs = DocCache.GetDocs(decisionIDs);
                    oriDocs.ForEach(x => x.ParentDocs.TrimExcess());
                    for (int i = 0; i < decisionIDs.Length; i++)
                    {
                        decision = (Decision)DocCache.GetDoc(decisionIDs[i]);
                        // Checks run in this order: missing document, then not cancelled for the
                        // calling account, then not owned. A failed id adds its message and the
                        // loop moves on to the next id.
                        if (decision == null)
                        {
                            strErrors += string.Format(Errors.ErrorDecisionNotExist, decisionIDs[i]);
                            continue;
                        }
                        if (decision.UserStatus(ssn.AccountID) != StatusEnum.Cancelled)
                        {
                            strErrors += string.Format(Errors.ErrorDecisionNotCancelled, decisionIDs[i]);
                            continue;
                        }
                        if (!decision.IsOwner)
                        {
                            strErrors += string.Format(Errors.ErrorDecisionNoPermissions, decisionIDs[i]);
                            continue;
                        }

                        string activityInfo = Activity.CreateParamsXML(ssn.AccountID, ActivityTypeEnum.Reopen);
                        long timestamp = 0;
                        // The decision's current timestamp is passed with the reopen command,
                        // together with an activity record of type Reopen for the calling account.
                        DecisionCommands.ReopenDecision(ssn.AccountID, ssn.UserID, decisionIDs[i], decision.Timestamp, activityInfo, out timestamp);
                    }
                    // The reload covers every requested id, including ones that failed above, so
                    // the returned list may contain unchanged decisions.
                    List<Doc> reopenedDocuments = DocCache.GetDocs(decisionIDs, true);
                    DistributionCollection dc = ConnectionContext.GetDistributionCollection();
                    foreach (Doc item in oriDocs)
                    {
                        // A parent activity and parent distribution happen only for documents
                        // whose status actually changed, which skips ids that failed the checks.
                        Doc doc = reopenedDocuments.Find(x => x.EntityID == item.EntityID);
                        if(doc != null && doc.Status != item.Status)
                        {
                            StandAloneLogic.AddParentActivity(item);
                            StandAloneLogic.DistributeParents(dc, item);
                        }
                    }
                    // The error is thrown after the successful reopens and parent updates above
                    // were already issued. The After event and entity notifications therefore only
                    // run when every id succeeded.
                    if (!strErrors.Equals(""))
                    {
                        throw new LogicException(string.Format(Errors.ErrorCancelByLogic, strErrors), ServerErrorCodes.ActiontExecutePermission);
                    }

                    //	Raise the AfterReopenDecision event
                    if (OnAfterReopenDecision != null)
                    {
                        OnAfterReopenDecision(this, new AfterReopenDecisionEventArgs(reopenedDocuments, string.Format(Errors.ErrorDecisionCannotReopen, strErrors)));
                    }
                    foreach (Doc doc in reopenedDocuments)
                    {
                        RaiseEntityUpdated(doc);
                    }
                    return reopenedDocuments;
                }
                catch (LogicException)
                {
                    throw;
                }
                catch (Exception ulEx)
                {
                    Log.GetLog().Error("ReopenDecision failed", ulEx);
                    throw;
                }
            }
        }

        /// <summary>
        /// This method deletes the decisions whose decisionIDs are specified in the decisionIDs array.  
        /// Decisions can be set as either Cancelled or Moved to Recycle. 
        /// </summary>
        /// <param name="decisionIDs">Decision id(s) to delete</param>
        /// <param name="decisionDeleteParam">Delete parameters. </param>
        /// <returns>A list of Decision objects</returns>
        public List<Doc> DeleteDecision(long[] decisionIDs, DecisionDelete[] decisionDeleteParam)
        {
            // The distribution collection is taken before the log scope, and every delete, cancel
            // and recycle entry in this method is queued on it.
            CommonSessionInfo ssn = CommonSessionInfo.GetThreadSession();
            DistributionCollection dc = ConnectionContext.GetDistributionCollection();
            using (Log.GetLog().AddWrapperText(ssn.ToString()))
            {
                try
                {
                    //	Raise the BeforeDeleteDecision event
                    if (OnBeforeDeleteDecision != null)
                    {
                        BeforeDeleteDecisionEventArgs args = new BeforeDeleteDecisionEventArgs(decisionIDs, decisionDeleteParam);
                        OnBeforeDeleteDecision(this, args);

                        if (args.Cancel)
                        {
                            throw new LogicException("Request cancelled by business logic: " + args.Message,
                                                     ServerErrorCodes.ActiontErrorCancelByLogic);
                        }
                    }

                    // The original statuses are kept here so that, after the changes, only
                    // documents whose status really changed update their parents.
                    List<Doc> oriDocs = DocCache.GetDocs(decisionIDs);
                    oriDocs.ForEach(x => x.ParentDocs.TrimExcess());

                    ArrayList arrDeletedDecisions = new ArrayList();
                    List<DecisionDelete> lstDecisionDeleteParam = new List<DecisionDelete>();

                    string strErrors = "";
                    for (int i = 0; i < decisionIDs.Length; i++)
                    {
                        Decision decision = (Decision)DocCache.GetDoc(decisionIDs[i]);

                        if (decision == null)
                        {
                            strErrors += string.Format(Errors.ErrorDecisionNotExist, decisionIDs[i]);
                            continue;
                        }
                        // An Open decision needs delete parameters to choose between cancel and
                        // recycle. Drafts can be deleted with a null parameter array. When the
                        // array is supplied, it is read at the same index as decisionIDs.
                        if (decision.Status == StatusEnum.Open && decisionDeleteParam == null)
                        {
                            strErrors += Errors.ErrorDecisionMissingDeleteParam;
                            continue;
                        }
                        DecisionDelete deleteParam = decisionDeleteParam == null ? null : decisionDeleteParam[i];
                        // CanDelete returns an empty string when the caller may delete, or a
                        // formatted reason that is added to the collected errors.
                        string strResult = CanDelete(decision, ssn.AccountID, deleteParam);
                        if (!strResult.Equals(""))
                        {
                            strErrors += strResult;
                            continue;
                        }

                        // Repeated ids are processed once, and the parameter list is filled in the
                        // same order as the decision list so both can be read by the same index.
                        if (!arrDeletedDecisions.Contains(decision))
                        {
                            arrDeletedDecisions.Add(decision);
                            lstDecisionDeleteParam.Add(deleteParam);
                        }
                    }

                    for (int i = 0; i < arrDeletedDecisions.Count; i++)
                    {
                        string ActivityInfo = "";
                        long timestamp = 0;
                        Decision d = (Decision)arrDeletedDecisions[i];
                        long decisionID = d.EntityID;
                        // A draft is deleted outright. An Open decision is either cancelled or
                        // moved to the caller's recycle folder. Decisions in any other status fall
                        // through the switch with no action.
                        switch (d.Status)
                        {
                            case StatusEnum.Draft:
                                DocCommands.DeleteDraftDocByCreator(decisionID, ssn.AccountID);
                                dc.Add(decisionID, DistributionEventTypeEnum.Delete, d.Status);
                                RaiseEntityDeleted(d);
                                break;
                            case StatusEnum.Open:
                                // An Open decision only reaches this point with a non-null
                                // parameter array, because a null array was already rejected for
                                // Open decisions in the first loop.
                                if (lstDecisionDeleteParam[i].ChangeStatusToCancel)
                                {
                                    ActivityInfo = Activity.CreateParamsXML(ssn.AccountID, ActivityTypeEnum.DeleteQuestion);

                                    // Only the owner's cancel reaches
                                    // DecisionCommands.CancelDecision. The update is then
                                    // distributed to every recipient, every viewer and the caller,
                                    // so each of them is notified once per id in that combined
                                    // list.
                                    if (d.IsOwner)
                                    {
                                        DecisionCommands.CancelDecision(decisionID, d.Timestamp, ssn.AccountID, ssn.UserID, lstDecisionDeleteParam[i].Comment, lstDecisionDeleteParam[i].RichComment,
                                            lstDecisionDeleteParam[i].ChangeStatusToCancel, lstDecisionDeleteParam[i].MoveToRecycle, ActivityInfo, out timestamp);
                                        List<long> recipientsAndViewers = new List<long>(d.Recipients);
                                        recipientsAndViewers.AddRange(d.Viewers);
                                        recipientsAndViewers.Add(ssn.AccountID);
                                        foreach(long recipientID in recipientsAndViewers)
                                        {
                                            dc.Add(decisionID, recipientID, DistributionEventTypeEnum.UpdateDetails, d.Status, null);
                                        }
                                    }
                                }
                                else
                                {
                                    // Moving to the recycle folder affects only the caller, so the
                                    // Delete entry is addressed to the calling account alone and
                                    // not to the other members.
                                    DecisionCommands.MoveToRecycleFolder(decisionID, ssn.AccountID);
                                    dc.Add(decisionID, ssn.AccountID, DistributionEventTypeEnum.Delete, d.Status, null);
                                }
                                break;
                        }
                    }
                    List<Doc> result = DocCache.GetDocs(decisionIDs, true);
                    foreach (Doc item in oriDocs)
                    {
                        Doc doc = result.Find(x => x.EntityID == item.EntityID);
                        if (doc != null && doc.Status != item.Status)
                        {
                            StandAloneLogic.AddParentActivity(item);
                            StandAloneLogic.DistributeParents(dc, item);
                        }
                    }
                    //	Raise the AfterDeleteDecision event
                    if (OnAfterDeleteDecision != null)
                    {
                        // The After event runs before the collected errors are thrown, and
                        // receives the reloaded documents together with the error text formatted
                        // into ErrorDocMoveToRecycle.
                        OnAfterDeleteDecision(this, new AfterDeleteDecisionEventArgs(result, string.Format(Errors.ErrorDocMoveToRecycle, strErrors)));
                    }

                    if (!strErrors.Equals(""))
                    {
                        throw new LogicException(string.Format(Errors.ErrorDocMoveToRecycle, strErrors), ServerErrorCodes.ActiontExecutePermission);
                    }
                    Doc modifiedDecision;
                    // Update notifications go out only for decisions that DocCache still returns;
                    // documents it no longer finds are skipped.
                    foreach (Doc decision in arrDeletedDecisions)
                    {
                        if ((modifiedDecision = DocCache.GetDoc(decision.EntityID)) != null)
                            RaiseEntityUpdated(modifiedDecision);
                    }
                    return result;
                }
                catch (LogicException)
                {
                    throw;
                }
                catch (Exception ulEx)
                {
                    Log.GetLog().Error("DeleteDecision failed", ulEx);
                    throw;
                }
            }
        }

        /// <summary>
        /// The AddCcRecipients method appends CC recipients to a document (decisions only)
        /// </summary>
        /// <param name="decisionID">The decision id to update users</param>
        /// <param name="ccRecipients">The users list to add to cc recipients list</param>
        /// <returns>The decision object after update users</returns>
        public Doc AddCcRecipients(long decisionID, long[] ccRecipients)
        {
            // Delegates to the base class AddUsers with the Cc role. SetDecisionRecipients uses
            // this to apply the users that appear only in the new Cc list.
            return AddUsers(decisionID, ccRecipients, DocRightsEnum.CcRecipients, true);
        }


        /// <summary>
        /// The RemoveCcRecipients method removes CC recipients from a document (decisions only)
        /// </summary>
        /// <param name="decisionID">The decision id to update users</param>
        /// <param name="ccRecipients">The users list to remove from cc recipients list</param>
        /// <returns>The decision object after update users</returns>
        public Doc RemoveCcRecipients(long decisionID, long[] ccRecipients)
        {
            // Delegates to the base class RemoveUsers with the Cc role, for users present only in
            // the old Cc list.
            return RemoveUsers(decisionID, ccRecipients, DocRightsEnum.CcRecipients, true);
        }


        /// <summary>
        /// The RemoveToRecipients method removes TO recipients from a document (decisions only)
        /// </summary>
        /// <param name="decisionID">The decision id to update users</param>
        /// <param name="toRecipients">The users list to remove from recipients list</param>
        /// <returns>The decision object after update users</returns>
        public Doc RemoveToRecipients(long decisionID, long[] toRecipients)
        {
            // Delegates to the base class RemoveUsers with the To role, for users present only in
            // the old To list.
            return RemoveUsers(decisionID, toRecipients, DocRightsEnum.ToRecipients, true);
        }


        /// <summary>
        /// The AddToRecipients method appends TO recipients to a document (decisions only)
        /// </summary>
        /// <param name="decisionID">The decision id to update users</param>
        /// <param name="toRecipients">The users list to add to recipients list</param>
        /// <returns>The decision object after update users</returns>
        public Doc AddToRecipients(long decisionID, long[] toRecipients)
        {
            // Delegates to the base class AddUsers with the To role, for users present only in the
            // new To list.
            return AddUsers(decisionID, toRecipients, DocRightsEnum.ToRecipients, true);
        }

        /// <summary>
        /// The FreezeDecision method freezes an array of decisions, specified by an array of WebDecisionIDs.
        /// </summary>
        /// <param name="decisionIDs">The id of the decision to freeze</param>
        /// <param name="freezeParams">Freeze options</param>
        /// <returns>A list of Doc objects</returns>
        public List<Doc> FreezeDecision(long[] decisionIDs, DecisionFreeze[] freezeParams)
        {
            // Public callers start with no handled set; the private overload creates one and
            // passes it down when it freezes sub-decisions.
            return FreezeDecision(decisionIDs, freezeParams, null);
        }

        /// <summary>
        /// The handledDecisions dictionary is shared across recursive calls and records every
        /// decision id already processed. A decision reached again through a sub-document link is
        /// not frozen twice, and the recursion cannot loop.
        /// </summary>
        private List<Doc> FreezeDecision(long[] decisionIDs, DecisionFreeze[] freezeParams, HybridDictionary handledDecisions)
        {
            // A null or empty id array returns null instead of an empty list.
            if (decisionIDs == null || decisionIDs.Length == 0)
            {
                return null;
            }
            CommonSessionInfo ssn = CommonSessionInfo.GetThreadSession();

            if (handledDecisions == null)
            {
                handledDecisions = new HybridDictionary(decisionIDs.Length);
            }
            using (Log.GetLog().AddWrapperText(ssn.ToString()))
            {
                try
                {
                    //	Raise the BeforeFreezeDecision event
                    if (OnBeforeFreezeDecision != null)
                    {
                        BeforeFreezeDecisionEventArgs args = new BeforeFreezeDecisionEventArgs(decisionIDs, freezeParams);
                        OnBeforeFreezeDecision(this, args);

                        if (args.Cancel)
                        {
                            throw new LogicException("Request cancelled by business logic: " +
                                                     args.Message,
                                                     ServerErrorCodes.ActiontErrorCancelByLogic);
                        }
                    }

                    // Freeze parameters are matched to decisions by position, so both arrays must
                    // have the same length. A mismatch is rejected before any document is read.
                    if (decisionIDs.Length != freezeParams.Length)
                    {
                        throw new LogicException(Errors.ErrorDecisionFreezeParameters, ServerErrorCodes.ActiontCreateWrongObjectOrder);
                    }

                    List<Doc> oriDocs = DocCache.GetDocs(decisionIDs);
                    List<Decision> arrFrozenDecisions = new List<Decision>();
                    HybridDictionary subTasksOrDec = new HybridDictionary();
                    oriDocs.ForEach(x => x.ParentDocs.TrimExcess());
                    string strErrors = "";
                    // Missing and unowned decisions are collected first, and any error aborts the
                    // whole batch before anything is frozen. This differs from reopen and delete,
                    // which apply the valid ids first.
                    for (int i = 0; i < decisionIDs.Length; i++)
                    {
                        Decision decision = (Decision)DocCache.GetDoc(decisionIDs[i]);
                        if (decision == null)
                        {
                            strErrors += string.Format(Errors.ErrorDecisionNotExist, decisionIDs[i]);
                            continue;
                        }
                        if (!decision.IsOwner)
                        {
                            strErrors += Errors.ErrorDecisionNoPermissions;
                            continue;
                        }

                        if (!arrFrozenDecisions.Contains(decision))
                        {
                            arrFrozenDecisions.Add(decision);
                        }
                    }
                    if (!string.IsNullOrEmpty(strErrors))
                    {
                        throw new LogicException(string.Format(Errors.ErrorCancelByLogic, strErrors), ServerErrorCodes.ActiontExecutePermission);
                    }

                    DistributionCollection dc = ConnectionContext.GetDistributionCollection();
                    // Because every failed check above throws, the decisions here are the
                    // requested ones in request order, and freezeParams is read by the same index.
                    for (int i = 0; i < arrFrozenDecisions.Count; i++)
                    {
                        #region SubTasks
                        // With the SubTasks option, the caller's sub-documents of this decision
                        // are stored with this decision's freeze parameters and processed after
                        // all the top-level decisions are frozen.
                        if ((freezeParams[i].CompleteParam & DecisionCompleteParamEnum.SubTasks) != 0)
                        {
                            List<Doc> arrSub = GetSubDocCreatedByMe(ssn.AccountID, arrFrozenDecisions[i].EntityID);
                            if (arrSub.Count > 0)
                            {
                                subTasksOrDec[arrSub] = freezeParams[i];
                            }
                        }
                        #endregion

                        #region Parents
                        // With the Parents option, the decision is unlinked from each of its
                        // parent documents before it is frozen.
                        if ((freezeParams[i].CompleteParam & DecisionCompleteParamEnum.Parents) != 0)
                        {
                            if (arrFrozenDecisions[i].ParentDocs.Count > 0 )
                            {
                                foreach(Doc parent in arrFrozenDecisions[i].ParentDocs)
                                    RemoveFromParent(parent.EntityID, arrFrozenDecisions[i].EntityID);
                            }
                        }
                        #endregion

                        // A decision is marked as handled before it is frozen. Drafts are marked
                        // too, but skip the freeze command.
                        if (!handledDecisions.Contains(arrFrozenDecisions[i].EntityID))
                        {
                            handledDecisions[arrFrozenDecisions[i].EntityID] = true;
                            #region Freeze the decisions
                            if (arrFrozenDecisions[i].Status != StatusEnum.Draft)
                            {
                                // A decision that reports CanFreeze false aborts the batch with
                                // its id in the message.
                                if (!arrFrozenDecisions[i].CanFreeze)
                                {
                                    throw new LogicException(string.Format(Errors.ErrorDecisionCannotFreeze, arrFrozenDecisions[i].EntityID), ServerErrorCodes.ActiontDocFreeze);
                                }

                                DecisionCommands.FreezeDecision(arrFrozenDecisions[i], freezeParams[i].Comment, freezeParams[i].RichComment);
                            }
                            #endregion

                            // MoveToRecycle turns the distribution into a Delete addressed only to
                            // the caller; otherwise an UpdateDetails entry goes to all members.
                            if (freezeParams[i].MoveToRecycle)
                            {
                                dc.Add(arrFrozenDecisions[i].EntityID, ssn.AccountID, DistributionEventTypeEnum.Delete, arrFrozenDecisions[i].Status, null);
                            }
                            else
                            {
                                dc.Add(arrFrozenDecisions[i].EntityID, DistributionEventTypeEnum.UpdateDetails, arrFrozenDecisions[i].Status);
                            }
                        }
                    }

                    List<Doc> decisions = DocCache.GetDocs(decisionIDs, true);
                    foreach (Doc item in oriDocs)
                    {
                        Doc doc = decisions.Find(x => x.EntityID == item.EntityID);
                        if(doc != null && doc.Status != item.Status)
                        {
                            StandAloneLogic.AddParentActivity(item);
                            StandAloneLogic.DistributeParents(dc, item);
                        }
                    }

                    if (OnAfterFreezeDecision != null)
                    {
                        OnAfterFreezeDecision(this, new AfterFreezeDecisionEventArgs(decisions));
                    }
                    foreach (Doc doc in decisions)
                    {
                        RaiseEntityUpdated(doc);
                    }
                    // Sub-documents are split into tasks and decisions. Each one is included only
                    // if it has not been handled already, is not queued twice, was created by the
                    // caller and is not a draft.
                    if (subTasksOrDec.Count > 0)
                    {
                        List<long> tasks = new List<long>();
                        List<TaskComplete> tasks_freezeParam = new List<TaskComplete>();
                        List<long> decisions_id = new List<long>();
                        List<DecisionFreeze> decisions_freezeParam = new List<DecisionFreeze>();
                        foreach (DictionaryEntry de in subTasksOrDec)
                        {
                            // Tasks are completed with the Freeze action and take the comment and
                            // the recycle choice from the parent decision's freeze parameters.
                            TaskComplete tc = new TaskComplete();
                            DecisionFreeze df = (DecisionFreeze)subTasksOrDec[de.Key];
                            tc.Comment = df.Comment;
                            tc.CompleteAction = CompleteActionEnum.Freeze;
                            tc.MoveToRecycle = df.MoveToRecycle;
                            foreach (Doc obj in (List<Doc>)de.Key)
                            {
                                if (!handledDecisions.Contains(obj.EntityID) && !decisions_id.Contains(obj.EntityID) && obj.CreatedBy == ssn.AccountID && !obj.IsDraft)
                                {
                                    if (obj is Task)
                                    {
                                        tasks.Add(obj.EntityID);
                                        tasks_freezeParam.Add(tc);
                                    }
                                    else if (obj is Decision)
                                    {
                                        decisions_id.Add(obj.EntityID);
                                        decisions_freezeParam.Add((DecisionFreeze)de.Value);
                                    }
                                }
                            }
                        }
                        if (decisions_id.Count > 0 || tasks.Count > 0)
                        {
                            if (decisions_id.Count > 0)
                            {
                                // Sub-decisions are frozen by a recursive call that shares
                                // handledDecisions. Its results, and those of
                                // TaskLogic.CompleteTask for sub-tasks, are appended to the
                                // returned list.
                                decisions.AddRange(FreezeDecision(decisions_id.ToArray(), decisions_freezeParam.ToArray(), handledDecisions));
                            }
                            if (tasks.Count > 0)
                            {
                                decisions.AddRange(GlobalSettings.Logic.TaskLogic.CompleteTask(tasks.ToArray(), tasks_freezeParam.ToArray()));
                            }
                        }
                        else
                        {
                            return decisions;
                        }
                    }
                    return decisions;
                }
                catch (LogicException)
                {
                    throw;
                }
                catch (Exception ulEx)
                {
                    Log.GetLog().Error("FreezeDecision failed.", ulEx);
                    throw;
                }
            }
        }

        /// <summary>
        /// The UnfreezeDecision method unfreezes an array of decisions, specified by an array of WebDecisionIDs.
        /// </summary>
        /// <param name="decisionIDs">The id of the decision to unfreeze</param>
        /// <param name="reopenParams">Unfreeze options</param>
        /// <returns>A list of Doc objects</returns>
        public List<Doc> UnfreezeDecision(long[] decisionIDs, DecisionReopen[] reopenParams)
        {
            // UnfreezeDecision reverses a freeze for decisions the caller owns. Decisions that are
            // not currently frozen for the caller are skipped silently and not reported as errors.
            CommonSessionInfo ssn = CommonSessionInfo.GetThreadSession();

            using (Log.GetLog().AddWrapperText(ssn.ToString()))
            {
                try
                {
                    //	Raise the BeforeUnfreezeDecision event
                    if (OnBeforeUnfreezeDecision != null)
                    {
                        BeforeUnfreezeDecisionEventArgs args = new BeforeUnfreezeDecisionEventArgs(decisionIDs, reopenParams);
                        OnBeforeUnfreezeDecision(this, args);

                        if (args.Cancel)
                        {
                            throw new LogicException(string.Format(Errors.ErrorCancelByLogic, args.Message), ServerErrorCodes.ActiontErrorCancelByLogic);
                        }
                    }

                    List<Doc> oriDocs = DocCache.GetDocs(decisionIDs);
                    oriDocs.ForEach(x => x.ParentDocs.TrimExcess());
                    string strErrors = "";
                    List<Decision> arrUnfrozenDecisions = new List<Decision>();
                    // Missing and unowned decisions are collected and thrown together before any
                    // change is made.
                    for (int i = 0; i < decisionIDs.Length; i++)
                    {
                        Decision decision = (Decision)DocCache.GetDoc(decisionIDs[i]);
                        if (decision == null)
                        {
                            strErrors += string.Format(Errors.ErrorDecisionNotExist, decisionIDs[i]);
                            continue;
                        }
                        if (!decision.IsOwner)
                        {
                            strErrors += Errors.ErrorDecisionNoPermissions;
                            continue;
                        }
                        if (!arrUnfrozenDecisions.Contains(decision)
                            && decision.UserStatus(ssn.AccountID) == StatusEnum.Frozen)
                        {
                            arrUnfrozenDecisions.Add(decision);
                        }
                    }
                    if (!string.IsNullOrEmpty(strErrors))
                    {
                        throw new LogicException(string.Format(Errors.ErrorCancelByLogic, strErrors), ServerErrorCodes.ActiontExecutePermission);
                    }

                    DistributionCollection dc = ConnectionContext.GetDistributionCollection();
                    for (int i = 0; i < arrUnfrozenDecisions.Count; i++)
                    {
                        // A frozen decision that reports CanReopen false aborts the batch with its
                        // id in the message.
                        if (!arrUnfrozenDecisions[i].CanReopen)
                        {
                            throw new LogicException(string.Format(Errors.ErrorDecisionCannotReopen, arrUnfrozenDecisions[i].EntityID), ServerErrorCodes.ActiontDocFreeze);
                        }
                        // Parameters are found by the decision's position in the original id
                        // array, because the filtered list may be shorter. For example, with ids
                        // [10, 20, 30] where 20 is not frozen, decision 30 uses reopenParams[2].
                        // Array.IndexOf returns the first match for repeated ids.
                        int paramIndex = Array.IndexOf(decisionIDs, arrUnfrozenDecisions[i].EntityID);
                        DecisionCommands.UnfreezeDecision(arrUnfrozenDecisions[i], reopenParams[paramIndex].Comment, reopenParams[paramIndex].RichComment);
                        dc.Add(arrUnfrozenDecisions[i].EntityID, DistributionEventTypeEnum.UpdateDetails, arrUnfrozenDecisions[i].Status);
                    }

                    List<Doc> decisions = DocCache.GetDocs(decisionIDs, true);
                    foreach (Doc item in oriDocs)
                    {
                        Doc doc = decisions.Find(x => x.EntityID == item.EntityID);
                        if (doc != null && doc.Status != item.Status)
                        {
                            StandAloneLogic.AddParentActivity(item);
                            StandAloneLogic.DistributeParents(dc, item);
                        }
                    }

                    if (OnAfterUnfreezeDecision != null)
                        OnAfterUnfreezeDecision(this, new AfterUnfreezeDecisionEventArgs(decisions));

                    foreach (Doc doc in decisions)
                    {
                        RaiseEntityUpdated(doc);
                    }

                    return decisions;
                }
                catch (LogicException)
                {
                    throw;
                }
                catch (Exception ulEx)
                {
                    Log.GetLog().Error("UnfreezeDecision failed", ulEx);
                    throw;
                }
            }
        }
       
        /// <summary>
        /// This method delete an array of decisions. Decisions can be Cancelled or Moved to Recycle. 
        /// </summary>
        /// <param name="accountID">the account id of the user (could be delegater or delegatee)</param>
        /// <param name="decisions">the decisions to delete</param>
        /// <param name="deleteParams">delete parameters</param>
        /// <returns>A list of Decision objects that were affected.</returns>
        public CDocDataSet[] DeleteDecisions(long accountID, CDocDataSet[] decisions, DecisionDelete[] deleteParams)
        {
            // Each batch method opens the current connection context and runs the work inside one
            // named transaction, committing only if the whole call returns. The context is closed
            // in the finally block whatever the outcome.
            using (ConnectionContext ctx = ConnectionContext.Current)
            {
                try
                {
                    ctx.Open();
                    ctx.BeginTransaction("DeleteDecisions");

                    // The datasets supplied by the client are applied through UpdateDocs before
                    // the delete runs. The ids passed on are taken from the first document row of
                    // each dataset.
                    UpdateDocs(decisions);
                    List<Doc> deletedDecision = DeleteDecision(GetIDS(decisions), deleteParams);

                    ctx.Commit();

                    return DataUtil.ConvertToClientDocDataSet(deletedDecision);
                }
                catch (LogicException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    HandleExceptionWithinContext(ctx, ex);
                    throw;
                }
                finally
                {
                    ctx.Close();
                }
            }
        }

        /// <summary>
        /// This method reopen an array of decisions.
        /// </summary>
        /// <param name="accountID">the account id of the user (could be delegater or delegatee)</param>
        /// <param name="decisions">the decisions to reopen</param>
        /// <param name="reopenParams">Reopen parameters</param>
        /// <returns>A list of Decision objects that were affected.</returns>
        public CDocDataSet[] ReopenDecisions(long accountID, CDocDataSet[] decisions, DecisionReopen[] reopenParams)
        {
            using (ConnectionContext ctx = ConnectionContext.Current)
            {
                try
                {
                    ctx.Open();
                    ctx.BeginTransaction("ReopenDecisions");

                    // As in DeleteDecisions, the client datasets are applied through UpdateDocs
                    // first, in the same transaction as the reopen.
                    UpdateDocs(decisions);
                    List<Doc> ReopendDecisions = ReopenDecision(GetIDS(decisions), reopenParams);

                    ctx.Commit();

                    return DataUtil.ConvertToClientDocDataSet(ReopendDecisions);
                }
                catch (LogicException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    HandleExceptionWithinContext(ctx, ex);
                    throw;
                }
                finally
                {
                    ctx.Close();
                }
            }
        }

        /// <summary>
        /// This method freezes an array of decisions, specified by an array of WebDecisionIDs.
        /// This method only applies to a Decision of type Directed or a Topic-Less Discussion.
        /// In all other cases only the sub-tasks will be frozen. 
        /// </summary>
        /// <param name="accountID">the account id of the user (could be delegater or delegatee)</param>
        /// <param name="decisions">the decisions to freeze</param>
        /// <param name="freezeParams">Freeze parameters</param>
        /// <returns>A list of the decisions that were affected.</returns>
        public CDocDataSet[] FreezeDecisions(long accountID, CDocDataSet[] decisions, DecisionFreeze[] freezeParams)
        {
            using (ConnectionContext ctx = ConnectionContext.Current)
            {
                try
                {
                    ctx.Open();
                    ctx.BeginTransaction("FreezeDecisions");

                    // Unlike delete and reopen, the client datasets are not applied through
                    // UpdateDocs; only their ids are used.
                    List<Doc> frozenDecision = FreezeDecision(GetIDS(decisions), freezeParams);

                    ctx.Commit();

                    return DataUtil.ConvertToClientDocDataSet(frozenDecision);
                }
                catch (LogicException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    HandleExceptionWithinContext(ctx, ex);
                    throw;
                }
                finally
                {
                    ctx.Close();
                }
            }
        }

        /// <summary>
        /// This method unfreezes an array of decisions, specified by an array of WebDecisionIDs.
        /// This method only applies to general or topic-less decision that are frozen.
        /// </summary>
        /// <param name="accountID">the account id of the user (could be delegater or delegatee)</param>
        /// <param name="decisions">decisions to be unfrozen</param>
        /// <param name="reopenParams">Reopen parameters</param>
        /// <returns>A list of Decisions that were affected</returns>
        public CDocDataSet[] UnfreezeDecisions(long accountID, CDocDataSet[] decisions, DecisionReopen[] reopenParams)
        {
            using (ConnectionContext ctx = ConnectionContext.Current)
            {
                try
                {
                    ctx.Open();
                    ctx.BeginTransaction("UnfreezeDecisions");

                    // Only the ids are taken from the datasets, and the reopen parameters go
                    // straight to UnfreezeDecision inside the transaction.
                    List<Doc> UnfrozenDecisions = UnfreezeDecision(GetIDS(decisions), reopenParams);

                    ctx.Commit();

                    return DataUtil.ConvertToClientDocDataSet(UnfrozenDecisions);
                }
                catch (LogicException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    HandleExceptionWithinContext(ctx, ex);
                    throw;
                }
                finally
                {
                    ctx.Close();
                }
            }
        }

        /// <summary>
        /// Returns the first rule a requested update breaks, or an empty string when none applies.
        /// Changes to the folder or template are never allowed and throw immediately instead of
        /// returning a message.
        /// </summary>
        private string GeneralCheckForUpdate(Decision decision, DecisionDetails decisionDetails, long accountID)
        {
            #region Check parameters that can not be set to update
            if ((decisionDetails.DetailMask & DecisionDetailMaskEnum.FolderID) != 0)
            {
                throw new LogicException(Errors.ErrorDecisionChangeFolder, ServerErrorCodes.ActiontParamMissmatch);
            }
            if ((decisionDetails.DetailMask & DecisionDetailMaskEnum.TemplateID) != 0)
            {
                throw new LogicException(Errors.ErrorDecisionChangeTemplate, ServerErrorCodes.ActiontModifyCustom);
            }
            #endregion

            if ((decisionDetails.DetailMask & DecisionDetailMaskEnum.Subject) != 0)
            {
                // Unlike creation, an update that selects Subject must supply a non-empty subject,
                // even if a description exists.
                if (string.IsNullOrEmpty(decisionDetails.Subject))
                {
                    return Errors.ErrorDecisionEmptySubjectDescription;
                }
            }

            if ((decisionDetails.DetailMask & DecisionDetailMaskEnum.DateStart) != 0 || (decisionDetails.DetailMask & DecisionDetailMaskEnum.DateDecision) != 0)
            {
                // A null date in the details falls back to the stored value, so a change to one
                // date is checked against the other stored date. For example, moving only the
                // start to the 3rd while the stored decision date is the 5th is refused.
                DateTime dateStart = Entity.IsNullDate(decisionDetails.DateStart) ? decision.StartDate : decisionDetails.DateStart;
                DateTime dateDecision = Entity.IsNullDate(decisionDetails.DateDecision) ? decision.DecidedOn : decisionDetails.DateDecision;
                if (dateDecision > dateStart)
                {
                    return Errors.ErrorDecisionDateBeforeStart;
                }
            }

            if ((decisionDetails.DetailMask & DecisionDetailMaskEnum.CcRecipients) != 0)
            {
                // A non-owner may change Cc recipients only when they hold the To right and the
                // AllowUpdateCcRecipients flag is set; owners always may.
                if (!decision.HasRight(accountID, DocRightsEnum.ToRecipients) || (decision.Flags & DocFlagsEnum.AllowUpdateCcRecipients) == 0)
                    if (!decision.IsOwner)
                        return Errors.ErrorDecisionNoPermissions;
            }

            if ((decisionDetails.DetailMask & DecisionDetailMaskEnum.ParentID) != 0)
            {
                // The parent link cannot be changed through an update.
                return Errors.ErrorDecisionChangeParent;
            }


            return "";
        }

        /// <summary>
        /// Works out which users to add and remove by comparing the two lists: users only in
        /// newRecip are added and users only in oldRecip are removed. For example, old [1, 2, 3]
        /// and new [2, 3, 4] add 4 and remove 1.
        /// </summary>
        private void SetDecisionRecipients(long decisionID, long[] newRecip, long[] oldRecip, DocRightsEnum role)
        {
            // The decision is read from the cache again here, so its status is the one after
            // UpdateDecision. That status is used for the Delete distribution entries.
            Doc originalDecision = DocCache.GetDoc(decisionID);
            long decisionCreator = originalDecision.CreatedBy;
            DistributionCollection dc = ConnectionContext.GetDistributionCollection();
            ArrayList arlToAdd = new ArrayList();
            ArrayList arrToRemove = new ArrayList();

            foreach (long n in newRecip)
            {
                if (!UtilitiesFormat.ArrayContains(oldRecip, n))
                {
                    arlToAdd.Add(n);
                    // Each added user gets a Create entry so the decision reaches them as a new
                    // document.
                    dc.Add(decisionID, n, DistributionEventTypeEnum.Create, StatusEnum.StatusNone, null);
                }
            }

            foreach (long o in oldRecip)
            {
                if (!UtilitiesFormat.ArrayContains(newRecip, o))
                {
                    arrToRemove.Add(o);
                    // The creator never gets a Delete entry, even when removed from this role.
                    if (o != decisionCreator)
                    {
                        dc.Add(decisionID, o, DistributionEventTypeEnum.Delete, originalDecision.Status, null);
                    }
                }
            }

            if (arlToAdd.Count > 0)
            {
                long[] users = new long[arlToAdd.Count];
                arlToAdd.CopyTo(users);
                // The add and remove calls go through this class's public recipient methods for
                // the matching role. Any role other than To or Cc is ignored.
                switch (role)
                {
                    case DocRightsEnum.ToRecipients:
                        AddToRecipients(decisionID, users);
                        break;
                    case DocRightsEnum.CcRecipients:
                        AddCcRecipients(decisionID, users);
                        break;
                }
            }
            if (arrToRemove.Count > 0)
            {
                long[] users = new long[arrToRemove.Count];
                arrToRemove.CopyTo(users);
                switch (role)
                {
                    case DocRightsEnum.ToRecipients:
                        RemoveToRecipients(decisionID, users);
                        break;
                    case DocRightsEnum.CcRecipients:
                        RemoveCcRecipients(decisionID, users);
                        break;
                }
            }
        }

        /// <summary>
        /// Checks run in this order: a draft owned by someone else, already cancelled for this
        /// account, no owner or recipient right, then a To recipient who is not the owner asking to
        /// cancel. The first rule that matches returns its message with the decision id.
        /// </summary>
        private string CanDelete(Decision decision, long accountID, DecisionDelete decisionDeleteParam)
        {
            if (!decision.IsOwner && decision.Status == StatusEnum.Draft)
            {
                return string.Format(Errors.ErrorDecisionNoPermissionCancelDraft, decision.EntityID);
            }
            if (decision.UserStatus(accountID) == StatusEnum.Cancelled)
            {
                return string.Format(Errors.ErrorDecisionAlreadyCancelled, decision.EntityID);
            }
            if (!decision.IsOwner && !decision.HasRight(accountID, DocRightsEnum.ToRecipients) && !decision.HasRight(accountID, DocRightsEnum.CcRecipients))
            {
                return string.Format(Errors.ErrorDecisionNoPermissions, decision.EntityID);
            }
            if (decisionDeleteParam != null && decisionDeleteParam.ChangeStatusToCancel && decision.HasRight(accountID, DocRightsEnum.ToRecipients) && !decision.IsOwner)
            {
                return string.Format(Errors.ErrorDecisionNoPermissions, decision.EntityID);
            }
            return "";
        }

        private long[] GetIDS(CDocDataSet[] docs)
        {
            // A null array gives an empty id array. Each dataset contributes the DocID of its
            // first document row, so every dataset must hold at least one row.
            long[] idArr = new long[docs == null ? 0 : docs.Length];

            for (int i = 0; i < idArr.Length; i++)
            {
                idArr[i] = docs[i].Docs[0].DocID;
            }

            return idArr;
        }

        #region Eventhandler

        /// <summary>
        /// A delegate that used to represent the BeforeCreateDecision event handler that calls the business logic.
        /// </summary>
        public delegate void BeforeCreateDecisionEventHandler(object sender, BeforeCreateDecisionEventArgs args);

        /// <summary>
        /// A delegate that used to represent the AfterCreateDecision event handler that calls the business logic.
        /// </summary>
        public delegate void AfterCreateDecisionEventHandler(object sender, AfterCreateDecisionEventArgs args);

        /// <summary>
        /// A delegate that used to represent the BeforeUpdateDecision event handler that calls the business logic.
        /// </summary>
        public delegate void BeforeUpdateDecisionEventHandler(object sender, BeforeUpdateDecisionEventArgs args);

        /// <summary>
        /// A delegate that used to represent the AfterUpdateDecision event handler that calls the business logic.
        /// </summary>
        public delegate void AfterUpdateDecisionEventHandler(object sender, AfterUpdateDecisionEventArgs args);

        /// <summary>
        /// A delegate that used to represent the BeforeDuplicateDecision event handler that calls the business logic.
        /// </summary>
        public delegate void BeforeDuplicateDecisionEventHandler(object sender, BeforeDuplicateDecisionEventArgs args);

        /// <summary>
        /// A delegate that used to represent the AfterDuplicateDecision event handler that calls the business logic.
        /// </summary>
        public delegate void AfterDuplicateDecisionEventHandler(object sender, AfterDuplicateDecisionEventArgs args);

        /// <summary>
        /// A delegate that used to represent the BeforeDeleteDecision event handler that calls the business logic.
        /// </summary>
        public delegate void BeforeDeleteDecisionEventHandler(object sender, BeforeDeleteDecisionEventArgs args);

        /// <summary>
        /// A delegate that used to represent AfterDeleteDecision event handler that calls the business logic
        /// </summary>
        public delegate void AfterDeleteDecisionEventHandler(object sender, AfterDeleteDecisionEventArgs args);

        /// <summary>
        /// A delegate that used to represent BeforeReopenDecision event handler that calls the business logic
        /// </summary>
        public delegate void BeforeReopenDecisionEventHandler(object sender, BeforeReopenDecisionEventArgs args);

        /// <summary>
        /// A delegate that used to represent AfterReopenDecision event handler that calls the business logic
        /// </summary>
        public delegate void AfterReopenDecisionEventHandler(object sender, AfterReopenDecisionEventArgs args);

        /// <summary>
        /// A delegate that used to represent BeforeUpdateUsers event handler that calls the business logic
        /// </summary>
        public delegate void BeforeUpdateUsersEventHandler(object sender, BeforeUpdateUsersEventArgs args);

        /// <summary>
        /// A delegate that used to represent AfterUpdateUsers event handler that calls the business logic
        /// </summary>
        public delegate void AfterUpdateUsersEventHandler(object sender, AfterUpdateUsersEventArgs args);

        /// <summary> 
        /// A delegate that used to represent BeforeFreezeDecision event handler that calls the business logic
        /// </summary>
        public delegate void BeforeFreezeDecisionEventHandler(object sender, BeforeFreezeDecisionEventArgs args);

        /// <summary>
        /// A delegate that used to represent AfterFreezeDecision event handler that calls the business logic
        /// </summary>
        public delegate void AfterFreezeDecisionEventHandler(object sender, AfterFreezeDecisionEventArgs args);

        /// <summary>
        /// A delegate that used to represent BeforeUnfreezeDecision event handler that calls the business logic
        /// </summary>
        public delegate void BeforeUnfreezeDecisionEventHandler(object sender, BeforeUnfreezeDecisionEventArgs args);

        /// <summary>
        /// A delegate that used to represent AfterUnfreezeDecision event handler that calls the business logic
        /// </summary>
        public delegate void AfterUnfreezeDecisionEventHandler(object sender, AfterUnfreezeDecisionEventArgs args);

        #endregion
    }

}
