/*
 * Creates a new task, meeting or decision from a client document dataset, and also holds a
 * sub-domain check and the sending of template-driven email notifications. The shortest CreateDoc
 * overload wraps the full one with SetAffectedFields before it and SaveItems after it; the others
 * pass defaults down to the full one. The full overload runs license checks, turns a known
 * reference into an update, moves archived parents back, and runs the before-create exit point
 * modules. It then checks template rights and resolves users, and builds the item inside one
 * transaction with its activities, attachments and subdocs. After commit it logs feature usage,
 * builds the returned dataset and evicts the parents from the cache.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Linq;
using SelraNia.Common;
using SelraNia.Common.ClientDataSets;
using SelraNia.Common.DataSets;
using SelraNia.Common.Entities;
using SelraNia.Common.ExitPoints;
using SelraNia.Common.Logging;
using SelraNia.Common.Types;
using SelraNia.Common.Validation.Document;

using static SelraNia.Server.AdminConsole.AdminModal;


using SelraNia.Server.Data;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Server.Data.Dashboard.BusinessLogic;




using SelraNia.Server.License;

using SelraNia.Shared.JobScheduler;

using SelraNia.Shared.Resources.Messages;


using SelraNia.Shared.Web.Common.Converters;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Base;
using SelraNia.Shared.Web.Common.Entities.Templates;
using SelraNia.Shared.Web.Common.Entities.Views;
using SelraNia.Shared.Web.Common.Helpers;

using Newtonsoft.Json;
using SelraNia.Server.Archive;

using User = SelraNia.Common.Entities.User;
using Rule = SelraNia.Shared.Web.Common.Entities.Views.Rule;

namespace SelraNia.Server.Logic {
    public partial class DocLogic : StandAloneLogic, SelraNia.Common.API.IDocLogic {

        /// <summary>
        /// Throws when any listed principal sits in a different sub-domain than the delegate, but
        /// only when the AllowCrossDomainUsers setting is false. The check stops at the first
        /// mismatch.
        /// </summary>
        public void CheckSubDomain(long delegateID, long[] ids)
        {
            // A null ids array is logged as an empty list, so the log line itself cannot fail on
            // it.
            Log.GetLog().Debug("Entering CheckSubDomain, delegateID: " + delegateID + ", ids: " + string.Join(",", ids ?? (new long[] { })));
            // The setting defaults to true, so the check only runs when the setting is explicitly
            // stored as false.
            bool allowCrossDomainUsers = SettingsModal.Modal.GetServerSettings<bool>("AllowCrossDomainUsers", true);
            if (!allowCrossDomainUsers)
            {
                PrincipalItem delegatePrincipal = DashboardModal.Modal.GetPrincipal(delegateID, false, false);
                long delegateSubDomainId = delegatePrincipal.SubDomainID;
                // A negative sub-domain falls back to the license's sub-domain. For example, a
                // delegate with -1 under a license whose sub-domain is 5 compares as 5, so a user
                // in sub-domain 5 passes.
                if (delegateSubDomainId < 0)
                {
                    delegateSubDomainId = LicenseLogic.License.SubDomainID;
                }
                // With no ids there is nothing to compare, and the method returns without error.
                if (ids != null)
                {
                    foreach (long id in ids)
                    {
                        PrincipalItem customFieldUserPrincipal = DashboardModal.Modal.GetPrincipal(id, false, false);
                        long customFieldUserSubDomainId = customFieldUserPrincipal.SubDomainID;
                        // Each user gets the same fallback, so a user with -1 and a delegate with
                        // -1 always match.
                        if (customFieldUserSubDomainId < 0)
                        {
                            customFieldUserSubDomainId = LicenseLogic.License.SubDomainID;
                        }
                        if (customFieldUserSubDomainId != delegateSubDomainId)
                        {
                            throw new LogicException(string.Format(Errors.ErrorUserDifferentSubDomain, customFieldUserPrincipal.PrincipalName), ServerErrorCodes.UserDifferentSubDomain);
                        }
                    }
                }
            }
        }

        #region Email Notifications

        /// <summary>
        /// Fires email alerts for template rules when a field changed between oldItem and newItem.
        /// The gate reads the old status: tasks pass only above 1 and meetings only above 11, and
        /// decisions never pass. For example, a task whose old status is 1 sends nothing.
        /// </summary>
        protected void SendEmailNotificationRules(Doc newItem, Doc oldItem, long userID)
        {
            //only on new statuses (witout the first status)
            if (((oldItem.DocType == DocTypeEnum.Task && (int)oldItem.Status > 1)
                || (oldItem.DocType == DocTypeEnum.Meeting && (int)oldItem.Status > 11))
                )
            {
                Log.ServerLog.Debug("SendEmailNotificationRules userID: " + userID + ", DocID: " + newItem.EntityID);
                // The template is looked up by the old item's template ID, so rules come from the
                // template the item had before the change.
                FullTemplate templateItem = TemplateModal.Modal.GetTemplate(userID, oldItem.CustomTemplateID, false);
                if (templateItem != null)
                {
                    List<ConditionBase> rules = templateItem.Rules;
                    List<Rule> sendNotificationRules = new List<Rule>();
                    List<Rule> emailParentRules = new List<Rule>();
                    foreach (ConditionBase rule in rules)
                    {
                        Rule ruleObject = (Rule)rule;
                        // Rule 3 counts only when its JSON Extra says the notification type is the
                        // Email enum's name. Rule 7 below is taken with no further filter.
                        if (ruleObject.RuleID == 3) //rule 3 is Notification
                        {
                            RuleExtra extraData = (SelraNia.Shared.Web.Common.Helpers.JSONHelper.ToObject<RuleExtra>(ruleObject.Extra));
                            if (extraData.NotificationType == SendNotificationTypeEnum.Email.ToString())
                            {
                                sendNotificationRules.Add(ruleObject);
                            }
                        }
                        if (ruleObject.RuleID == 7) //rule 7 is Send email to parent
                        {
                            emailParentRules.Add(ruleObject);
                        }
                    }
                    // The item fetch and both dataset conversions run only when at least one rule
                    // qualifies.
                    if (sendNotificationRules.Count > 0 || emailParentRules.Count > 0)
                    {
                        // The primary item is fetched once and shared by both rule loops.
                        var primeryItem = WebModal.Modal.GetItem(userID, newItem.EntityID, true, -1, false, null);
                        CDocDataSet newCDocDs = DataUtil.ConvertToClientDocDataSet(newItem);
                        // The old item is converted with WithoutRefreshDocs, while the new item
                        // uses the default options.
                        CDocDataSet oldCDocDs = DataUtil.ConvertToClientDocDataSet(oldItem, ClientDataSetOptions.WithoutRefreshDocs);

                        // Both versions are converted to the same Item shape so FieldValueChange
                        // can compare the rule's affected field between them.
                        Item newDocItem = CDocDataSetConverter.ToItem(newCDocDs);
                        Item oldDocItem = CDocDataSetConverter.ToItem(oldCDocDs);
                        foreach (Rule ruleNotification in sendNotificationRules)
                        {
                            // A notification rule sends only when its AffectedField differs
                            // between old and new. A null result from GetNotificationDetails sends
                            // nothing.
                            if (RulesHelper.Instance.FieldValueChange(newDocItem, oldDocItem, ruleNotification.AffectedField))
                            {
                                var details = RulesHelper.Instance.GetNotificationDetails(userID, primeryItem, ruleNotification, templateItem);
                                if (details != null)
                                {
                                    EmailLogic.SendSystemAlert(details);
                                }
                            }
                        }
                        foreach (Rule ruleNotifyParent in emailParentRules)
                        {
                            if (RulesHelper.Instance.FieldValueChange(newDocItem, oldDocItem, ruleNotifyParent.AffectedField))
                            {
                                // A parent rule can yield several notifications, and each one is
                                // sent as its own system alert.
                                var detailList = RulesHelper.Instance.GetParentNotificationDetails(userID, primeryItem, ruleNotifyParent, templateItem);
                                foreach (var details in detailList)
                                {
                                    EmailLogic.SendSystemAlert(details);
                                }
                            }
                        }
                    }
                }
                // The exit message is only logged when the status gate passed.
                Log.ServerLog.Debug("Exiting SendEmailNotificationRules");
            }
        }

        #endregion Email Notifications

        #region Create Doc

        /// <summary>
        /// Full creation entry point. SetAffectedFields can replace ds through ref and returns the
        /// user list. SaveItems runs after creation because it needs the new entity ID.
        /// </summary>
        public CDocDataSet[] CreateDoc(long accountID, CDocDataSet ds)
        {
            long newEntityID;
            var userList = SetAffectedFields(accountID, ref ds);
            var docItems = CreateDoc(accountID, ds, out newEntityID, true);
            SaveItems(accountID, userList, newEntityID);
            return docItems;
        }

        /// <summary>
        /// Same as the full overload with conversion of the result turned on.
        /// </summary>
        public CDocDataSet[] CreateDoc(long accountID, CDocDataSet ds, out long newEntityID)
        {
            return CreateDoc(accountID, ds, out newEntityID, true);
        }

        /// <summary>
        /// Defaults both parent and child activity creation to true.
        /// </summary>
        public CDocDataSet[] CreateDoc(long accountID, CDocDataSet ds, out long newEntityID, bool convertToCDoc)
        {
            return CreateDoc(accountID, ds, out newEntityID, convertToCDoc, true, true);
        }
        /// <summary>
        /// Creating a new item
        /// </summary>
        /// <param name="accountID">Creator ID</param>
        public CDocDataSet[] CreateDoc(long accountID, CDocDataSet ds, out long newEntityID, bool convertToCDoc, bool addParentActivity, bool addChildActivity)
        {
            // Both license checks run before the dataset is read or anything is written.
            ServerLicense.CheckLicenseDomain();
            ServerLicense.CheckLicensePeriod();

            // A non-empty reference already used by an existing doc turns this call into an
            // update. newEntityID is then the first matching ID, and exit points, template checks
            // and the transaction below are all skipped.
            if (!string.IsNullOrEmpty(ds.PrimaryDoc.Reference))
            {
                // check if the reference was already used.
                EntityIDDataSet ids = DocIDsByReferences(new string[] { ds.PrimaryDoc.Reference });
                if (ids != null && ids.IDS.Count > 0)
                {
                    newEntityID = ids.IDS[0].EntityID;
                    return UpdateDocs(accountID, new CDocDataSet[] { ds });
                }
            }

            #region Move archive items to main DB
            // When archiving is on and an archive database name is set, the parents listed in
            // DocParents are moved from the archive back into the main database before the new
            // item links to them.
            if (ds.Tables["DocParents"] != null && ds.Tables["DocParents"].Rows.Count > 0)
            {
                bool archiveEnabled = SettingsModal.Modal.GetServerSettings<bool>("ArchiveEnabled", false);
                if (archiveEnabled)
                {
                    string archiveDatabaseName = SettingsModal.Modal.GetServerSettings<string>("ArchiveDatabaseName", "");
                    if (!string.IsNullOrWhiteSpace(archiveDatabaseName))
                    {
                        List<long> parentIds = new List<long>();
                        foreach (DataRow row in ds.Tables["DocParents"].Rows)
                        {
                            // The as cast yields null for DBNull or a non-long value, so such rows
                            // are skipped rather than throwing.
                            long? parentId = row["ParentID"] as long?;
                            if (parentId != null)
                            {
                                parentIds.Add(parentId.Value);
                            }
                        }
                        if (parentIds.Count > 0)
                        {
                            ArchiveLogic.Modal.MoveToMainDB(parentIds);
                        }
                    }
                }
            }
            #endregion Move archive items to main DB

            #region ExitPoints

            // This stopwatch times the exit point phase. It keeps running through the template
            // checks and user resolution until it is stopped further down, so the traced time
            // includes them.
            Stopwatch sw = new Stopwatch();

            // Each module's BeforeItemEvent receives ds by ref and may replace it before the next
            // module and the rest of this method see it.
            IList<IExitPointModule<IEntityEvents>> modules = ExitPointsManager.Instance.LoadModules<IEntityEvents>();
            ExitPointContext containerContext = CreateExitPointContext();
            sw.Start();
            foreach (IExitPointModule<IEntityEvents> module in modules)
            {
                IExitPointResult<DataSet> result;
                try
                {
                    result = module.Instance.BeforeItemEvent(containerContext, ItemEvent.CreateDoc, ref ds);
                }
                catch (Exception ex)
                {
                    // An exception from one module is handed to the error handler and the loop
                    // moves to the next module. That module's result is then not processed.
                    HadleExitPointError<IEntityEvents>(module, ex);
                    continue;
                }
                HandleExitPointResult<IEntityEvents>(module, ItemEvent.CreateDoc, result);
            }
            #endregion

            // Only the first Docs row is used as the item being created.
            CDocDataSet.DocsRow docRow = (CDocDataSet.DocsRow)ds.Docs.Rows[0];
            // Splitting can be asked for by the dataset or forced on by the template below. The
            // bookmark starts as the default "[ab_to]".
            bool splitToRecipients = ds.SplitToRecipients != SplitItem.None;
            string splitBookMark = "[ab_to]";

            if (docRow == null)
            {
                throw new ArgumentException("Docs table is empty.");
            }

            // Template checks run only for a positive template ID. An ID that is not found in the
            // cache skips them.
            if (!docRow.IsCustomTemplateIDNull() && docRow.CustomTemplateID > 0)
            {
                var template = TemplateModal.Modal.GetCachedTemplate(accountID, docRow.CustomTemplateID, false);
                if (template != null)
                {
                    // A splitting template turns splitting on and replaces the bookmark with its
                    // own.
                    if (template.SplitToRecipients)
                    {
                        splitToRecipients = true;
                        splitBookMark = template.SplitBookmark;
                    }

                    //accountID is the current user id
                    if (!template.Active)
                    {
                        throw new LogicException(String.Format(Errors.ErrorTemplateNoAccess, docRow.CustomTemplateName), ServerErrorCodes.TemplateUnauthorizedAccess);
                    }
                    // The caller's own right entry is preferred, and the entry for principal ID 1
                    // is used when the caller has none. No entry at all, or an AccessRight of 4,
                    // rejects the creation.
                    var right = template.TemplateRights.Find(r => r.PrincipalID == accountID);
                    if (right == null)
                    {
                        right = template.TemplateRights.Find(r => r.PrincipalID == 1);

                    }

                    if (template != null)
                    {
                        if (right == null || right.AccessRight == 4)
                        {
                            throw new LogicException(String.Format(Errors.ErrorTemplateNoRight, docRow.CustomTemplateName), ServerErrorCodes.AccessDeniedException);
                        }
                    }
                }
            }

            // Custom field users are added to the Users table first, so they take part in the
            // resolution below.
            AddNewCustomFieldUsersToUserTable(ref ds);
            List<string> negativeAccountIdMappings = new List<string>();
            // Users whose first column is a negative number such as "-5" get a mapping "5,-5". A
            // lone "-" is ignored because the length must exceed 1.
            foreach (DataRow tempRow in ds.Users)
            {
                string principalName = tempRow[0].ToString();
                if (principalName != null && principalName.Length > 1 && principalName.StartsWith("-"))
                {
                    negativeAccountIdMappings.Add(string.Format("{0},{1}", principalName.Substring(1), principalName));
                }
            }

            // ResolveUsers is given the mapping list, and its entries are then read below as pairs
            // of temporary ID and resolved ID.
            DataUtil.ResolveUsers(ds, ds.Users, ds.Users.PrincipalIDColumn, ds.Users.EmailColumn, ds.Users.PrincipalNameColumn, negativeAccountIdMappings);

            //Check if any of the custom field users are not the same sub-domain as the the delegate doing the delegation.
            foreach (var mapping in negativeAccountIdMappings)
            {
                // Entries that do not split into two numbers, or whose two numbers are equal, are
                // skipped. The Users row is then looked up by the negated first number.
                var principalMapping = mapping.Split(',');
                if (principalMapping != null && principalMapping.Length >= 2)
                {
                    long tempAccountId;
                    long resolvedAccountId;
                    if (long.TryParse(principalMapping[0], out tempAccountId) && long.TryParse(principalMapping[1], out resolvedAccountId) && resolvedAccountId != tempAccountId)
                    {
                        //translated a temp user to an existing user
                        CDocDataSet.UsersRow usersRow = ds.Users.FindByPrincipalID(-tempAccountId);
                        if (usersRow != null)
                        {
                            //Do not perform checks on the market place applications
                            Principal containingPrincipal = PrincipalCache.GetPrincipal(resolvedAccountId);
                            // Groups and non-normal user types are left untouched. Only normal
                            // users get their email, department and job title copied from the
                            // dataset row.
                            if (!(containingPrincipal is Group) && (containingPrincipal as User).UserType == UserTypesEnum.Normal)
                            {
                                PrincipalDetails principalDetails = new PrincipalDetails();
                                UserDetails userDetails = new UserDetails();

                                // SetIfDirty marks the email only when it differs, and a non-zero
                                // mask means at least one principal field has to be written.
                                principalDetails.SetIfDirty(PrincipalDetailsValidFields.Email, usersRow.Email, usersRow.PrincipalName);
                                if (principalDetails.DetailsMask != 0) //meaning some props were set in principalDetails, therefore need to update those values
                                {
                                    userDetails.principalDetails = principalDetails;
                                    userDetails.DetailsMask |= UserDetailsValidFields.PrincipalDetails;
                                }

                                if (!string.IsNullOrEmpty(usersRow.Department))
                                {
                                    userDetails.Department = usersRow.Department;
                                    userDetails.DetailsMask |= UserDetailsValidFields.Department;
                                }

                                if (!string.IsNullOrEmpty(usersRow.JobTitle))
                                {
                                    userDetails.JobTitle = usersRow.JobTitle;
                                    userDetails.DetailsMask |= UserDetailsValidFields.JobTitle;
                                }

                                // The user is updated only when at least one field was flagged.
                                // The principal cache is then queried again with the true flag for
                                // that user.
                                if (userDetails.DetailsMask != 0)
                                {
                                    UserCommands.UpdateUser(resolvedAccountId, userDetails);

                                    PrincipalCache.GetPrincipal(resolvedAccountId, true);
                                }
                            }
                        }
                    }
                }
            }

            // The total is traced once for all modules and covers everything since the stopwatch
            // started.
            sw.Stop();
            TraceExitPointTiming<IEntityEvents>(modules, ItemEvent.CreateDoc, sw.ElapsedMilliseconds);

            // The stopwatch is reused to time the creation inside the transaction, which is logged
            // after commit.
            sw.Reset();
            sw.Start();
            // All database work up to the commit runs in one transaction named CreateDoc. The
            // context is closed in the finally block whatever happens.
            using (ConnectionContext ctx = ConnectionContext.Current)
            {
                try
                {
                    // The thread session is read before opening, and it supplies the user for the
                    // UTC offset and for meeting child ordinals.
                    CommonSessionInfo sessionInfo = CommonSessionInfo.GetThreadSession();
                    ctx.Open();
                    ctx.BeginTransaction("CreateDoc");

                    // Setting logic objects by configuration
                    TaskLogic taskLogic = (TaskLogic)SelraNia.Common.Config.GlobalSettings.Logic.TaskLogic;
                    DecisionLogic decisionLogic = (DecisionLogic)SelraNia.Common.Config.GlobalSettings.Logic.DecisionLogic;
                    MeetingLogic meetingLogic = (MeetingLogic)SelraNia.Common.Config.GlobalSettings.Logic.MeetingLogic;
                    StandAloneLogic standAloneLogic = (StandAloneLogic)SelraNia.Common.Config.GlobalSettings.Logic.StandAloneLogic;

                    bool isMeeting = false;

                    // The offset is stored for the session user, not for accountID, and only when
                    // the dataset carries one (not MinValue).
                    TimeSpan offset = ds.GetUtcOffset();
                    if (offset != TimeSpan.MinValue)
                    {
                        PrincipalLogic.WriteUtcOffset(sessionInfo.UserID, offset);
                    }

                    Doc docItem = null;
                    // Each supported type builds its own details object from the row, with
                    // fallbacks for null columns. Any other type throws ArgumentException, which
                    // the generic catch handles.
                    switch ((DocTypeEnum)docRow.DocType)
                    {
                        case DocTypeEnum.Decision:
                            // Decision defaults are folder 100 and priority 2. A null status or
                            // status 13 saves the decision as a draft.
                            DecisionDetails decisionDetails = new DecisionDetails();
                            decisionDetails.CcRecipients = GetPrivilegedUsers(ds, DocRightsEnum.CC);
                            decisionDetails.DateDecision = docRow.IsDecidedOnNull() ? Doc.NULL_DATE : docRow.DecidedOn;
                            decisionDetails.DateStart = docRow.IsStartDateNull() ? Doc.NULL_DATE : docRow.StartDate;
                            decisionDetails.Decided_By = docRow.IsDecidedByNull() ? null : docRow.DecidedBy;
                            decisionDetails.DelegatePrivacy = (DelegatePrivacyFlags)(docRow.IsDelegatePrivacyNull() ? 0 : docRow.DelegatePrivacy);
                            // Decision HTML is decoded before saving, while the meeting branch
                            // stores DescriptionHTML as given.
                            decisionDetails.DescriptionHtml = docRow.IsDescriptionHTMLNull() ? null : HtmlHelper.DecodeHtml(docRow.DescriptionHTML);
                            decisionDetails.DescriptionText = docRow.IsDescriptionTextNull() ? null : docRow.DescriptionText;
                            decisionDetails.DocParentIDs = GetDocParentIDs(ds);
                            decisionDetails.Flags = SelraNia.Common.Validation.Document.Validator.GetDocFlags(docRow);
                            decisionDetails.FolderID = docRow.IsFolderIDNull() ? 100 : docRow.FolderID;
                            decisionDetails.Priority = (PriorityEnum)(docRow.IsPriorityNull() ? 2 : docRow.Priority);
                            decisionDetails.Reference = docRow.IsReferenceNull() ? null : docRow.Reference;
                            decisionDetails.SaveAsDraft = docRow.IsStatusNull() || docRow.Status == 13;
                            decisionDetails.Subject = docRow.IsSubjectNull() ? null : docRow.Subject;
                            decisionDetails.TemplateID = docRow.IsCustomTemplateIDNull() ? 0 : docRow.CustomTemplateID;
                            decisionDetails.ToRecipients = GetPrivilegedUsers(ds, DocRightsEnum.Primary);

                            decisionDetails.ReminderForMe = docRow.IsInitiatorReminderNull() ? Doc.NULL_DATE : docRow.InitiatorReminder;

                            docItem = decisionLogic.CreateDecision(decisionDetails, GetCustomFieldsDetailsAfterValidations(ds));
                            break;
                        case DocTypeEnum.Meeting:
                            // Meeting defaults are mail option 1, folder 100 and MinutedBy 0. A
                            // null status or status 11 makes it a draft.
                            MeetingDetails meetingDetails = new MeetingDetails();
                            meetingDetails.AbsentRecipients = GetPrivilegedUsers(ds, DocRightsEnum.Absent);
                            meetingDetails.Agenda = docRow.IsAgendaNull() ? null : docRow.Agenda;
                            meetingDetails.CcRecipients = GetPrivilegedUsers(ds, DocRightsEnum.CC);
                            meetingDetails.DateEnd = docRow.IsEndDateNull() ? Doc.NULL_DATE : docRow.EndDate;
                            meetingDetails.DateStart = docRow.IsStartDateNull() ? Doc.NULL_DATE : docRow.StartDate;
                            meetingDetails.DelegatePrivacy = (DelegatePrivacyFlags)(docRow.IsDelegatePrivacyNull() ? 0 : docRow.DelegatePrivacy);
                            meetingDetails.DocParentIDs = GetDocParentIDs(ds);
                            meetingDetails.Flags = SelraNia.Common.Validation.Document.Validator.GetDocFlags(docRow);
                            meetingDetails.MailOptionsKeys = (SendMailEnum)(docRow.IsMailOptionKeyNull() ? 1 : docRow.MailOptionKey);
                            meetingDetails.FolderID = docRow.IsFolderIDNull() ? 100 : docRow.FolderID;
                            meetingDetails.MinutedBy = docRow.IsMinutedByNull() ? 0 : docRow.MinutedBy;
                            meetingDetails.ParticipentRecipients = GetPrivilegedUsers(ds, DocRightsEnum.Primary);
                            meetingDetails.Reference = docRow.IsReferenceNull() ? null : docRow.Reference;
                            meetingDetails.SaveAsDraft = docRow.IsStatusNull() || docRow.Status == 11;
                            meetingDetails.Scratchpad = docRow.IsScratchPadNull() ? null : docRow.ScratchPad;
                            meetingDetails.Subject = docRow.IsSubjectNull() ? null : docRow.Subject;
                            meetingDetails.TemplateID = docRow.IsCustomTemplateIDNull() ? 0 : docRow.CustomTemplateID;
                            meetingDetails.DescriptionHtml = docRow.IsDescriptionHTMLNull() ? null : docRow.DescriptionHTML;
                            meetingDetails.DescriptionText = docRow.IsDescriptionTextNull() ? null : docRow.DescriptionText;
                            meetingDetails.ReminderForMe = docRow.IsInitiatorReminderNull() ? Doc.NULL_DATE : docRow.InitiatorReminder;
                            // A failure reading the calendar reference is only logged, and the
                            // meeting is still created without one.
                            try
                            {
                                meetingDetails.CalendarReference = docRow.IsCalendarReferenceNull() ? null : docRow.CalendarReference;
                            }
                            catch (Exception)
                            {
                                Log.GetLog().Error("Failed to set calendar reference for new meeting " + meetingDetails.Subject);
                            }

                            // notEmailList is declared in the switch block, so the task branch
                            // below reuses the same variable for its out argument.
                            HashSet<long> notEmailList;
                            docItem = meetingLogic.CreateMeeting(meetingDetails, GetCustomFieldsDetailsAfterValidations(ds),
                                out notEmailList, true);
                            isMeeting = true;
                            break;
                        case DocTypeEnum.Task:

                            // Item details are updated before the task details are built from the
                            // dataset.
                            UpdateItemDetails(accountID, ds);

                            bool assignToFolder = false;
                            TaskDetails taskDetails = CreateTaskDetailsFromDS(ds, out assignToFolder);

                            // Parent IDs are removed from the details and attached one by one
                            // after the task exists. A failing AddToParent is logged and the
                            // remaining parents in the loop are skipped.
                            long[] parentDocs = taskDetails.DocParentIDs;
                            taskDetails.DocParentIDs = new long[] { };
                            // For a non-draft split, a custom bookmark keeps the primary
                            // recipients. The default "[ab_to]", matched case-insensitively, makes
                            // the creator (FromUser) the only recipient, and the per-recipient
                            // copies are made later by the split.
                            if (splitToRecipients && !taskDetails.SaveAsDraft)
                            {
                                if (!String.IsNullOrEmpty(splitBookMark) && splitBookMark.ToLower() != "[ab_to]")
                                {
                                    taskDetails.ToRecipients = GetPrivilegedUsers(ds, DocRightsEnum.Primary);
                                }
                                else
                                {
                                    taskDetails.ToRecipients = new long[] { docRow.FromUser };
                                }
                            }
                            docItem = taskLogic.CreateTask(taskDetails, GetCustomFieldsDetailsAfterValidations(ds),
                                assignToFolder, out notEmailList);

                            // Backward compatibility
                            if (parentDocs.Length > 0)
                            {
                                try
                                {
                                    for (int i = 0; i < parentDocs.Length; i++)
                                    {
                                        taskLogic.AddToParent(parentDocs[i], docItem.EntityID);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Log.GetLog().Error("Error in Add to parent", ex);
                                }
                            }

                            // A split task is marked with SplitItem "1" even as a draft. The
                            // actual split and the parent status update run only for non-drafts.
                            if (splitToRecipients)
                            {
                                SetDocProperty(docItem.EntityID, "SplitItem", "SplitItem", "1");
                                
                                if (!taskDetails.SaveAsDraft)
                                {
                                    splitTaskToRecipients(accountID, docItem.EntityID, ds, splitBookMark);

                                    // A one-row ID set with the new task's ID and 0 is passed so
                                    // only this item's parent status is updated.
                                    var splitedList = new EntityIDDataSet();
                                    splitedList.IDS.AddIDSRow(docItem.EntityID, 0);
                                    UpdateParentStatus(splitedList);
                                }
                            }
                            break;
                        default:
                            throw new ArgumentException("Unsupported DocType value: " + docRow.DocType);
                    }

                    // A null result throws inside the try, so it goes through the generic catch
                    // and its context handling.
                    if (docItem == null)
                    {
                        throw new RowNotInTableException("Failed creating new doc - unknown error.");
                    }

                    // Each activity row becomes a Create batch item with ID 0 attached to the new
                    // doc, and all are written in a single batch call.
                    if (ds.Activities != null && ds.Activities.Rows.Count > 0)
                    {
                        ActivityBatchItem[] activityBatchItems = new ActivityBatchItem[ds.Activities.Rows.Count];
                        for (int i = 0; i < activityBatchItems.Length; i++)
                        {
                            CDocDataSet.ActivitiesRow activityRow = (CDocDataSet.ActivitiesRow)ds.Activities.Rows[i];
                            activityBatchItems[i] = new ActivityBatchItem(0, docItem.EntityID, activityRow.IsDescriptionNull() ? null : activityRow.Description,
                                activityRow.IsRichDescriptionNull() ? null : activityRow.RichDescription, ActivityBatchAction.Create);
                        }
                        standAloneLogic.ActivityBatchUpdate(activityBatchItems);
                    }

                    // Names of non-deleted attachments are collected so that copying the
                    // description can see which attachment names already exist.
                    List<string> alreadyAddedAttachments = new List<string>();
                    // These hold the row's incoming ID and its new ID for remapping the
                    // permissions below. -1 means no attachment has been processed yet.
                    long tobeDeletedAttachId = -1;
                    long tobeUpdatedAttachId = -1;
                    if (ds.Attachments != null && ds.Attachments.Rows.Count > 0)
                    {
                        foreach (CDocDataSet.AttachmentsRow attachmentRow in ds.Attachments.Rows)
                        {
                            if (((DataRow)attachmentRow).RowState != DataRowState.Deleted)
                            {
                                alreadyAddedAttachments.Add(attachmentRow.Name);
                                // A positive AttachID copies an existing attachment onto the new
                                // doc. Otherwise a new attachment is added from the row's binary
                                // data, with type defaulting to 1. Either way the row's AttachID
                                // is replaced by the new ID.
                                if (attachmentRow.AttachID > 0)
                                {
                                    tobeDeletedAttachId = attachmentRow.AttachID;
                                    tobeUpdatedAttachId = InternalLogic.Instance.CopyAttachment(attachmentRow.AttachID, docItem.EntityID, attachmentRow.Name, attachmentRow.IsNotesNull() ? null : attachmentRow.Notes, attachmentRow.IsDisplayTextNull() ? null : attachmentRow.DisplayText, false);
                                    attachmentRow.AttachID = tobeUpdatedAttachId;
                                }
                                else
                                {
                                    tobeDeletedAttachId = attachmentRow.AttachID;
                                    tobeUpdatedAttachId = this.AddAttachment(docItem.EntityID, attachmentRow.IsNameNull() ? null : attachmentRow.Name, (AttachmentTypeEnum)(attachmentRow.IsAttachTypeNull() ?
                                        1 : attachmentRow.AttachType), attachmentRow.IsNotesNull() ? null : attachmentRow.Notes, attachmentRow.IsBinaryDataNull() ? null : attachmentRow.BinaryData, attachmentRow.IsDisplayTextNull() ? null : attachmentRow.DisplayText, false, docItem.Reference, 0);
                                    attachmentRow.AttachID = tobeUpdatedAttachId;
                                }
                                //update attachment id in attachment permissions table
                                if (ds.AttachmentPermissions != null)
                                {
                                    // Permission rows that still carry the incoming ID are
                                    // switched to the new one. For example, a temporary -3 that
                                    // becomes 812 moves every permission row from -3 to 812.
                                    foreach (CDocDataSet.AttachmentPermissionsRow attachmentPermissionsRow in ds.AttachmentPermissions)
                                    {
                                        if (attachmentPermissionsRow.AttachID == tobeDeletedAttachId)
                                        {
                                            // update the temporary attachment id to new attachid
                                            attachmentPermissionsRow.AttachID = tobeUpdatedAttachId;
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // Permissions are applied only after all attachment IDs have been remapped.
                    UpdateAttachmentsPermissions(ds);

                    //we want to copy the description as an attachment
                    CopyDescriptionToAttachment(ds.PrimaryDoc.CustomTemplateID, docItem.EntityID, ds.PrimaryDoc.DescriptionHTML, alreadyAddedAttachments);

                    // Subdocs are created with the parent and child activity flags passed in by
                    // the caller.
                    CreateSubdocs(ds, addParentActivity, addChildActivity);

                    if (isMeeting)
                    {
                        // Update the ordinal of the children
                        // they were saved with ordinal = -2 because we didn't know their final ordinal
                        SetChildrenOrdinal(sessionInfo, docItem.EntityID, ds);
                    }

                    // Rebuild of doc content files.
                    DocCommands.UpdateDetailsTimestamp(docItem.EntityID);

                    // Only this commit makes the work permanent. Failures after it, such as in
                    // feature logging or conversion, still reach the catch blocks.
                    ctx.Commit();

                    // Feature logging
                    if (docItem.CustomTemplateID != 0)
                    {
                        FeatureLogic.Instance.LogFeatureUsage(FeatureCode.TemplateUsage, docItem.EntityID, docItem.Data.ToJSON());
                    }
                    FeatureLogic.Instance.LogFeatureUsage(FeatureCode.ItemUsed, docItem.EntityID, docItem.Data.ToJSON());

                    CDocDataSet[] results;
                    // The returned dataset is rebuilt from DocCache for the new ID. Without
                    // conversion the caller gets an empty array.
                    if (convertToCDoc)
                    {
                        results = new CDocDataSet[]
                        {
                            DataUtil.ConvertToClientDocDataSet(DocCache.GetDoc(docItem.EntityID))
                        };
                    }
                    else
                    {
                        results = new CDocDataSet[0];
                    }

                    // newEntityID is assigned only on this success path or on the reference-update
                    // path above, and every other path ends in an exception.
                    newEntityID = docItem.EntityID;
                    sw.Stop();
                    ServerDebug.Log(DebugFlags.Documents, "Creating of item #{0} took {1} ms.", newEntityID, sw.ElapsedMilliseconds);

                    //remove all documnets from cache
                    foreach (Doc doc in docItem.ParentDocs)
                    {
                        SelraNia.Common.Entities.DocCache.Wrapper.AccountCache.Remove(doc.EntityID);
                    }

                    return results;
                }
                catch (LogicException lex)
                {
                    // Logic exceptions are logged and rethrown without going through
                    // HandleExceptionWithinContext.
                    Log.ServerLog.Error("Create doc logic Exception!!! ", lex);
                    throw;
                }
                catch (Exception ex)
                {
                    // Any other exception goes through HandleExceptionWithinContext with the open
                    // context before it is rethrown.
                    HandleExceptionWithinContext(ctx, ex);
                    throw;
                }
                finally
                {
                    // The context is closed on every path, including the successful return, before
                    // the using block disposes it.
                    ctx.Close();
                }
            }
        }
        #endregion
    }
}
