using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Diagnostics;
using Aspose.Words;
using Aspose.Words.Saving;
using Microsoft.VisualStudio.Tools.Applications.Runtime;
using System.IO;
using System.Xml.Serialization;
using SelraNia.Common;
using SelraNia.Common.AccessControl;
using SelraNia.Common.API;
using SelraNia.Common.ClientDataSets;
using SelraNia.Common.DataSets;
using SelraNia.Common.Entities;
using Activity = SelraNia.Common.Entities.Activity;
using SelraNia.Common.Logging;
using SelraNia.Common.Meeting;
using SelraNia.Common.Meeting.DocumentVariables;
using SelraNia.Common.Helpers;
using SelraNia.Common.Types;
using SelraNia.Server.Data;

using ABTask = SelraNia.Common.Entities.Task;
using SelraNia.Common.Utilities;
using System.Net;
using SelraNia.Common.Meeting.MeetingsPublish;
using SelraNia.Server.Common;
using Aspose.Words.Tables;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using SelraNia.Shared.Web.Common.Entities.Views;
using SelraNia.Common.ThirdPartyLicenses;
using SelraNia.Server.Common.StaticFields;
using SelraNia.Shared.Web.Resources;
using Attachment = SelraNia.Common.Entities.Attachment;

namespace SelraNia.Server.Logic
{
    public class BaseMeetingLogic : DocLogic, IMeetingLogic
    {
        /// <summary>
        /// Fixed member-name strings exposed to derived classes; several of them match
        /// WordDocumentCachedMembersEnum names that PublishFromWord uses as cached-data keys, such
        /// as DocsOrder and MeetingDocID.
        /// </summary>
        protected const string DocsMemberName = "Docs";
        protected const string DocumentSavedByUserMemberName = "DocumentSavedByUser";
        protected const string MeetingDocIDMemberName = "MeetingDocID";
        protected const string IsStatusReportMemberName = "IsStatusReport";
        protected const string UserIDMemberName = "UserID";
        protected const string PresetTemplateIDMemberName = "PresetTemplateID";
        protected const string ShowTemplateWizardMemberName = "ShowTemplateWizard";
        protected const string PresetTemplateDataSetMemberName = "PresetTemplateDataSet";
        protected const string DocsOrderMemberName = "DocsOrder";
        protected const string DocIdToGuidDictionaryMemberName = "DocIdToGuidDictionary";

        /// <summary>
        /// Guards the one-time creation of templateWatcher across threads, and is hidden from the
        /// debugger's variable windows.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private static object locker = new object();

        /// <summary>
        /// Static, so one watcher serves every BaseMeetingLogic instance; it stays null until
        /// TemplateWatcher is first read.
        /// </summary>
        private static DocumentTemplateWatcher templateWatcher;

        /// <summary>
        /// Every Before event is raised only when it has subscribers; a handler that sets Cancel
        /// makes the operation throw LogicCanceled with the handler's Message, before any write.
        /// </summary>
        public event BeforeCreateMeetingEventHandler OnBeforeCreateMeeting;

        /// <summary>
        /// Every After event is raised after the changes are written and the entity is reloaded
        /// from DocCache, and before the matching RaiseEntityInserted, RaiseEntityUpdated or
        /// RaiseEntityDeleted call.
        /// </summary>
        public event AfterCreateMeetingEventHandler OnAfterCreateMeeting;

        public event BeforeUpdateMeetingEventHandler OnBeforeUpdateMeeting;

        public event AfterUpdateMeetingEventHandler OnAfterUpdateMeeting;

        public event BeforeDuplicateMeetingEventHandler OnBeforeDuplicateMeeting;

        public event AfterDuplicateMeetingEventHandler OnAfterDuplicateMeeting;

        public event BeforeDeleteMeetingEventHandler OnBeforeDeleteMeeting;

        public event AfterDeleteMeetingEventHandler OnAfterDeleteMeeting;

        public event BeforeUpdateMeetingUsersEventHandler OnBeforeUpdateMeetingUsers;

        public event AfterUpdateMeetingUsersEventHandler OnAfterUpdateMeetingUsers;

        /// <summary>
        /// Subclasses override this value; ValidateDocumentPublishPermission checks
        /// GeneralMeetingPublish instead of OfflinePublish only when it returns
        /// GeneralMeetingOffice.
        /// </summary>
        public virtual DocSubTypeEnum DocSubType
        {
            get
            {
                return DocSubTypeEnum.RuleBase;
            }
        }

        /// <summary>
        /// Lazily creates the shared watcher with double-checked locking, so later reads take no
        /// lock.
        /// </summary>
        public static DocumentTemplateWatcher TemplateWatcher
        {
            get
            {
                // This unlocked test keeps the common path lock-free once the watcher exists.
                if (templateWatcher == null)
                {
                    lock (locker)
                    {
                        // Checked again inside the lock, because two threads can both see null
                        // above; only the first one to enter builds the watcher.
                        if (templateWatcher == null)
                        {
                            // The watcher is rooted at the client home folder reported by
                            // ClientSettingsMonitor and uses the Full info level.
                            templateWatcher = new DocumentTemplateWatcher(SelraNia.Server.Utilities.ClientSettingsMonitor.Instance.ClientHome, DocumentTemplateInfoLevel.Full);
                        }
                    }
                }
                return templateWatcher;
            }
        }

        /// <summary>
        /// Runs on every construction, so each instance applies the license before any Aspose
        /// document is loaded or saved by its methods.
        /// </summary>
        public BaseMeetingLogic()
        {
            // The license is read from the embedded license bytes kept in ThirdPartyLicenses
            // rather than from a file.
            Aspose.Words.License License = new Aspose.Words.License();
            byte[] buffer = ThirdPartyLicenses.AsposeWordsLicense;
            License.SetLicense(buffer);


        }

        /// <summary>
        /// Convenience overload: no custom fields and no extra parent IDs; required fields are
        /// enforced and calculated fields are handled. The set of fields that may affect calculated
        /// fields is discarded.
        /// </summary>
        public virtual Doc CreateMeeting(MeetingDetails details)
        {
            HashSet<long> _;
            // The out variable is required by the full overload but its value is not used here.
            var doc = CreateMeeting(details, null, out _, true, null, true);
            return doc;
        }

        /// <summary>
        /// Runs in this order: the Before event, validation, the insert, the scheduling row, parent
        /// links, template work (creator fields, the caller's custom fields, recipient fields,
        /// sub-item auto-insertion), publishing unless SaveAsDraft, distribution, then the After
        /// events. The out set stays null unless a template is set and customFields is non-null.
        /// </summary>
        public virtual Doc CreateMeeting(MeetingDetails details, CustomFieldStruct[] customFields, out HashSet<long> customFieldsToCheckAffectedCalcField, bool enforceRequiredFields = true, long[] docParentIDs = null, bool handleCalculatedFields = true)
        {
            // Assigned before anything can throw, because an out parameter must be set on every
            // path that returns normally.
            customFieldsToCheckAffectedCalcField = null;
            var session = CommonSessionInfo.GetThreadSession();
            // Every log line written inside this scope carries the session's text, which ties the
            // entries of one call together.
            using (Log.GetLog().AddWrapperText(session.ToString()))
            {
                // -1 until the meeting row exists; the generic catch passes this value to
                // RollbackCreateItem.
                long docID = -1L;

                try
                {
                    if (OnBeforeCreateMeeting != null)
                    {
                        BeforeCreateMeetingEventArgs args = new BeforeCreateMeetingEventArgs(details);

                        OnBeforeCreateMeeting(this, args);

                        // A cancelling handler stops creation before any validation or write, and
                        // its Message is placed into the localized error text.
                        if (args.Cancel)
                        {
                            throw new LogicException(
                                string.Format(Shared.Resources.Messages.Errors.ErrorCancelByLogic, args.Message),
                                ServerErrorCodes.LogicCanceled);
                        }
                    }

                    // Runs before the explicit checks below; what it validates is defined on
                    // MeetingDetails.
                    details.Validate();

                    // A subject made only of spaces counts as empty here.
                    if (string.IsNullOrWhiteSpace(details.Subject))
                    {
                        throw new LogicException(Shared.Resources.Messages.Errors.MeetingEmptySubject, ServerErrorCodes.MissingParameter);
                    }

                    // Any of three tests rejects the start date: a null value, an empty string
                    // form, or the entity layer's null-date marker.
                    if (details.DateStart.Equals(null) || details.DateStart.ToString().Equals("") || Entity.IsNullDate(details.DateStart))
                    {
                        throw new LogicException(Shared.Resources.Messages.Errors.ErrorMeetingDateStartEmpty, ServerErrorCodes.MissingParameter);
                    }

                    // A null end date is allowed. Otherwise start may not be later than end: start
                    // 10:00 with end 09:00 on the same day fails, and equal values pass.
                    if (!Entity.IsNullDate(details.DateEnd) && details.DateStart > details.DateEnd)
                    {
                        throw new LogicException(Shared.Resources.Messages.Errors.ErrorDocDateEndBeforeStart,
                                                 ServerErrorCodes.InvalidParameter);
                    }

                    // At least one participant is required; a null array and an empty one are
                    // treated alike.
                    if (details.ParticipentRecipients == null || details.ParticipentRecipients.Length == 0)
                    {
                        throw new LogicException(Shared.Resources.Messages.Validations.ErrorMeetingNoParticipant, ServerErrorCodes.MissingParameter);
                    }

                    // Nobody may be both a participant and absent. Each participant ID is searched
                    // in the absent array, so participants {5, 7} with absentees {7} fail on 7.
                    // The loop is skipped when there are no absentees.
                    if (details.AbsentRecipients != null && details.AbsentRecipients.Length > 0)
                    {
                        for (int i = 0; i < details.ParticipentRecipients.Length; ++i)
                        {
                            if (UtilitiesFormat.ArrayContains(
                                details.AbsentRecipients, details.ParticipentRecipients[i]))
                            {
                                throw new LogicException(Shared.Resources.Messages.Validations.ErrorMeetingUserInParticipantAbsent, ServerErrorCodes.InvalidParameter);
                            }
                        }
                    }
                    // Participants and CC recipients are both checked against the account's
                    // sub-domain; absentees are not.
                    CheckSubDomain(session.AccountID, details.ParticipentRecipients);
                    CheckSubDomain(session.AccountID, details.CcRecipients);

                    // Only the CC count is compared with the per-type user limit, and the message
                    // shows the limit read back from the server. CcRecipients must be non-null
                    // here.
                    if (!CheckValidUserNumber(details.CcRecipients.Length, DocTypeEnum.Meeting))
                    {
                        throw new LogicException(
                            string.Format(Shared.Resources.Messages.Errors.ErrorDocExceedMaxUsers,
                                          GetMaxUsersFromServer(DocTypeEnum.Meeting)),
                            ServerErrorCodes.MaxPrincipalConstraint);
                    }

                    // Validate that no disabled users are received
                    string userName;
                    // The three tests short-circuit, so userName names the first disabled user
                    // found in the first list that has one.
                    if (AreUsersDisabled(details.ParticipentRecipients, out userName) || AreUsersDisabled(details.AbsentRecipients, out userName) || AreUsersDisabled(details.CcRecipients, out userName))
                    {
                        throw new LogicException(String.Format(SelraNia.Shared.Resources.Messages.Errors.UsersAreDisabled, userName), ServerErrorCodes.DisabledUsers);
                    }

                    // The wrapper only logs the error and rethrows it, so a failure here still
                    // reaches the generic catch below.
                    try
                    {
                        // FromUser may be replaced by the user picked out of a configured custom
                        // field; see GetCreatorForDocParent.
                        details.FromUser = GetCreatorForDocParent(details, customFields);
                    }
                    catch (Exception e)
                    {
                        Log.GetLog().Error("Error in retrieving CreatorForDocParent", e);
                        throw;
                    }

                    // Inserts the meeting row and returns its new ID; from here on, a non-logic
                    // failure may trigger RollbackCreateItem on that ID.
                    docID = MeetingCommands.CreateMeeting(session.AccountID, session.UserID, details);

                    // new DateTime(0) is converted to UTC inside the helper and stored with the
                    // calendar reference.
                    SetScheduledToAndCalendarReference(docID, session.AccountID, session.UserID, new DateTime(0), details.CalendarReference);

                    // Links the meeting under each parent in DocParentIDs. The array must be
                    // non-null, but it may be empty.
                    for (int i = 0; i < details.DocParentIDs.Length; ++i)
                    {
                        AddToParent(details.DocParentIDs[i], docID, false, false);
                    }

                    // Template-dependent steps run only when a template was chosen; TemplateID 0
                    // skips all of them.
                    if (details.TemplateID != 0)
                    {
                        // The template is read from TemplateCache and is used by both the creator
                        // step and the recipient step below.
                        Template template = TemplateCache.GetTemplate(details.TemplateID);

                        // Creator fields are written before the caller's values, so a caller value
                        // for the same field is written later.
                        AddCreatorCustomFields(template, docID, session.AccountID);

                        // Without caller values, the read-only system fields are not refreshed and
                        // the out set stays null.
                        if (customFields != null)
                        {
                            // customFields is passed by ref: the read-only system fields are
                            // refreshed into it, so the next call stores them together with the
                            // caller's values.
                            GetUpdateReadOnlySystemCustomFields(docID, ref customFields, details.TemplateID, details.FromUser, details.ParticipentRecipients, details.CcRecipients);
                            // This call fills the out set of fields that may affect calculated
                            // fields; enforceRequiredFields and handleCalculatedFields come
                            // straight from the caller.
                            SetCustomFieldValues(docID, customFields, docParentIDs, true, out customFieldsToCheckAffectedCalcField, true, true, enforceRequiredFields, handleCalculatedFields: handleCalculatedFields);
                        }

                        // Fills the template's recipient-based custom fields from the participant
                        // list.
                        if (details.ParticipentRecipients != null)
                        {
                            AddRecipientsCustomFields(template, docID, details.ParticipentRecipients);
                        }

                        for (int i = 0; i < details.DocParentIDs.Length; ++i)
                        {
                            FixNumeratorParentDocIDBookmark(session.AccountID, details.DocParentIDs[0], docID, details.TemplateID);
                        }

                        // schedule to automatically add new subitems with defined Sub View.
                        var templateModal = SelraNia.Server.Data.Dashboard.TemplateModal.Modal.GetCachedTemplate(session.AccountID, details.TemplateID, cloneResult: false);
                        // Each sub-type of the cached template with a positive AutoInsertionViewID
                        // queues one auto-insertion job for the new meeting. For example, two
                        // sub-types with view IDs 12 and 0 queue one job, for view 12.
                        if (templateModal.SubTypes != null && templateModal.SubTypes.Count > 0)
                        {
                            foreach (var subTypeItem in templateModal.SubTypes)
                            {
                                // Zero or negative view IDs mean no automatic insertion for that
                                // sub-type.
                                if (subTypeItem.AutoInsertionViewID > 0)
                                {
                                    SubItemsAutoInsertionInfo info = new SubItemsAutoInsertionInfo()
                                    {
                                        DocID = docID,
                                        ViewID = subTypeItem.AutoInsertionViewID,
                                        AutoInsertionData = subTypeItem.AutoInsertionData
                                    };
                                    // Only queued here; the insertion itself is done later by
                                    // SubItemsAutoInsertionLogic.
                                    SubItemsAutoInsertionLogic.Modal.AddToQueue(session.UserID, session.AccountID, info);
                                }
                            }

                        }

                    }
                    // A draft save leaves the meeting unpublished; otherwise PublishDoc runs on
                    // the new ID before the meeting is reloaded.
                    if (!details.SaveAsDraft)
                    {
                        PublishDoc(docID);
                    }


                    // Re-read after all writes, so the After event, the entity event and the
                    // caller all see the stored state, including status changes made by
                    // PublishDoc.
                    Meeting meeting = (Meeting)DocCache.GetDoc(docID, true);

                    // Queues a DocCreated notification on the connection's distribution
                    // collection, with no previous status.
                    ConnectionContext.GetDistributionCollection().Add(docID, DistributionEventTypeEnum.DocCreated, StatusEnum.None);

                    // Raised before RaiseEntityInserted, so After handlers run first.
                    if (OnAfterCreateMeeting != null)
                    {
                        OnAfterCreateMeeting(this, new AfterCreateMeetingEventArgs(meeting));
                    }

                    // Base-class insert notification, raised after the meeting-specific event.
                    RaiseEntityInserted(meeting);

                    return meeting;
                }
                catch (LogicException loex)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    // details is appended to the log text, so its string form is what the log
                    // shows.
                    Log.GetLog().Error("CreateMeeting failed\n\tdetails: " + details, ex);

                    // Only when the UseTransaction server setting is false is the partly created
                    // item removed here; when it is true, no explicit rollback is made in this
                    // method.
                    if (SelraNia.Common.Config.GlobalSettings.ServerSettings["SelraNia.Server"].AsBool("UseTransaction") == false)
                    {
                        DocCommands.RollbackCreateItem(docID);
                    }

                    throw;
                }
            }
        }

        /// <summary>
        /// Get the creator of DocParent. If this exists, set this creator as MinutedBy
        /// </summary>
        /// <param name="details"></param>
        /// <param name="customFields"></param>
        private long GetCreatorForDocParent(MeetingDetails details, CustomFieldStruct[] customFields)
        {
            // Looks for a user ID in the caller's custom fields that a template-level setting
            // marks as the creator source. It returns FromUser, changed or not, and the caller
            // assigns the result back.
            Log.GetLog().Debug("Entering GetCreatorForDocParent, parameters are TemplateID: " + details.TemplateID);
            // CreatorForDocParentList is a process-wide static cache filled on first use; if the
            // load yields null, it is loaded again on the next call.
            if (StaticFields.ServerStaticFields.CreatorForDocParentList == null)
            {
                StaticFields.ServerStaticFields.CreatorForDocParentList = TemplateModal.Modal.GetParentDocDefaults(StaticFields.ServerStaticFields.CreatorForDocParentList, "CreatorForDocParent");
            }
            // With no configured entries, FromUser is returned as given.
            if (StaticFields.ServerStaticFields.CreatorForDocParentList != null && StaticFields.ServerStaticFields.CreatorForDocParentList.Count > 0)
            {
                // Entries whose ID equals the meeting's template apply; each entry's Value holds
                // the custom field ID to read.
                var defaultValue = StaticFields.ServerStaticFields.CreatorForDocParentList.Where(i => i.ID == details.TemplateID).ToList();
                if (defaultValue.Count > 0)
                {
                    Log.GetLog().Debug("CreatorForDocParentList exists for templateID " + details.TemplateID);
                    foreach (var columnValue in defaultValue)
                    {
                        long fieldID = columnValue.Value;
                        // Without caller custom fields, none of the configured fields can give a
                        // value, so FromUser stays as given.
                        if (customFields != null && customFields.Length > 0)
                        {
                            // Only the first custom field with a matching FieldID is read.
                            var fieldValue = customFields.Where(cf => cf.FieldID == fieldID).ToList();
                            if (fieldValue != null && fieldValue.Count > 0)
                            {
                                CustomFieldStruct fv = fieldValue[0];
                                Log.GetLog().Debug("FieldValue exists for fieldID " + fieldID);
                                string value = fv.StringValue;
                                Log.GetLog().Debug("value Key: " + value);
                                if (!string.IsNullOrEmpty(value))
                                {
                                    string key = value;
                                    // Only the text before the first comma is parsed: "1234,5678"
                                    // gives 1234.
                                    if (value.Contains(","))
                                    {
                                        key = value.Substring(0, value.IndexOf(","));
                                    }

                                    long creator;
                                    // A key that is not a number is skipped and the next
                                    // configured entry is tried.
                                    if (long.TryParse(key, out creator))
                                    {
                                        Log.GetLog().Debug("New FromUser: " + creator);
                                        details.FromUser = creator;
                                        // The first entry that parses wins; later entries for the
                                        // same template are not read.
                                        break;
                                    }
                                }
                            }
                        }

                    }
                }
            }
            Log.GetLog().Debug("Exiting GetCreatorForDocParent, new FromUser: " + details.FromUser);
            // Returns FromUser even when no entry applied, so the caller keeps the original value.
            return details.FromUser;
        }

        /// <summary>
        /// Each role wrapper maps to one DocRightsEnum value: participants are Owner, absentees
        /// Absent and CC recipients FromUser. UpdateUsers, DuplicateMeeting and
        /// SetMeetingRecipients use the same mapping.
        /// </summary>
        public virtual Doc AddAbsents(long meetingID, long[] absentRecipients, bool addActivity = true)
        {
            return AddUsers(meetingID, absentRecipients, DocRightsEnum.Absent, addActivity);
        }

        public virtual Doc AddParticipants(long meetingID, long[] participantRecipients, bool addActivity = true)
        {
            return AddUsers(meetingID, participantRecipients, DocRightsEnum.Owner, addActivity);
        }

        public virtual Doc AddCcRecipients(long meetingID, long[] ccRecipients, bool addActivity = true)
        {
            return AddUsers(meetingID, ccRecipients, DocRightsEnum.FromUser, addActivity);
        }

        /// <summary>
        /// The remove wrappers use the same role mapping as the add wrappers and pass addActivity
        /// through to RemoveUsers.
        /// </summary>
        public virtual Doc RemoveParticipants(long meetingID, long[] participantRecipients, bool addActivity = true)
        {
            return RemoveUsers(meetingID, participantRecipients, DocRightsEnum.Owner, addActivity);
        }

        public virtual Doc RemoveAbsents(long meetingID, long[] absentRecipients, bool addActivity = true)
        {
            return RemoveUsers(meetingID, absentRecipients, DocRightsEnum.Absent, addActivity);
        }

        public virtual Doc RemoveCcRecipients(long meetingID, long[] ccRecipients, bool addActivity = true)
        {
            return RemoveUsers(meetingID, ccRecipients, DocRightsEnum.FromUser, addActivity);
        }

        /// <summary>
        /// Replaces the full user list of each role whose array is non-null. A null array leaves
        /// that role untouched, and an empty array makes the new list empty. Unknown users, a draft
        /// the caller does not own, a CC recipient who is not the owner, and too many CC users are
        /// all rejected before any write.
        /// </summary>
        public virtual Doc UpdateUsers(long docID, long[] participant, long[] absent, long[] ccRecipients)
        {
            var session = CommonSessionInfo.GetThreadSession();
            using (Log.GetLog().AddWrapperText(session.ToString()))
            {
                try
                {
                    if (OnBeforeUpdateMeetingUsers != null)
                    {
                        BeforeUpdateMeetingUsersEventArgs args = new BeforeUpdateMeetingUsersEventArgs(docID, participant, absent, ccRecipients);

                        OnBeforeUpdateMeetingUsers(this, args);

                        // Cancellation happens before the entity is loaded and before any check or
                        // write.
                        if (args.Cancel)
                        {
                            throw new LogicException(
                                string.Format(SelraNia.Shared.Resources.Messages.Errors.ErrorCancelByLogic, args.Message),
                                ServerErrorCodes.LogicCanceled);
                        }
                    }

                    // Loads the meeting with GetValidEntity, which defines what counts as a valid
                    // meeting.
                    Doc doc = GetValidEntity(docID);

                    // Collects the unknown user IDs of all three lists into one comma-joined text;
                    // an empty result means every user exists.
                    string result = CheckUserExist(participant);
                    result += (result.Equals("")) ? CheckUserExist(absent) : ("," + CheckUserExist(absent));
                    result += (result.Equals("")) ? CheckUserExist(ccRecipients) : ("," + CheckUserExist(ccRecipients));

                    if (!result.Equals(""))
                    {
                        throw new LogicException(
                            string.Format(Shared.Resources.Messages.Errors.ErrorUserNotExist, result),
                            ServerErrorCodes.UserNotExist);
                    }

                    // A draft can only be changed by its owner.
                    if (!doc.IsOwner && doc.Status == StatusEnum.Draft)
                    {
                        throw new LogicException(Shared.Resources.Messages.Errors.ErrorDocNoPermissionUpdate,
                                                             ServerErrorCodes.NoPermission);
                    }

                    // A user holding the FromUser right (a CC recipient) may change users only
                    // when the meeting is TesArchive or when that user is also its owner.
                    if (doc.HasRight(session.AccountID, DocRightsEnum.FromUser) &&
                        !doc.TesArchive && !doc.IsOwner)
                    {
                        throw new LogicException(Shared.Resources.Messages.Errors.ErrorDocNoPermissionUpdate,
                                                             ServerErrorCodes.NoPermission);
                    }
                    // The CC limit is checked only when a non-empty CC list is given.
                    if (ccRecipients != null && ccRecipients.Length > 0 && !CheckValidUserNumber(ccRecipients.Length, doc.DocType))
                    {
                        throw new LogicException(
                            string.Format(Shared.Resources.Messages.Errors.ErrorDocExceedMaxUsers,
                                          GetMaxUsersFromServer(doc.DocType)),
                            ServerErrorCodes.MaxPrincipalConstraint);
                    }
                    // For each non-empty list, meetingRole, oldValue and change hold the role tag,
                    // the current user names and the new user names, and they are turned into
                    // UpdatedDetails activity XML for that role's write.
                    string meetingRole = "";
                    string oldValue = "";
                    string change = "";
                    string UpdateUsersXML = "";
                    long UsersUpdated = 0;
                    if (participant != null)
                    {
                        if (participant.Length > 0) { meetingRole = "TO_RECIPIENTS"; oldValue = GetUserNameList(doc.DocUsers(DocRightsEnum.Owner)); change = GetUserNameList(participant); }
                        // Users to remove are the current role holders that are missing from the
                        // new list; DocCommands.UpdateUsers receives both the new list and that
                        // difference.
                        if (!meetingRole.Equals("")) UpdateUsersXML = Activity.CreateParamsXML(session.AccountID, ActivityTypeEnum.UpdatedDetails, new object[] { (object)meetingRole, (object)oldValue, (object)change });
                        //Participant:
                        DocCommands.UpdateUsers(docID, session.AccountID, participant, GetUsersToRemove(participant, doc.DocUsers(DocRightsEnum.Owner)), DocRightsEnum.Owner, session.UserID, UpdateUsersXML, out UsersUpdated, true);
                    }
                    if (absent != null)
                    {
                        if (absent.Length > 0) { meetingRole = "ABSENT"; oldValue = GetUserNameList(doc.DocUsers(DocRightsEnum.Absent)); change = GetUserNameList(absent); }
                        if (!meetingRole.Equals("")) UpdateUsersXML = Activity.CreateParamsXML(session.AccountID, ActivityTypeEnum.UpdatedDetails, new object[] { (object)meetingRole, (object)oldValue, (object)change });
                        //Absent:
                        long ignore = 0;
                        // Same write as for participants, with the Absent role; the count of
                        // updated users is not used for this role.
                        DocCommands.UpdateUsers(docID, session.AccountID, absent, GetUsersToRemove(absent, doc.DocUsers(DocRightsEnum.Absent)), DocRightsEnum.Absent, session.UserID, UpdateUsersXML, out ignore, true);
                    }
                    if (ccRecipients != null)
                    {
                        if (ccRecipients.Length > 0) { meetingRole = "CC_RECIPIENTS"; oldValue = GetUserNameList(doc.DocUsers(DocRightsEnum.FromUser)); change = GetUserNameList(ccRecipients); }
                        if (!meetingRole.Equals("")) UpdateUsersXML = Activity.CreateParamsXML(session.AccountID, ActivityTypeEnum.UpdatedDetails, new object[] { (object)meetingRole, (object)oldValue, (object)change });
                        //CC:
                        long ignore = 0;
                        // Same write for CC recipients, with the FromUser role.
                        DocCommands.UpdateUsers(docID, session.AccountID, ccRecipients, GetUsersToRemove(ccRecipients, doc.DocUsers(DocRightsEnum.FromUser)), DocRightsEnum.FromUser, session.UserID, UpdateUsersXML, out ignore, true);
                    }

                    // Reloaded after all three writes, so the event and the return value show the
                    // final user lists.
                    Doc doc1 = DocCache.GetDoc(docID, true);

                    if (OnAfterUpdateMeetingUsers != null)
                    {
                        OnAfterUpdateMeetingUsers(this, new AfterUpdateMeetingUsersEventArgs(doc1));
                    }
                    RaiseEntityUpdated(doc1);
                    return doc1;
                }
                catch (LogicException loex)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    Log.GetLog().Error("Update Users failed\n\tdetails: meetingID=" + docID, ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Builds a new meeting from an existing one through CreateMeeting, so it passes the same
        /// validation and events. Selected tasks and decisions are then either duplicated or linked
        /// to the copy. Copying any kind of sub-item needs the Submitter right on the source.
        /// </summary>
        public virtual Doc DuplicateMeeting(long meetingID, bool copyAttachment,
            bool copyOpenTasks, bool copyDraftTasks, bool copyPublishDecision, bool copyDraftDecision)
        {
            var session = CommonSessionInfo.GetThreadSession();
            long parentDocID = 0;
             using (Log.GetLog().AddWrapperText(session.ToString()))
             {
                try
                {
                    if (OnBeforeDuplicateMeeting != null)
                    {
                        BeforeDuplicateMeetingEventArgs args = new BeforeDuplicateMeetingEventArgs(
                            meetingID, copyAttachment, copyOpenTasks, copyDraftTasks, copyPublishDecision, copyDraftDecision);

                        OnBeforeDuplicateMeeting(this, args);

                        // A cancelling handler stops the copy before the source meeting is read.
                        if (args.Cancel)
                        {
                            throw new LogicException(
                                string.Format(SelraNia.Shared.Resources.Messages.Errors.ErrorCancelByLogic, args.Message),
                                ServerErrorCodes.LogicCanceled);
                        }
                    }

                    Meeting meeting = (Meeting)GetValidEntity(meetingID);

                    // The right is checked only when at least one kind of sub-item is to be
                    // copied; copying the meeting alone needs no Submitter right.
                    if ((copyOpenTasks || copyDraftTasks || copyPublishDecision || copyDraftDecision) && !meeting.HasRight(session.AccountID, DocRightsEnum.Submitter))
                    {
                        throw new LogicException(Shared.Resources.Messages.Errors.ErrorMeetingNoPermissionCopySubDocs, ServerErrorCodes.NoPermission);
                    }

                    MeetingDetails details = new MeetingDetails();

                    details.Subject = meeting.Subject;
                    // The new start never lies in the past: a meeting that started yesterday is
                    // copied to start now, and a meeting set for next week keeps its start.
                    details.DateStart = (meeting.StartDate > DateTime.Now) ? meeting.StartDate : DateTime.Now;
                    // Keeps the original length: a 10:00 to 11:30 meeting copied to a new start of
                    // 14:00 ends at 15:30. With no end date, end equals the new start.
                    details.DateEnd = (meeting.EndDate.Equals(null) || meeting.EndDate.ToString().Equals("")) ? details.DateStart : details.DateStart + (meeting.EndDate - meeting.StartDate);
                    // The copy gets the same participants, absentees and CC recipients as the
                    // source, read by role.
                    details.ParticipentRecipients = meeting.DocUsers(DocRightsEnum.Owner);
                    details.AbsentRecipients = meeting.DocUsers(DocRightsEnum.Absent);
                    details.CcRecipients = meeting.DocUsers(DocRightsEnum.FromUser);
                    details.FolderID = meeting.FolderID(session.AccountID);
                    details.TemplateID = meeting.CustomTemplateID;
                    details.DelegatePrivacy = meeting.DelegatePrivacy;
                    details.Flags = meeting.Flags;
                    details.Agenda = meeting.Agenda;
                    details.Reference = meeting.Reference;
                    details.Scratchpad = meeting.Scratchpad;
                    // The copying user becomes the minute taker of the copy, whoever took the
                    // minutes of the source.
                    details.MinutedBy = session.UserID;

                    HashSet<long> _;

                    // Custom field values are copied only when the source has a template; required
                    // fields are enforced and calculated fields are handled.
                    Meeting duplicatedMeeting = (Meeting)CreateMeeting(details,
                        meeting.CustomTemplateID != 0 ? GetCustomFieldValues(meeting) : null, out _, true, null, true);

                    // Held outside the try so the catch block can put it in the log text.
                    parentDocID = duplicatedMeeting.EntityID;

                    if (copyOpenTasks || copyDraftTasks || copyPublishDecision || copyDraftDecision)
                    {
                        // Draft tasks and draft decisions are duplicated and the copies are
                        // linked. Open, in-progress and pending-approval tasks, and published
                        // decisions, are linked to the new meeting as the same item. Other
                        // statuses are skipped.
                        EntityIDDataSet entityIDDataSet = GetSubDocs(meetingID);

                        if (entityIDDataSet.IDS.Rows.Count > 0)
                        {
                            long[] docIDs = new long[entityIDDataSet.IDS.Rows.Count];

                            for (int i = 0; i < docIDs.Length; ++i)
                            {
                                // Reads the IDS table's EntityID column; each row is one
                                // sub-document of the source.
                                docIDs[i] = (long)entityIDDataSet.IDS.Rows[i]["EntityID"];

                                Doc doc = DocCache.GetDoc(docIDs[i], true);
                                switch (doc.DocType)
                                {
                                    case DocTypeEnum.ActionItem:

                                        if (copyDraftTasks && doc.Status == StatusEnum.TaskDraft)
                                        {
                                            // The third argument is true for every duplicated
                                            // task; copyAttachment comes from the caller.
                                            Doc duplicatedSubDoc = SelraNia.Common.Config.GlobalSettings.Logic.TaskLogic.DuplicateTask(doc.EntityID, copyAttachment, true);
                                            // The principal's CopyFromParent setting is passed to
                                            // AddToParent for every link made here.
                                            AddToParent(parentDocID, duplicatedSubDoc.EntityID, false, PrincipalCache.GetPrincipal(session.AccountID).CopyFromParent);
                                        }
                                        else if (copyOpenTasks && (doc.Status == StatusEnum.InProgress || doc.Status == StatusEnum.Open || doc.Status == StatusEnum.PendingApproval))
                                        {
                                             AddToParent(parentDocID, doc.EntityID, false, PrincipalCache.GetPrincipal(session.AccountID).CopyFromParent);
                                        }
                                        break;
                                    case DocTypeEnum.Memo:

                                        if (copyDraftDecision && doc.Status == StatusEnum.DecisionDraft)
                                        {
                                            Doc duplicatedSubDoc = SelraNia.Common.Config.GlobalSettings.Logic.DecisionLogic.DuplicateDecision(doc.EntityID, copyAttachment);
                                            AddToParent(parentDocID, duplicatedSubDoc.EntityID, false, PrincipalCache.GetPrincipal(session.AccountID).CopyFromParent);
                                        }
                                        else if (copyPublishDecision && doc.Status == StatusEnum.Published)
                                        {
                                            AddToParent(parentDocID, doc.EntityID, false, PrincipalCache.GetPrincipal(session.AccountID).CopyFromParent);
                                        }
                                        break;
                                }

                            }
                        }
                    }

                    // Raised only after all selected sub-items are duplicated or linked.
                    if (OnAfterDuplicateMeeting != null)
                    {
                        OnAfterDuplicateMeeting(this, new AfterDuplicateMeetingEventArgs(duplicatedMeeting));
                    }

                    RaiseEntityInserted(duplicatedMeeting);

                    return duplicatedMeeting;
                }
                catch (LogicException loex)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    Log.GetLog().Error("DuplicateMeeting failed\n\tmeetingID: " + parentDocID, ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Handles each ID independently. A missing meeting or one without Submitter or FromUser
        /// rights adds a message. A draft owned by the caller is deleted outright together with its
        /// draft sub-items. Every other meeting is moved to the recycle folder. The collected
        /// messages are thrown only after every valid meeting was processed.
        /// </summary>
        public virtual List<Doc> DeleteMeeting(long[] meetingIDs)
        {
            var session = CommonSessionInfo.GetThreadSession();
            using (Log.GetLog().AddWrapperText(session.ToString()))
            {
                try
                {
                    if (OnBeforeDeleteMeeting != null)
                    {
                        BeforeDeleteMeetingEventArgs args = new BeforeDeleteMeetingEventArgs(meetingIDs);

                        OnBeforeDeleteMeeting(this, args);

                        // A cancelling handler stops the whole batch before any meeting is read.
                        if (args.Cancel)
                        {
                            throw new LogicException("Request cancelled by business logic: " + args.Message,
                                                    ServerErrorCodes.LogicCanceled);
                        }
                    }
                    // Snapshot taken before any change, so each meeting's old status can be
                    // compared with its state afterwards.
                    var docBeforeChange = DocCache.GetDocs(meetingIDs);
                    docBeforeChange.ForEach(x => x.ParentDocs.TrimExcess());
                    Meeting meeting = null;
                    string wrongMeetingIDs = "";
                    for (int i = 0; i < meetingIDs.Length; ++i)
                    {
                        meeting = (Meeting)DocCache.GetDoc(meetingIDs[i], true);

                        // Missing meetings do not stop the loop; their message is added and the
                        // next ID is handled.
                        if (meeting == null)
                        {
                            wrongMeetingIDs += string.Format(Shared.Resources.Messages.Errors.MeetingNotExist, meetingIDs[i]);
                        }
                        else if (!meeting.HasRight(session.AccountID, DocRightsEnum.Submitter) &&
                            !meeting.HasRight(session.AccountID, DocRightsEnum.FromUser))
                        {
                            wrongMeetingIDs += string.Format(Shared.Resources.Messages.Errors.ErrorDocNoPermissionUpdate, meetingIDs[i]);
                        }
                        else if (meeting.Status == StatusEnum.Draft && meeting.IsOwner)
                        {
                            EntityIDDataSet entityIDDataSet = GetSubDocs(meetingIDs[i]);

                            if (entityIDDataSet.IDS.Rows.Count != 0)
                            {
                                for (int j = 0; j < entityIDDataSet.IDS.Rows.Count; ++j)
                                {
                                    long docID = (long)entityIDDataSet.IDS.Rows[j]["EntityID"];

                                    Doc doc = DocCache.GetDoc(docID, true);

                                    // Deletes tasks the caller owns that are in TaskDraft, and
                                    // decisions in DecisionDraft whether or not the caller owns
                                    // them; other sub-items are left alone.
                                    if ((doc.IsOwner && (doc.DocType == DocTypeEnum.ActionItem) && (doc.Status == StatusEnum.TaskDraft)) ||
                                        (doc.DocType == DocTypeEnum.Memo && doc.Status == StatusEnum.DecisionDraft))
                                    {
                                        DocCommands.DeleteDraftDocByCreator(docID, session.AccountID);
                                    }
                                }

                            }
                            // The meeting itself is deleted after its draft sub-items.
                            DocCommands.DeleteDraftDocByCreator(meeting.EntityID, session.AccountID);

                            RaiseEntityDeleted(meeting);
                        }
                        else
                        {
                            // A published meeting, or a draft the caller does not own, goes to the
                            // recycle folder instead.
                            MeetingCommands.MoveToRecycleFolder(meeting.EntityID, session.AccountID);
                        }
                    }

                    // Reloaded after all deletions, so the status comparison below sees the new
                    // state.
                    var docAfterChange = DocCache.GetDocs(meetingIDs, true);

                    // Handle Email
                    var distributionCollection = ConnectionContext.GetDistributionCollection();
                    foreach (var doc in docBeforeChange)
                    {
                        var currDoc = docAfterChange.Find(x => x.EntityID == doc.EntityID);
                        // Only meetings whose status changed add a parent activity and notify
                        // their parents; a meeting deleted outright is no longer found after the
                        // change and is skipped.
                        if (currDoc != null && (currDoc.Status != doc.Status))
                        {
                            StandAloneLogic.AddParentActivity(doc);
                            StandAloneLogic.DistributeParents(distributionCollection, doc);
                        }

                    }
                    if (OnAfterDeleteMeeting != null)
                    {
                        OnAfterDeleteMeeting(this, new AfterDeleteMeetingEventArgs(docAfterChange));
                    }

                    // Raised for each meeting still found in DocCache, including those just moved
                    // to the recycle folder.
                    for (int i = 0; i < meetingIDs.Length; ++i)
                    {
                        meeting = (Meeting)DocCache.GetDoc(meetingIDs[i]);

                        if (meeting != null)
                        {
                            RaiseEntityUpdated(meeting);
                        }
                    }
                    // Thrown last, after the valid meetings were already handled and their events
                    // raised, so a partly successful batch still ends with this error.
                    if (!wrongMeetingIDs.Equals(""))
                    {
                        throw new LogicException(string.Format(Shared.Resources.Messages.Errors.MeetingCannotDelete,
                                                             wrongMeetingIDs),
                                                 ServerErrorCodes.NoPermission);
                    }

                    return docAfterChange;
                }
                catch (LogicException loex)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    Log.GetLog().Error("DeleteMeeting failed", ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// The SetMeetingDetails overloads differ only in defaults: no custom fields unless given,
        /// description changes tracked, and activities added.
        /// </summary>
        public virtual Doc SetMeetingDetails(long meetingID, MeetingDetails meetingDetails)
        {
            return SetMeetingDetails(meetingID, meetingDetails, null, true, true);
        }

        public virtual Doc SetMeetingDetails(long meetingID, MeetingDetails meetingDetails, bool addActivityOnDescriptionChange)
        {
            return SetMeetingDetails(meetingID, meetingDetails, null, addActivityOnDescriptionChange, true);
        }

        public virtual Doc SetMeetingDetails(long meetingID, MeetingDetails meetingDetails, CustomFieldStruct[] customFields)
        {
            return SetMeetingDetails(meetingID, meetingDetails, customFields, true, true);
        }

        /// <summary>
        /// Applies only the fields flagged in DetailMask. Folder, template and parent cannot
        /// change. It collects activity text and tracked changes, updates the meeting, diffs the
        /// three user lists, stores custom fields, then touches timestamps and sends notifications.
        /// touchOriginalDoc is set when the subject, start date, participants, CC recipients or any
        /// custom field changed.
        /// </summary>
        public virtual Doc SetMeetingDetails(long meetingID, MeetingDetails meetingDetails, CustomFieldStruct[] customFields, bool addActivityOnDescriptionChange, bool addActivity = true)
        {
            var session = CommonSessionInfo.GetThreadSession();
            using (Log.GetLog().AddWrapperText(session.ToString()))
            {
                try
                {
                    if (OnBeforeUpdateMeeting != null)
                    {
                        BeforeUpdateMeetingEventArgs args = new BeforeUpdateMeetingEventArgs(
                            meetingID, meetingDetails);

                        OnBeforeUpdateMeeting(this, args);

                        // Cancellation happens before the meeting is loaded and before any check.
                        if (args.Cancel)
                        {
                            throw new LogicException(
                                string.Format(SelraNia.Shared.Resources.Messages.Errors.ErrorCancelByLogic, args.Message),
                                ServerErrorCodes.LogicCanceled);
                        }
                    }

                    // Set by the steps below when a change should refresh the detail timestamp;
                    // the refresh runs after all writes.
                    bool touchOriginalDoc = false;
                    // Set from the read-only system field step; when true, the Docs timestamp is
                    // refreshed as well.
                    bool updatedDocsTStamp = false;

                    // The pre-update snapshot: its values are the old side of every comparison and
                    // of every user-list diff below.
                    Meeting oldMeeting = (Meeting)GetValidEntity(meetingID);
                    oldMeeting.ParentDocs.TrimExcess();
                    // Names of the system fields whose changes are recorded as tracked changes for
                    // this template.
                    var trackFields = GetTrackedSystemFieldsSet(session.AccountID, oldMeeting.CustomTemplateID);

                    var trackChanges = new List<ABTrackChange>();

                    // These three mask bits are refused outright, even when the value would not
                    // change.
                    if ((int)(meetingDetails.DetailMask & FormDetailsMask.FolderID) != 0)
                        throw new LogicException(Shared.Resources.Messages.Errors.ErrorMeetingNotChangeFolder, ServerErrorCodes.InvalidOperation);

                    if ((int)(meetingDetails.DetailMask & FormDetailsMask.TemplateID) != 0)
                        throw new LogicException(Shared.Resources.Messages.Errors.ErrorMeetingNotChangeTemplate, ServerErrorCodes.InvalidTemplateID);

                    if ((int)(meetingDetails.DetailMask & FormDetailsMask.ParentID) != 0)
                        throw new LogicException(Shared.Resources.Messages.Errors.ErrorMeetingNotChangeParent, ServerErrorCodes.InvalidOperation);

                    // An empty string means the update is allowed; otherwise the returned message
                    // is put into the error.
                    string reason = GeneralCheckForUpdate(oldMeeting, meetingDetails, session.AccountID);

                    if (!reason.Equals(""))
                    {
                        throw new LogicException(
                            string.Format(Shared.Resources.Messages.Errors.ErrorMeetingCannotUpdate, reason),
                            ServerErrorCodes.CannotUpdate);
                    }

                    //convert clienttype to enum:
                    meetingDetails.Validate();

                    // Each group holds an activity tag and the old and new text; an empty tag
                    // means that field did not change. The whole set is passed by position to
                    // CreateParamsXML.
                    string subject = "";
                    string oldSubject = "";
                    string newSubject = "";
                    string dateEndPast = "";
                    string oldDateEnd = "";
                    string newDateEnd = "";
                    string dateStartPast = "";
                    string oldDateStart = "";
                    string newDateStart = "";
                    string meetingRolePast = "";
                    string nOfUsersPast = "";
                    string usersPast = "";
                    string agendaPast = "";
                    string oldAgenda = "";
                    string newAgenda = "";
                    string scratchpadPast = "";
                    string oldScratchpad = "";
                    string newScratchpad = "";
                    string referencePast = "";
                    string oldReference = "";
                    string newReference = "";
                    string minutedPast = "";
                    long oldMinutedByUser = 0;
                    long newMinutedByUser = 0;
                    string delegatePrivacyPast = "";
                    DelegatePrivacyFlags oldDelegatePrivacyVal = DelegatePrivacyFlags.None;
                    DelegatePrivacyFlags newDelegatePrivacyVal = DelegatePrivacyFlags.None;

                    // The subject is compared only when its mask bit is set; an unflagged subject
                    // is ignored even if it differs.
                    if ((((int)FormDetailsMask.Subject) & (int)meetingDetails.DetailMask) != 0)
                    {
                        if (!oldMeeting.Subject.Equals(meetingDetails.Subject))
                        {
                            subject = "SUBJECT";
                            oldSubject = oldMeeting.Subject;
                            newSubject = meetingDetails.Subject;
                            touchOriginalDoc = true;

                            // A tracked change is added only when the template tracks Subject;
                            // FieldID is -1 for system fields.
                            if (trackFields.Contains("Subject"))
                                trackChanges.Add(new ABTrackChange
                                {
                                    Date = DateTime.Now,
                                    DelegateID = session.AccountID,
                                    DocID = meetingID,
                                    FieldID = -1, // Can't get
                                    FieldName = "Subject",
                                    prevValue = oldSubject,
                                    PrincipalID = session.UserID,
                                    ReasonFieldID = "",
                                    TransactionID = ConnectionContext.Current.TransactionID,
                                    Value = newSubject,
                                });
                        }
                    }

                    if ((((int)FormDetailsMask.DateEnd) & (int)meetingDetails.DetailMask) != 0)
                    {
                        // Only the date part is compared, so moving the end from 10:00 to 15:00 on
                        // the same day records no activity.
                        if (oldMeeting.EndDate.Date != meetingDetails.DateEnd.Date)
                        {
                            dateEndPast = "DATE_END";
                            oldDateEnd = Activity.DateToString(oldMeeting.EndDate, true);
                            newDateEnd = Activity.DateToString(meetingDetails.DateEnd, true);
                        }
                    }

                    if ((((int)FormDetailsMask.DateStart) & (int)meetingDetails.DetailMask) != 0)
                    {
                        // Same date-only comparison as for the end date; a start moved within the
                        // same day adds neither activity text nor a tracked change.
                        if (oldMeeting.StartDate.Date != meetingDetails.DateStart.Date)
                        {
                            dateStartPast = "DATE_START";
                            oldDateStart = Activity.DateToString(oldMeeting.StartDate, true);
                            newDateStart = Activity.DateToString(meetingDetails.DateStart, true);


                            var fromDate = oldDateStart;
                            var toDate = newDateStart;

                            // The activity text keeps what DateToString returns, while the tracked
                            // change stores the same text with every "D#" removed.
                            if (!String.IsNullOrEmpty(oldDateStart))
                                fromDate = oldDateStart.Replace("D#", "");

                            if (!String.IsNullOrEmpty(newDateStart))
                                toDate = newDateStart.Replace("D#", "");

                            touchOriginalDoc = true;

                            if (trackFields.Contains("StartDate"))
                                trackChanges.Add(new ABTrackChange
                                {
                                    Date = DateTime.Now,
                                    DelegateID = session.AccountID,
                                    DocID = meetingID,
                                    FieldID = -1, // Can't get
                                    FieldName = "StartDate",
                                    prevValue = fromDate,
                                    PrincipalID = session.UserID,
                                    ReasonFieldID = "",
                                    TransactionID = ConnectionContext.Current.TransactionID,
                                    Value = toDate,
                                });
                        }
                    }

                    // Description changes are tracked only when the mask flags them, the text
                    // really differs, and the caller asked for activities on description changes;
                    // no activity text is built for them.
                    if ((((int)FormDetailsMask.DescriptionText) & (int)meetingDetails.DetailMask) != 0
                        && !Validation.IsEqual(oldMeeting.DescriptionText, meetingDetails.DescriptionText)
                        && addActivityOnDescriptionChange)
                    {
                        if (trackFields.Contains("Description"))
                            trackChanges.Add(new ABTrackChange
                            {
                                Date = DateTime.Now,
                                DelegateID = session.AccountID,
                                DocID = meetingID,
                                FieldID = -1, // Can't get
                                FieldName = "Description",
                                prevValue = oldMeeting.DescriptionText,
                                PrincipalID = session.UserID,
                                ReasonFieldID = "",
                                TransactionID = ConnectionContext.Current.TransactionID,
                                Value = meetingDetails.DescriptionText,
                            });
                    }

                    if ((((int)FormDetailsMask.Agenda) & (int)meetingDetails.DetailMask) != 0)
                    {
                        // The agenda only adds activity text; it neither touches the document nor
                        // adds a tracked change.
                        if (!oldMeeting.Agenda.Equals(meetingDetails.Agenda))
                        {
                            agendaPast = "AGENDA";
                            oldAgenda = oldMeeting.Agenda;
                            newAgenda = meetingDetails.Agenda;
                        }
                    }

                    if ((((int)FormDetailsMask.Scratchpad) & (int)meetingDetails.DetailMask) != 0)
                    {
                        // string.Equals treats two nulls as equal, so a null scratchpad that stays
                        // null is not a change.
                        if (!string.Equals(oldMeeting.Scratchpad, meetingDetails.Scratchpad))
                        {
                            scratchpadPast = "SCRATCHPAD";
                            oldScratchpad = oldMeeting.Scratchpad;
                            newScratchpad = meetingDetails.Scratchpad;
                        }
                    }

                    if ((((int)FormDetailsMask.MinutedBy) & (int)meetingDetails.DetailMask) != 0)
                    {
                        // The minute taker is compared by user ID.
                        if (oldMeeting.MinutedBy != meetingDetails.MinutedBy)
                        {
                            minutedPast = "MINUTED_BY";
                            oldMinutedByUser = oldMeeting.MinutedBy;
                            newMinutedByUser = meetingDetails.MinutedBy;
                        }
                    }

                    string paramsXML = "";
                    // Activity XML is built only when at least one tag is set; otherwise
                    // UpdateMeeting receives an empty string.
                    if (!subject.Equals("") || !dateEndPast.Equals("") || !dateStartPast.Equals("") || !meetingRolePast.Equals("") ||
                        !agendaPast.Equals("") || !scratchpadPast.Equals("") || !referencePast.Equals("") || !minutedPast.Equals("") || !delegatePrivacyPast.Equals(""))
                    {
                        paramsXML = Activity.CreateParamsXML(session.AccountID, ActivityTypeEnum.UpdatedDetails,
                            subject, oldSubject, newSubject, dateEndPast, oldDateEnd, newDateEnd, dateStartPast, oldDateStart, newDateStart,
                            meetingRolePast, nOfUsersPast, usersPast,
                            agendaPast, oldAgenda, newAgenda, scratchpadPast, oldScratchpad, newScratchpad,
                            referencePast, oldReference, newReference,
                            minutedPast, oldMinutedByUser, newMinutedByUser,
                            delegatePrivacyPast, oldDelegatePrivacyVal, newDelegatePrivacyVal);
                    }

                    long HistoryIDConst = 0;
                    // Writes the scalar fields; the user lists and custom fields are handled
                    // separately below.
                    MeetingCommands.UpdateMeeting(session.AccountID, meetingDetails, oldMeeting, session.UserID, paramsXML, out HistoryIDConst, addActivity);

                    // Read from the pre-update snapshot and used as the old side of each user
                    // diff.
                    long[] participant = oldMeeting.DocUsers(DocRightsEnum.Owner);
                    long[] absent = oldMeeting.DocUsers(DocRightsEnum.Absent);
                    long[] ccRecipients = oldMeeting.DocUsers(DocRightsEnum.FromUser);

                    // The participant list is replaced only when its mask bit is set.
                    if ((((int)FormDetailsMask.ParticipentRecipients) & (int)meetingDetails.DetailMask) != 0)
                    {
                        CheckSubDomain(session.AccountID, meetingDetails.ParticipentRecipients);
                        // A participant list given in the mask may not be empty.
                        if (meetingDetails.ParticipentRecipients.Length == 0)
                        {
                            throw new LogicException(
                                           Shared.Resources.Messages.Errors.ErrorTaskNoRecipients,
                                ServerErrorCodes.MissingParameter);
                        }

                        // Adds and removes only the difference between the new and the old list;
                        // see SetMeetingRecipients.
                        SetMeetingRecipients(meetingID, meetingDetails.ParticipentRecipients, participant,
                                             DocRightsEnum.Owner, addActivity);

                        touchOriginalDoc = true;
                    }

                    if ((((int)FormDetailsMask.AbsentRecipients) & (int)meetingDetails.DetailMask) != 0)
                    {
                        // Absentees are diffed the same way, with no sub-domain check and no
                        // timestamp touch.
                        SetMeetingRecipients(meetingID, meetingDetails.AbsentRecipients, absent,
                            DocRightsEnum.Absent, addActivity);
                    }

                    if ((((int)FormDetailsMask.CcRecipients) & (int)meetingDetails.DetailMask) != 0)
                    {
                        CheckSubDomain(session.AccountID, meetingDetails.CcRecipients);
                        SetMeetingRecipients(meetingID, meetingDetails.CcRecipients, ccRecipients,
                                    DocRightsEnum.FromUser, addActivity);

                        touchOriginalDoc = true;
                    }

                    // Refreshes the read-only system fields into customFields (passed by ref) from
                    // the new user lists and the old meeting.
                    if (oldMeeting.CustomTemplateID != 0 && customFields != null)
                    {
                        updatedDocsTStamp = GetUpdateReadOnlySystemCustomFields(meetingID, ref customFields, oldMeeting.CustomTemplateID, meetingDetails.FromUser, meetingDetails.ParticipentRecipients, meetingDetails.CcRecipients, oldMeeting);
                    }

                    if (oldMeeting.CustomTemplateID != 0 && customFields != null &&
                        customFields.Length > 0)
                    {
                         // Process managers of the template pass their account ID to
                         // SetCustomFieldValues; everyone else passes 0.
                         bool isProcessManager = session.AccountID == 1 || DashboardModal.Modal.IsProcessManager(session.AccountID, oldMeeting.CustomTemplateID);

                        SetCustomFieldValues(
                            meetingID,
                            customFields,
                            false,
                            addActivity,
                            true,
                            isProcessManager ? session.AccountID : 0);

                        // Recipient-based custom fields are refreshed only when the participants
                        // were part of this update.
                        if ((((int)FormDetailsMask.ParticipentRecipients) & (int)meetingDetails.DetailMask) != 0)
                        {
                            AddRecipientsCustomFields(TemplateCache.GetTemplate(oldMeeting.CustomTemplateID), oldMeeting.EntityID, meetingDetails.ParticipentRecipients);
                        }

                        // Any custom field not marked Unchanged counts as a change of the
                        // document.
                        for (int i = 0; i < customFields.Length; ++i)
                        {
                            if (!customFields[i].Unchanged)
                            {
                                touchOriginalDoc = true;
                            }
                        }
                    }

                    // Tracked changes are saved in one call after all writes; none is saved when
                    // the list is empty.
                    if (trackChanges != null && trackChanges.Count > 0)
                        UpdateTrackedChanges(trackChanges);

                    // Timestamps are refreshed after every write so they reflect the final state.
                    if (touchOriginalDoc)
                    {
                        DocCommands.UpdateDetailsTimestamp(meetingID);
                    }

                    if (updatedDocsTStamp)
                    {
                        DocCommands.UpdateDocsTStamp(meetingID.ToString());
                    }

                    // Reloaded after all writes, so the status comparison and the events use the
                    // stored state.
                    Meeting updatedMeeting = (Meeting)DocCache.GetDoc(meetingID, true);

                    // With addActivity false there is no distribution, no parent notification and
                    // no rule-based email.
                    if (addActivity)
                    {
                        DistributionCollection distributionList = ConnectionContext.GetDistributionCollection();

                        // The old status goes with the DocUpdated entry, so the distribution can
                        // tell what the status was before.
                        distributionList.Add(meetingID, DistributionEventTypeEnum.DocUpdated, oldMeeting.Status);
                        // A status change also adds an activity to the parents and notifies them,
                        // based on the old snapshot.
                        if (updatedMeeting.Status != oldMeeting.Status)
                        {
                            StandAloneLogic.AddParentActivity(oldMeeting);
                            StandAloneLogic.DistributeParents(distributionList, oldMeeting);
                        }
                        // Rule-based email notifications apply only to meetings that have a
                        // template.
                        if (updatedMeeting.CustomTemplateID > 0)
                        {
                            SendEmailNotificationRules(updatedMeeting, oldMeeting, session.AccountID);
                        }
                    }

                    if (OnAfterUpdateMeeting != null)
                    {
                        OnAfterUpdateMeeting(this, new AfterUpdateMeetingEventArgs(updatedMeeting));
                    }

                    RaiseEntityUpdated(updatedMeeting);

                    return updatedMeeting;
                }
                catch (LogicException loex)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    Log.GetLog().Error("UpdateMeeting failed\n\tdetails: " + meetingDetails, ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Does general check to see if the user can update some property of the Meeting
        /// </summary>
        /// <param name="oldMeeting">The old meeting object</param>
        /// <param name="meetingDetails"></param>
        /// <param name="accountID">The account that is about to do the update</param>
        /// <returns></returns>
        protected virtual string GeneralCheckForUpdate(Meeting oldMeeting, MeetingDetails meetingDetails, long accountID)
        {
            // Returns the first failing rule's message, or an empty string when all pass. A draft
            // may only be changed by its owner; a flagged subject may not be empty. The end may
            // not precede the start, whichever of the two dates is flagged: with only DateEnd set
            // to 9 May and a stored start of 10 May, the check fails.
            if (!oldMeeting.IsOwner && oldMeeting.Status == StatusEnum.Draft)
            {
                return Shared.Resources.Messages.Errors.ErrorDocNoPermissionUpdate;
            }

            // Equals("") fails only for an exactly empty subject; spaces pass this check.
            if ((meetingDetails.DetailMask & FormDetailsMask.Subject) != 0 &&
                meetingDetails.Subject.Equals(""))
            {
                return Shared.Resources.Messages.Errors.MeetingEmptySubject;
            }

            // Both dates flagged: they are compared with each other.
            if ((meetingDetails.DetailMask & FormDetailsMask.DateStart) != 0 &&
                (meetingDetails.DetailMask & FormDetailsMask.DateEnd) != 0 &&
                meetingDetails.DateStart > meetingDetails.DateEnd)
            {
                return Shared.Resources.Messages.Errors.ErrorDocDateEndBeforeStart;
            }

            // Only the end flagged: it is compared with the stored start.
            if ((meetingDetails.DetailMask & FormDetailsMask.DateStart) == 0 &&
                (meetingDetails.DetailMask & FormDetailsMask.DateEnd) != 0 &&
                oldMeeting.StartDate > meetingDetails.DateEnd)
            {
                return Shared.Resources.Messages.Errors.ErrorDocDateEndBeforeStart;
            }

            // Only the start flagged: it is compared with the stored end.
            if ((meetingDetails.DetailMask & FormDetailsMask.DateStart) != 0 &&
                (meetingDetails.DetailMask & FormDetailsMask.DateEnd) == 0 &&
                meetingDetails.DateStart > oldMeeting.EndDate)
            {

                return Shared.Resources.Messages.Errors.ErrorDocDateEndBeforeStart;
            }

            return "";
        }

        /// <summary>
        /// Updates all the recipients of the meeting not the OwnerID and AbsentID
        /// </summary>
        /// <param name="meetingID"></param>
        /// <param name="newRecip"></param>
        /// <param name="oldRecip"></param>
        /// <param name="role"></param>
        /// <param name="addActivity">True if Activity log will be added, otherwise false.</param>
        protected virtual void SetMeetingRecipients(long meetingID, long[] newRecip, long[] oldRecip,
            DocRightsEnum role, bool addActivity = true)
        {
            // Diffs old and new lists: old {1,2,3} and new {2,4} give toAdd {4} and toRemove
            // {1,3}. Changes go through the public virtual Add and Remove methods, so overrides in
            // subclasses apply.
            ArrayList toAdd = new ArrayList();
            ArrayList toRemove = new ArrayList();
            //get added recipients
            foreach (long rec in newRecip)
            {
                // ArrayContains runs once for each new entry, so a duplicate ID in newRecip is
                // added to toAdd twice.
                if (!UtilitiesFormat.ArrayContains(oldRecip, rec))
                {
                    toAdd.Add(rec);
                }
            }
            //get removed recipients
            foreach (long oldRecipRow in oldRecip)
            {
                if (!UtilitiesFormat.ArrayContains(newRecip, oldRecipRow))
                {
                    toRemove.Add(oldRecipRow);
                }
            }

            // Roles other than Owner, Absent and FromUser add nobody.
            if (toAdd.Count > 0)
            {
                long[] toAddLongArray = new long[toAdd.Count];
                toAdd.CopyTo(toAddLongArray);
                switch (role)
                {
                    case DocRightsEnum.Owner:
                        this.AddParticipants(meetingID, toAddLongArray, addActivity: addActivity);
                        break;
                    case DocRightsEnum.Absent:
                        this.AddAbsents(meetingID, toAddLongArray, addActivity: addActivity);
                        break;
                    case DocRightsEnum.FromUser:
                        this.AddCcRecipients(meetingID, toAddLongArray, addActivity: addActivity);
                        break;
                }
            }

            // Nothing is removed for the Delete role or for any role not listed.
            if (toRemove.Count > 0)
            {
                long[] toRemoveLongArray = new long[toRemove.Count];
                toRemove.CopyTo(toRemoveLongArray);
                switch (role)
                {
                    case DocRightsEnum.Delete:
                        //Nothing
                        break;
                    case DocRightsEnum.Owner:
                        this.RemoveParticipants(meetingID, toRemoveLongArray, addActivity: addActivity);
                        break;
                    case DocRightsEnum.Absent:
                        this.RemoveAbsents(meetingID, toRemoveLongArray, addActivity: addActivity);
                        break;
                    case DocRightsEnum.FromUser:
                        this.RemoveCcRecipients(meetingID, toRemoveLongArray, addActivity: addActivity);
                        break;
                }
            }
        }

        public virtual CDocDataSet[] DeleteMeetings(long accountID, CDocDataSet[] meetings)
        {
            // Saves the client datasets and deletes the meetings in one transaction, so a failure
            // in either step goes to the error handling below before commit.
            using (ConnectionContext context = ConnectionContext.Current)
            {
                try
                {
                    context.Open();
                    context.BeginTransaction("DeleteMeetings");

                    // The client's pending changes are stored first, so DeleteMeeting reads the
                    // updated entities.
                    UpdateDocs(meetings);

                    long[] docIDs = new long[meetings.Length];

                    for (int i = 0; i < meetings.Length; i++)
                    {
                        // Each dataset's first Docs row identifies its meeting.
                        docIDs[i] = meetings[i].Docs[0].DocID;
                    }

                    // Runs DeleteMeeting's full checks and events inside this transaction; its
                    // collected error is still thrown after the other meetings were handled.
                    var documents = DeleteMeeting(docIDs);

                    context.Commit();

                    // The returned entities are converted back to client datasets.
                    return DataUtil.ConvertToClientDocDataSet(documents);
                }
                catch (LogicException loex)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    HandleExceptionWithinContext(context, ex);
                    throw;
                }
                finally
                {
                    // Closing in finally runs on success, on a LogicException and on any other
                    // exception.
                    context.Close();
                }
            }
        }

        private Aspose.Words.Document getAsposeDocFromURI(string uri, out byte[] bytes)
        {
            // Loads a Word document from a local file path or from a web URI. Any failure, whether
            // a missing file, a web error or bad content, is logged with the URI and turned into a
            // LogicException with PermissionDenied.
            Aspose.Words.Document document = null;

            try
            {
                Uri documentUri = new Uri(uri);
                // File URIs are read from disk; every other scheme goes through WebRequest.
                if (documentUri.IsFile)
                {
                    if (!File.Exists(uri))
                        throw new Exception("File not exist");
                    bytes = File.ReadAllBytes(uri);
                }
                else
                {
                    // Pass the credentials of the currently logged in user
                    var webRequest = WebRequest.Create(uri);
                    // Sends the current process identity's default credentials with the request.
                    webRequest.UseDefaultCredentials = true;
                    var webResponse = webRequest.GetResponse();
                    using (Stream stream = webResponse.GetResponseStream())
                    {
                        byte[] data = new byte[webResponse.ContentLength];
                        using (MemoryStream outputStream = new MemoryStream())
                        {
                            int index;
                            // Copies the response in chunks of the buffer's size until Read
                            // returns 0.
                            while ((index = stream.Read(data, 0, data.Length)) > 0)
                                outputStream.Write(data, 0, index);

                            bytes = outputStream.ToArray();
                        }
                    }
                }
                // Both branches end here with the full byte array, which Aspose then parses.
                using (MemoryStream inputStream = new MemoryStream(bytes))
                {
                    document = new Aspose.Words.Document(inputStream);
                }
            }
            catch (Exception e)
            {
                Log.ServerLog.Error(
                    string.Format("Cannot read file from {0}, Exception: {1}",
                    uri, e.Message)
                );
                throw new LogicException("לא ניתן לקרוא את הקובץ מהנתיב שניתן",
                                          ServerErrorCodes.PermissionDenied);
            }
            return document;
        }

        public DocumentData GetAsposeDocFromFile(byte[] document)
        {
            DocumentData documentData = null;
            try
            {
                // Null or empty input returns null without logging.
                if (document == null || document.Length == 0)
                    return documentData;
                using (MemoryStream inputStream = new MemoryStream(document))
                {
                    Aspose.Words.Document doc = new Aspose.Words.Document(inputStream);
                    var vars = new AsposeVariablesReaderWriter(doc);
                    var vdm = new DocumentVariableManager(vars);
                    // Reads the item metadata stored in the document's variables.
                    documentData = ExtractDocumentData(vdm);
                }
            }
            catch (Exception ex)
            {
                // Any parse or read failure is logged and reported as null, so callers must check
                // for null.
                Log.GetLog().Error("Failed reading document using aspose", ex);
                documentData = null;
            }
            return documentData;
        }

        // Meetings: PublishFromWord
        public void PublishDocExternal(long accountID, string path, byte[] document, bool onlyValidate)
        {
            // Publishes a Word document by bookmark. Each item whose "AB_" bookmark is still in
            // the text and that is not marked Deleted is saved; items whose bookmark is gone are
            // left out and later detached. The main item's description becomes the whole document
            // as HTML. Non-logic errors are logged and replaced by a generic localized message.
            try
            {
                using (MemoryStream inputStream = new MemoryStream(document))
                {
                    Aspose.Words.Document doc = new Aspose.Words.Document(inputStream);

                    List<string> descriptionItemsGuid = new List<string>();

                    BookmarkCollection docBookmarkCollection = doc.Range.Bookmarks;
                    foreach (Bookmark bookmark in docBookmarkCollection)
                    {
                        if (bookmark.Name.StartsWith("AB_"))
                        {
                            // Takes the text between the first and second underscore: "AB_3f2a_9"
                            // gives "3f2a".
                            descriptionItemsGuid.Add(bookmark.Name.Split('_')[1]);
                        }
                    }

                    var vars = new AsposeVariablesReaderWriter(doc);
                    var vdm = new DocumentVariableManager(vars);
                    var documentData = ExtractDocumentData(vdm);
                    var mainItem = documentData.GetMainItem();
                    var mainDocCDoc = mainItem.Datasource;

                    // Without a main datasource there is nothing to set, and the overload below
                    // rejects the null meeting.
                    if (mainDocCDoc != null)
                    {
                        mainDocCDoc.PrimaryDoc.DescriptionHTML =
                            ConvertDocumentToHtml(doc);
                    }
                    var itemsToUpdate = new List<CDocDataSet>();

                    foreach (var item in documentData.DocumentItems)
                    {
                        // Items with a surviving bookmark, compared by ItemGuid, are the only ones
                        // passed on for update.
                        if (item.Status != DocumentItemStatus.Deleted && descriptionItemsGuid.Contains(item.ItemGuid))
                        {
                            itemsToUpdate.Add(item.Datasource);
                        }
                    }

                    // saveAsDraft is false and the action is ClickedPublish; with onlyValidate
                    // true the overload checks everything without writing.
                    PublishDocExternal(accountID, mainDocCDoc, itemsToUpdate.ToArray(), false,
                      path, document, DocSendActionEnum.ClickedPublish, onlyValidate);


                }

            }
            catch (LogicException loex)
            {
                Log.GetLog().Error("Error in PublishDocExternal ", loex);
                throw;
            }
            catch (Exception ex)
            {
                Log.GetLog().Error("Error in PublishDocExternal ", ex);
                throw new Exception("ארעה שגיאה במהלך ביצוע הפעולה, אנא פנה ללוג למידע נוסף.", ex);
            }
        }

        /// <summary>
        /// Replaces the bookmarks in the document with the relevant values and publishes the document based on these values
        /// </summary>
        /// <param name="document">The document to load and publish</param>
        /// <param name="values">Dictionary containing bookmarks as keys and their corresponding values</param>
        /// <returns>The assembled data set representing the published document</returns>
        public CDocDataSet PublishDocExternal(byte[] document, Dictionary<string, string> values)
        {
            // Publishes a stored document from a caller-supplied copy. Optional "from" and "to"
            // values name the sender and the recipients. Every current child's Reference is passed
            // along, so no child is detached. The document must already exist in the system.
            try
            {
                using (MemoryStream inputStream = new MemoryStream(document))
                {
                    Aspose.Words.Document doc = new Aspose.Words.Document(inputStream);

                    var vars = new AsposeVariablesReaderWriter(doc);
                    var vdm = new DocumentVariableManager(vars);
                    var documentData = ExtractDocumentData(vdm);
                    var mainDocCDoc = documentData.GetMainItem().Datasource;

                    // The main item's DocID must point at an existing document; a new document is
                    // rejected.
                    Doc existingDocument = DocCache.GetDoc(documentData.GetMainItem().Datasource.PrimaryDoc.DocID, true);

                    if (existingDocument == null)
                        throw new LogicException("The specified document does not exist in the system", ServerErrorCodes.PermissionDenied);

                    List<string> guids = new List<string>();
                    foreach (Doc childDoc in existingDocument.ChildDocs)
                    {
                        // References are collected once each.
                        if (!guids.Contains(childDoc.Reference))
                            guids.Add(childDoc.Reference);
                    }

                    // Without a "from" value, the stored document's sender keeps publishing it.
                    long accountID = existingDocument.From;
                    if (values.ContainsKey("from"))
                    {
                        accountID = PrincipalLogic.GetAccountIDByName(values["from"]);
                        CDocHelper.SetFromUser(mainDocCDoc, accountID);
                    }

                    if (values.ContainsKey("to"))
                    {
                        var to = values["to"];
                        // Names are split on commas and empty parts dropped: "a,,b" gives two
                        // names.
                        string[] toArr = string.IsNullOrEmpty(to) ? new string[0] : to.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                        foreach (string toUser in toArr)
                        {
                            long toAccountID = PrincipalLogic.GetAccountIDByName(toUser);
                            // Each named user is added as a To user of the main dataset.
                            CDocHelper.SetAsToUser(mainDocCDoc, toAccountID);
                        }
                    }

                    var userToSend = string.Empty;
                    // The empty file name and the flag are passed as they are; the action is
                    // ClickedPublish.
                    return PublishDocument(
                        accountID,
                        mainDocCDoc,
                        guids,
                        userToSend,
                        userToSend == null,
                        document,
                        DocSendActionEnum.ClickedPublish);
                }
            }
            catch (LogicException loex)
            {
                Log.GetLog().Error("Error in PublishDocExternal ", loex);
                throw;
            }
            catch (Exception ex)
            {
                Log.GetLog().Error("Error in PublishDocExternal ", ex);
                throw new Exception("ארעה שגיאה במהלך ביצוע הפעולה, אנא פנה ללוג למידע נוסף.", ex);
            }
        }

        private string ConvertDocumentToHtml(Aspose.Words.Document doc)
        {
            // Saves as HTML in code page 1255 with images inlined as base64, and decodes with the
            // same code page.
            string htmlStr = string.Empty;
            using (MemoryStream stm = new MemoryStream())
            {
                HtmlSaveOptions options2 =
                    new HtmlSaveOptions(SaveFormat.Html);

                // Each image stream is a throwaway MemoryStream that Aspose closes after use, so
                // no image files are written next to the HTML.
                options2.ImageSavingCallback = new HandleImageSaving();

                options2.Encoding = Encoding.GetEncoding(1255);

                options2.ExportImagesAsBase64 = true;

                doc.Save(stm, options2);

                // GetBuffer can be longer than the data, so only Length bytes are decoded.
                htmlStr = Encoding.GetEncoding(1255).GetString(stm.GetBuffer(), 0, (int)stm.Length);
            }
            // Drops every character before the first '<', such as a leading marker written by the
            // encoder.
            while (htmlStr[0] != '<')
                htmlStr = htmlStr.Substring(1);
            return htmlStr;
        }

        /// <summary>
        /// Validates every dataset, then, inside one transaction, fills in a subject, an owner and
        /// a submitter. It also drops embedded attachments, resolves existing IDs by Reference and
        /// cleans the text. After the permission and template checks, each task is created,
        /// published or updated, then the meeting is published through PublishDocument. Only the
        /// HasPermission path commits.
        /// </summary>
        public void PublishDocExternal(long accountID, CDocDataSet meetingDoc,
            CDocDataSet[] itemsToUpdate, bool saveAsDraft,
            string fullFileName, byte[] bytes, DocSendActionEnum docSendType, bool onlyValidate)
        {
            if (meetingDoc == null)
            {
                throw new Exception("No Meeting was defined and was set to null");
            }
            if (meetingDoc.Docs.Rows.Count == 0)
            {
                throw new Exception("No Meeting was defined. meeting.Docs.Rows.Count == 0");
            }

            // A null item array is treated as empty.
            if (itemsToUpdate == null)
                itemsToUpdate = new CDocDataSet[0];

            // Every item must carry at least one Docs row; the check runs before the connection
            // opens.
            foreach (var item in itemsToUpdate)
            {
                if (item.Docs.Rows.Count == 0)
                {
                    throw new Exception("No SubDoc dataset was defined in one of the subdocuments");
                }
            }

            using (ConnectionContext context = ConnectionContext.Current)
            {
                try
                {
                    // Create a new temporary collection of all updated docs
                    List<CDocDataSet> allDocsDataSetList = new List<CDocDataSet>();

                    // The meeting is added last, so every later loop handles it after its items.
                    List<CDocDataSet> docsListForUpdate = new List<CDocDataSet>();
                    docsListForUpdate.AddRange(itemsToUpdate);
                    docsListForUpdate.Add(meetingDoc);

                    List<string> descriptionLessItemsGuid = new List<string>();

                    // Once a draft task is seen, every later existing task goes through PublishDoc
                    // instead of UpdateDoc.
                    bool anyItemUnderMeetingIsDraft = false;
                    
                    // Opened only after the argument checks, so invalid input never starts a
                    // transaction.
                    context.Open();
                    context.BeginTransaction("PublishFromWord");

                    if (string.IsNullOrEmpty(meetingDoc.PrimaryDoc.Subject))
                    {
                        // An empty subject becomes the file name without its extension:
                        // "Minutes.docx" gives "Minutes".
                        string extension = System.IO.Path.GetExtension(fullFileName);
                        string filenameNoPath = System.IO.Path.GetFileName(fullFileName);
                        // Apply default subject based on the filename's name minus its extension
                        meetingDoc.PrimaryDoc.Subject =
                            filenameNoPath.Substring(0, filenameNoPath.Length - extension.Length);
                    }
                    
                    // With no owner on the meeting, the publishing account is added as owner,
                    // getting a user row first when it has none.
                    if (meetingDoc.GetUsersCountWithRight(DocRightsEnum.Owner) == 0)
                    {
                        Principal currUser = PrincipalCache.GetPrincipal(accountID);
                        if (currUser != null)
                        {
                            var user = meetingDoc.Users.FindByPrincipalID(accountID);

                            if (user == null)
                            {
                                user = meetingDoc.Users.NewUsersRow();

                                user.PrincipalID = accountID;
                                user.PrincipalName = currUser.PrincipalName;
                                user.Email = currUser.PrettyEmailAddress;

                                meetingDoc.Users.AddUsersRow(user);
                            }

                            if (meetingDoc.Rights.FindByPrincipalIDRight(accountID, (int)DocRightsEnum.Owner) == null)
                            {
                                // The right's order number is the current owner count plus one,
                                // e.g. 1 for the first owner.
                                int owners = meetingDoc.GetUsersCountWithRight(DocRightsEnum.Owner) + 1;
                                meetingDoc.Rights.AddRightsRow(user, (int)DocRightsEnum.Owner, owners, 0, DateTime.Now, Entity.NULL_DATE);
                            }
                        }
                    }

                    // A different sender is replaced by the publishing account, which also gets
                    // the Submitter right.
                    if (meetingDoc.PrimaryDoc.FromUser != accountID)
                    {
                        Principal currUser = PrincipalCache.GetPrincipal(accountID);
                        if (currUser != null)
                        {
                            var user = meetingDoc.Users.FindByPrincipalID(accountID);

                            if (user == null)
                            {
                                user = meetingDoc.Users.NewUsersRow();

                                user.PrincipalID = accountID;
                                user.PrincipalName = currUser.PrincipalName;
                                user.Email = currUser.PrettyEmailAddress;

                                meetingDoc.Users.AddUsersRow(user);
                            }

                            if (meetingDoc.Rights.FindByPrincipalIDRight(accountID, (int)DocRightsEnum.Submitter) == null)
                            {
                                int owners = meetingDoc.GetUsersCountWithRight(DocRightsEnum.Submitter) + 1;
                                meetingDoc.Rights.AddRightsRow(user, (int)DocRightsEnum.Submitter, owners, 0, DateTime.Now, Entity.NULL_DATE);
                            }

                            meetingDoc.PrimaryDoc.FromUser = accountID;
                        }
                    }

                    // Remove all embedded attachments since we will attach the actual Meeting document as attachment after publishing the Meeting
                    if (meetingDoc.IsDocument && meetingDoc.Attachments.Count > 0)
                    {
                        // Rows are collected first and removed in a second loop, because the table
                        // cannot change while it is being enumerated.
                        var attachments = new List<CDocDataSet.AttachmentsRow>();

                        foreach (CDocDataSet.AttachmentsRow attachmentRow in meetingDoc.Attachments)
                        {
                            if (attachmentRow.RowState != System.Data.DataRowState.Deleted)
                            {
                                // Only embedded-document attachments are removed; other
                                // attachments stay.
                                if (attachmentRow.AttachType == (int)AttachmentTypeEnum.EmbeddedDocument
                                    || attachmentRow.AttachType == (int)AttachmentTypeEnum.EmbeddedWithNotifications)
                                {
                                    attachments.Add(attachmentRow);
                                }
                            }
                        }

                        foreach (CDocDataSet.AttachmentsRow attachment in attachments)
                        {
                            if (attachment.RowState != System.Data.DataRowState.Deleted)
                                meetingDoc.Attachments.RemoveAttachmentsRow(attachment);
                        }
                    }

                    foreach (var item in docsListForUpdate)
                    {
                        // Fix the relevant document's DocID in case it already exists
                        EntityIDDataSet entityIDDataSet = DocIDsByReferences(new string[] { item.PrimaryDoc.Reference });
                        // An item already stored under the same Reference takes that stored ID, so
                        // it is updated rather than created again.
                        if (entityIDDataSet != null && entityIDDataSet.IDS.Count > 0)
                        {
                            item.PrimaryDoc.DocID = entityIDDataSet.IDS[0].EntityID;
                        }

                        // Remove deleted attachments which will cause an error
                        for (int i = item.Attachments.Count - 1; i >= 0; --i)
                        {
                            // A deleted row's data cannot be changed, so RejectChanges restores
                            // it, its binary data is cleared and accepted, and Delete marks it
                            // deleted again without the bytes.
                            CDocDataSet.AttachmentsRow attachmentRow = item.Attachments[i];
                            if (attachmentRow.RowState == DataRowState.Deleted)
                            {
                                try
                                {
                                    attachmentRow.RejectChanges();
                                    if (!attachmentRow.IsBinaryDataNull())
                                    {
                                        attachmentRow.SetBinaryDataNull();
                                        attachmentRow.AcceptChanges();
                                    }

                                    attachmentRow.Delete();
                                }
                                catch (Exception e)
                                {
                                    // A row that cannot be changed is logged and left as it is;
                                    // the publish continues.
                                    Log.ServerLog.Error("Publish From Word - Couldn't modify attachment row", e);
                                }
                            }
                        }
                        // Both description fields are cleaned of escaped control sequences; see
                        // stripInvalidChars.
                        item.PrimaryDoc.DescriptionHTML = stripInvalidChars(item.PrimaryDoc.DescriptionHTML);
                        item.PrimaryDoc.DescriptionText = stripInvalidChars(item.PrimaryDoc.DescriptionText);
                    }

                    // Checked by the meeting's Reference and template; see
                    // HasPermissionsToPublish.
                    var hasPermission = HasPermissionsToPublish(
                        accountID, meetingDoc.PrimaryDoc.Reference, meetingDoc.PrimaryDoc.CustomTemplateID);

                    switch (hasPermission.Permission)
                    {
                        case PublushPermissionsResult.CannotPublishWithoutTheTemplate:
                            // HasNoType means the stored document has no template, so there is no
                            // type name to show.
                            if (hasPermission.HasNoType)
                            {
                                throw new LogicException(
                                    "לא ניתן לפרסם את המסמך מכיוון שהוא פורסם בעבר ללא סוג. אנא הורד את הסוג ונסה שנית",
                                    ServerErrorCodes.PermissionDenied);
                            }
                            throw new LogicException(
                                string.Format("לא ניתן לפרסם את המסמך מכיוון שהוא פורסם בעבר עם סוג {0}. אנא הורד את הסוג ונסה שנית",
                                            hasPermission.TypeName),
                                ServerErrorCodes.PermissionDenied);
                        // The message names the stored document's sender.
                        case PublushPermissionsResult.DoesNotHavePermission:
                            throw new LogicException(
                                string.Format("רק {0} יכול לפרסם את המסמך.", hasPermission.PrublisherName),
                                ServerErrorCodes.PermissionDenied);
                        case PublushPermissionsResult.Offline:
                            throw new LogicException(Shared.Resources.Messages.Errors.PublishOffline,
                                ServerErrorCodes.PermissionDenied);

                        case PublushPermissionsResult.HasPermission:
                        default:
                            // Prevent publish if meeting is related to "Archived Actions" folder
                            if (meetingDoc != null && meetingDoc.PrimaryDoc != null &&
                                !meetingDoc.PrimaryDoc.IsFolderIDNull() && meetingDoc.PrimaryDoc.FolderID == 101)
                            {
                                // Refused even when the account has the right to publish.
                                throw new LogicException(Shared.Resources.Messages.Errors.CannotPublishArchivedActionDoc, ServerErrorCodes.PermissionDenied);
                            }

                            foreach (var item in docsListForUpdate)
                            {
                                // check permissions for saving if has custom template
                                if (item.PrimaryDoc.DocID < 0 && item.PrimaryDoc.CustomTemplateID > 0)
                                {
                                    // Only new items with a template are checked: the account must
                                    // be allowed to use the template, and the item must pass the
                                    // template's validator.
                                    TemplateLogic tmplLogic = new TemplateLogic();
                                    var templateDataSet = tmplLogic.GetClientTemplate(accountID, item.PrimaryDoc.CustomTemplateID);
                                    CTemplateDataset template = templateDataSet[0];
                                    if (!template.Template[0].CanUse)
                                        throw new LogicException(string.Format("אין לך הרשאה לסוג {0}.", template.Template[0].Name), ServerErrorCodes.PermissionDenied);

                                    // check required custom fields
                                    try
                                    {
                                        var submitter = item.PrimaryDoc.FromUser;
                                        // The validator is built for the item's sender, the item
                                        // and the template.
                                        SelraNia.Common.Validation.ValidatorFactory.GetValidator(submitter, item, template, true).Validate();
                                    }
                                    catch (SelraNia.Common.Validation.ValidationException verr)
                                    {
                                        // A ValidationException that lists no errors is swallowed
                                        // and the item passes.
                                        if (verr.ValidationErrors.Count > 0)
                                        {
                                            string errors = string.Format(verr.GetErrorsStringWithItemSubject(), item.PrimaryDoc.Subject);
                                            throw new LogicException(errors, ServerErrorCodes.PermissionDenied);
                                        }
                                    }
                                }
                            }

                            foreach (var item in itemsToUpdate)
                            {

                                try
                                {
                                    // Only tasks are saved in this loop; other item types reach
                                    // storage only through PublishDocument.
                                    if (item.PrimaryDoc.DocType != (int)DocTypeEnum.ActionItem)
                                    {
                                        continue;
                                    }
                                    if (item.IsDraft)
                                    {
                                        // A draft task is set to Open before it is saved, which
                                        // makes publishing the meeting also publish its draft
                                        // tasks.
                                        item.PrimaryDoc.Status = (int)StatusEnum.Open;
                                        anyItemUnderMeetingIsDraft = true;
                                    }
                                    // Check task has at least one participant
                                    if (GetPrivilegedUsers(item, DocRightsEnum.Owner).Length == 0)
                                    {
                                        // Every task needs at least one owner, checked after the
                                        // draft status change.
                                        throw new LogicException(Shared.Resources.Messages.Errors.ErrorTaskNoRecipients,
                                            ServerErrorCodes.MissingParameter);
                                    }

                                    // In validate-only mode the checks above still run, but
                                    // nothing is written.
                                    if (onlyValidate)
                                        continue;

                                    // Negative IDs are new tasks; positive IDs are existing tasks.
                                    if (item.PrimaryDoc.DocID < 0)
                                    {
                                        CDocDataSet docDataSet = CreateDoc(accountID, item)[0];
                                        allDocsDataSetList.Add(docDataSet);
                                    }
                                    else if (item.PrimaryDoc.DocID > 0 && anyItemUnderMeetingIsDraft)
                                    {
                                        CDocDataSet docDataSet = PublishDoc(item);
                                        allDocsDataSetList.Add(docDataSet);
                                    }
                                    else
                                    {
                                        CDocDataSet docDataSet = UpdateDoc(accountID, item);
                                        allDocsDataSetList.Add(docDataSet);
                                    }
                                    // Saved tasks are listed by Reference so PublishDocument keeps
                                    // them attached.
                                    descriptionLessItemsGuid.Add(item.PrimaryDoc.Reference);

                                }
                                catch (LogicException ex)
                                {
                                    Log.ServerLog.Debug("Publish doc external - error in publish, message: " + ex.Message, ex);
                                    // Wraps the failure with the item's subject so the user can
                                    // see which item failed.
                                    LogicException le = new LogicException(String.Format("ארעה שגיאה בעת פרסום הפריט {0}, {1}",
                                        item.PrimaryDoc.Subject, ex.Message), ServerErrorCodes.PermissionDenied);

                                    throw le;
                                }
                            }

                            // In validate-only mode nothing is published, but the transaction is
                            // still committed.
                            if (!onlyValidate)
                                PublishDocument(accountID, meetingDoc, descriptionLessItemsGuid, fullFileName, false, bytes, docSendType);

                            context.Commit();
                            break;
                    }
                }
                catch (LogicException loex)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    HandleExceptionWithinContext(context, ex);
                    throw;
                }
                finally
                {
                    context.Close();
                }
            }
        }

        private string stripInvalidChars(string text)
        {
            // Turns escaped control sequences back into characters: "a_x000d__x000a_b" becomes
            // "a\r\nb". The _x000e_ and _x00a0_ sequences are removed instead of converted. text
            // must not be null.
            text = text.Replace("_x0007_", "\a");
            text = text.Replace("_x000e_", "");
            text = text.Replace("_x000d_", "\r");
            text = text.Replace("_x000a_", "\n");
            text = text.Replace("_x000b_", "\v");
            text = text.Replace("_x00a0_", "");
            text = text.Replace("_x000c_", "\f");
            text = text.Replace("_x0009_", "\t");
            return text;
        }

        public virtual CDocDataSet[] PublishFromWord(
            long accountID,
            CDocDataSet meetingDoc,
            CDocDataSet[] subDocuments,
            bool saveAsDraft)
        {
            // Saves a meeting and its tasks and decisions from Word, mapping negative IDs to
            // stored IDs as items are created. It then rewrites the ID data cached in the
            // meeting's Notes attachment so the Word file refers to the stored IDs. The first
            // entry of the result is always the meeting.
            if (meetingDoc == null)
            {
                throw new Exception("No Meeting was defined and was set to null");
            }
            if (meetingDoc.Docs.Rows.Count == 0)
            {
                throw new Exception("No Meeting was defined. meeting.Docs.Rows.Count == 0");
            }

            // A null sub-document array is treated as empty.
            if (subDocuments == null)
                subDocuments = new CDocDataSet[0];

            foreach (var item in subDocuments)
            {
                if (item.Docs.Rows.Count == 0)
                {
                    throw new Exception("No SubDoc dataset was defined in one of the subdocuments");
                }
            }

            using (ConnectionContext context = ConnectionContext.Current)
            {
                try
                {
                    List<CDocDataSet> allDocsDataSet = new List<CDocDataSet>();

                    // Maps each placeholder negative ID to the stored ID created for it; used to
                    // fix parent links and the IDs cached in the Word attachment.
                    Dictionary<long, long> idMapping = new Dictionary<long, long>();

                    long currentID;
                    long newID = -1;

                    // A null status, or a negative ID, marks a meeting not stored yet.
                    StatusEnum? meetingStatus = meetingDoc.Docs[0].IsStatusNull() ? (StatusEnum?)null : (StatusEnum)meetingDoc.Docs[0].Status;

                    if (meetingDoc.Docs[0].DocID < 0) meetingStatus = null;

                    context.Open();
                    context.BeginTransaction("PublishFromWord");

                    #region Save Meeting
                    currentID = meetingDoc.Docs[0].DocID;
                    CDocDataSet meeting = meetingDoc;

                    // A new meeting is created first, so its stored ID is known before any
                    // sub-item is saved.
                    if (!meetingStatus.HasValue)
                    {
                        meeting = CreateDoc(accountID, meetingDoc)[0];
                        meeting.AcceptChanges();

                        newID = meeting.Docs[0].DocID;
                        idMapping.Add(currentID, newID);

                        // Update our drafts' parent field since we created the meeting now and it has an ID
                        for (int i = 0; i < subDocuments.Length; ++i)
                        {
                            // Sub-documents whose parent is the meeting's placeholder get its new
                            // ID, e.g. parent -1 becomes the stored meeting ID.
                            CDocDataSet subDoc = subDocuments[i];
                            for (int j = 0; j < subDoc.DocParents.Count; ++j)
                            {
                                long docParentID = subDoc.DocParents[j].ParentID;
                                if (docParentID == currentID && currentID < 0)
                                {
                                    if (!idMapping.ContainsKey(docParentID))
                                    {
                                        throw new Exception("One of the subdocs has a reference to the parent: " +
                                                            docParentID + " which doesn't exist");
                                    }

                                    subDoc.DocParents[j].ParentID = idMapping[docParentID];
                                }
                            }
                        }
                    }

                    // Publishes when this is not a draft save and the meeting is a draft or new.
                    // An existing meeting is updated in every other case, and a new meeting saved
                    // as draft stays as created.
                    if (!saveAsDraft && ((meetingStatus.HasValue && meetingStatus.Value == StatusEnum.Draft) || !meetingStatus.HasValue))
                    {
                        meeting = PublishDocs(accountID, new CDocDataSet[] { meeting }, false)[0];
                        meeting.AcceptChanges();
                    }
                    else if (meetingStatus.HasValue)
                    {
                        meeting = UpdateDocs(accountID, new CDocDataSet[] { meeting })[0];
                        meeting.AcceptChanges();
                    }
                    #endregion
                    allDocsDataSet.Add(meeting);

                    // In a draft save only the meeting is stored; sub-documents are returned as
                    // received.
                    if (!saveAsDraft)
                    {
                        #region Save Decisions

                        // Decisions are saved before tasks.
                        for (int i = 0; i < subDocuments.Length; ++i)
                        {
                            CDocDataSet subDoc = subDocuments[i];
                            // Saves decisions that are not revoked or deleted and that the client
                            // may edit.
                            if (subDoc.Docs[0].DocType == (int)DocTypeEnum.Memo &&
                                subDoc.Docs[0].Status != (int)StatusEnum.Revoked &&
                                subDoc.Docs[0].Status != (int)StatusEnum.Deleted &&
                                subDoc.Docs[0].CanEdit)
                            {
                                for (int j = 0; j < subDoc.DocParents.Count; ++j)
                                {
                                    long docParentID = subDoc.DocParents[j].ParentID;
                                    // Any negative parent ID must be a placeholder already created
                                    // in this call; an unknown one stops the publish.
                                    if (docParentID < 0)
                                    {
                                        if (!idMapping.ContainsKey(docParentID))
                                        {
                                            throw new Exception("One of the subdocs has a reference to the parent: " +
                                                docParentID + " which doesn't exist");
                                        }

                                        subDoc.DocParents[j].ParentID = idMapping[docParentID];
                                    }
                                }

                                currentID = subDoc.Docs[0].DocID;

                                if (currentID < 0)
                                {
                                    // create
                                    subDoc = CreateDoc(accountID, subDoc)[0];
                                    // New decisions are created, mapped, and then published.
                                    subDoc.AcceptChanges();

                                    newID = subDoc.Docs[0].DocID;
                                    idMapping.Add(currentID, newID);
                                    subDoc = PublishDocs(accountID, new CDocDataSet[] { subDoc })[0];
                                    subDoc.AcceptChanges();
                                }
                                else
                                {
                                    // update
                                    subDoc = UpdateDocs(accountID, new CDocDataSet[] { subDoc })[0];
                                    subDoc.AcceptChanges();
                                }
                                // The saved dataset replaces the client's copy, so the result list
                                // holds stored values.
                                subDocuments[i] = subDoc;
                            }
                        }
                        #endregion

                        #region Save Tasks
                        for (int i = 0; i < subDocuments.Length; ++i)
                        {
                            CDocDataSet subDoc = subDocuments[i];
                            // Saves tasks that are not closed, completed, summarized or rejected
                            // and that the client may edit.
                            if (subDoc.Docs[0].DocType == (int)DocTypeEnum.ActionItem &&
                                subDoc.Docs[0].Status != (int)StatusEnum.Closed &&
                                subDoc.Docs[0].Status != (int)StatusEnum.Completed &&
                                subDoc.Docs[0].Status != (int)StatusEnum.Summarized &&
                                subDoc.Docs[0].Status != (int)StatusEnum.Reject &&
                                subDoc.Docs[0].CanEdit)
                            {
                                for (int j = 0; j < subDoc.DocParents.Count; ++j)
                                {
                                    long docParentID = subDoc.DocParents[j].ParentID;
                                    if (docParentID < 0)
                                    {
                                        if (!idMapping.ContainsKey(docParentID))
                                        {
                                            throw new Exception("One of the subdocs has a reference to the parent: " +
                                                docParentID + " which doesn't exist");
                                        }

                                        subDoc.DocParents[j].ParentID = idMapping[docParentID];
                                    }
                                }

                                currentID = subDoc.Docs[0].DocID;

                                if (currentID < 0)
                                {
                                    // create
                                    subDoc = CreateDoc(accountID, subDoc)[0];
                                    subDoc.AcceptChanges();

                                    newID = subDoc.Docs[0].DocID;
                                    idMapping.Add(currentID, newID);
                                    // New tasks are created, mapped, and then published.
                                    subDoc = PublishDocs(accountID, new CDocDataSet[] { subDoc })[0];
                                    subDoc.AcceptChanges();
                                }
                                else
                                {
                                    // update

                                    subDoc = UpdateDocs(accountID, new CDocDataSet[] { subDoc })[0];
                                    subDoc.AcceptChanges();
                                }
                                subDocuments[i] = subDoc;
                            }
                        }
                        #endregion
                    }

                    if (!saveAsDraft)
                    {
                        allDocsDataSet.AddRange(subDocuments);
                    }

                    // Each saved document is reloaded from DocCache and converted back, so the
                    // result shows stored values; the meeting stays at index 0.
                    List<CDocDataSet> list = new List<CDocDataSet>(allDocsDataSet.Count);
                    foreach (var ds in allDocsDataSet)
                    {
                        Doc dsDoc = DocCache.GetDoc(ds.Docs[0].DocID, true);
                        CDocDataSet docDataSet = DataUtil.ConvertToClientDocDataSet(dsDoc);
                        docDataSet.AcceptChanges();
                        list.Add(docDataSet);
                    }

                    // In a draft save the unsaved sub-documents are appended as received.
                    if (saveAsDraft)
                    {
                        list.AddRange(subDocuments);
                    }

                    CDocDataSet meetingDataSet = list[0];
                    // Selects the meeting's Notes attachments; only the first one is rewritten.
                    string filter = meetingDataSet.Attachments.AttachTypeColumn.ColumnName + " = " + ((int)AttachmentTypeEnum.Notes).ToString();
                    CDocDataSet.AttachmentsRow[] attachArr = (CDocDataSet.AttachmentsRow[])meetingDataSet.Attachments.Select(filter);
                    CDocDataSet.AttachmentsRow attachRow = null;
                    if (attachArr.Length > 0)
                        attachRow = attachArr[0];
                    if (attachRow != null)
                    {
                        // The matching attachment in the client's meeting supplies the Word bytes;
                        // when none matches by ID, the row with ID -1 is used.
                        CDocDataSet.AttachmentsRow referenceAttach = meetingDoc.Attachments.FindByAttachID(attachRow.AttachID);
                        if (referenceAttach == null)
                        {
                            referenceAttach = meetingDoc.Attachments.FindByAttachID(-1);
                        }
                        // Opens the Word file's cached data and replaces the cached members, so
                        // the document's stored IDs match the saved items.
                        Microsoft.VisualStudio.Tools.Applications.Runtime.ServerDocument serverDocument = new ServerDocument(referenceAttach.BinaryData, attachRow.Name);
                        Microsoft.VisualStudio.Tools.Applications.Runtime.CachedDataHostItem cachedDataHostItem = serverDocument.CachedData.HostItems[0];
                        string cachedMember;
                        cachedMember = WordDocumentCachedMembersEnum.CacheContentDataSets.ToString();
                        StringBuilder stringBuilder = new StringBuilder();
                        StringWriter stringWriter = new StringWriter(stringBuilder);
                        XmlSerializer xmlSerializer = new XmlSerializer(typeof(List<CDocDataSet>));
                        xmlSerializer.Serialize(stringWriter, list);
                        // The whole result list is stored as XML under CacheContentDataSets.
                        cachedDataHostItem.CachedData[cachedMember].Xml = stringBuilder.ToString();

                        cachedMember = WordDocumentCachedMembersEnum.DocsOrder.ToString();

                        stringBuilder = new StringBuilder();
                        stringWriter = new StringWriter(stringBuilder);
                        // DocsOrder holds an XML string that itself holds an XML list of IDs, so
                        // it is read in two passes and written back wrapped the same way.
                        StringReader reader = new StringReader(cachedDataHostItem.CachedData[cachedMember].Xml);
                        xmlSerializer = new XmlSerializer(typeof(string));
                        string docsOrder = (string)xmlSerializer.Deserialize(reader);
                        StringReader stringReader = new StringReader(docsOrder);
                        xmlSerializer = new XmlSerializer(typeof(List<long>));
                        List<long> ids = (List<long>)xmlSerializer.Deserialize(stringReader);
                        for (int index = 0; index < ids.Count; ++index)
                        {
                            // Placeholder IDs are replaced by their stored IDs; IDs already stored
                            // stay as they are.
                            if (idMapping.ContainsKey(ids[index]))
                            {
                                ids[index] = idMapping[ids[index]];
                            }
                        }

                        xmlSerializer.Serialize(stringWriter, ids);
                        StringBuilder wrappedBuilder = new StringBuilder();
                        new XmlSerializer(typeof(string)).Serialize(new StringWriter(wrappedBuilder), stringBuilder.ToString());
                        cachedDataHostItem.CachedData[cachedMember].Xml = wrappedBuilder.ToString();

                        cachedMember = WordDocumentCachedMembersEnum.MeetingDocID.ToString();

                        stringBuilder = new StringBuilder();
                        stringWriter = new StringWriter(stringBuilder);
                        XmlSerializer xmlSerializerLong = new XmlSerializer(typeof(long));
                        // The cached meeting ID becomes the stored meeting's ID.
                        xmlSerializerLong.Serialize(stringWriter, meetingDataSet.Docs[0].DocID);
                        cachedDataHostItem.CachedData[cachedMember].Xml = stringBuilder.ToString();

                        // template functionality
                        // update catched members in (DocIdToGuidDictionary)
                        BidirectionalDictionary<string, long> tempGuidToDocId = new BidirectionalDictionary<string, long>();
                        // DocGuidsOrder and DocIDsOrder are parallel lists, each stored as a
                        // wrapped XML string; they are loaded as the keys and values of one
                        // bidirectional map.
                        cachedMember = WordDocumentCachedMembersEnum.DocGuidsOrder.ToString();
                        stringBuilder = new StringBuilder();
                        stringWriter = new StringWriter(stringBuilder);
                        reader = new StringReader(cachedDataHostItem.CachedData[cachedMember].Xml);
                        xmlSerializer = new XmlSerializer(typeof(string));
                        docsOrder = (string)xmlSerializer.Deserialize(reader);
                        stringReader = new StringReader(docsOrder);
                        xmlSerializer = new XmlSerializer(typeof(List<string>));
                        tempGuidToDocId.Keys = (List<string>)xmlSerializer.Deserialize(stringReader);
                        cachedMember = WordDocumentCachedMembersEnum.DocIDsOrder.ToString();
                        stringBuilder = new StringBuilder();
                        stringWriter = new StringWriter(stringBuilder);
                        reader = new StringReader(cachedDataHostItem.CachedData[cachedMember].Xml);
                        xmlSerializer = new XmlSerializer(typeof(string));
                        docsOrder = (string)xmlSerializer.Deserialize(reader);
                        stringReader = new StringReader(docsOrder);
                        xmlSerializer = new XmlSerializer(typeof(List<long>));
                        tempGuidToDocId.Values = (List<long>)xmlSerializer.Deserialize(stringReader);
                        foreach (long key in idMapping.Keys)
                        {
                            if (tempGuidToDocId.ContainsValue(key))
                            {
                                // Indexing with the old ID gives its GUID, and that GUID is then
                                // given the new ID: a GUID paired with -3, with -3 mapped to 812,
                                // ends up paired with 812.
                                tempGuidToDocId[tempGuidToDocId[key]] = idMapping[key];
                            }
                        }
                        // Both parallel lists are written back in the same two-level wrapped form
                        // they were read in.
                        cachedMember = WordDocumentCachedMembersEnum.DocGuidsOrder.ToString();
                        stringBuilder = new StringBuilder();
                        stringWriter = new StringWriter(stringBuilder);
                        xmlSerializer = new XmlSerializer(typeof(List<string>));
                        xmlSerializer.Serialize(stringWriter, tempGuidToDocId.Keys);
                        wrappedBuilder = new StringBuilder();
                        new XmlSerializer(typeof(string)).Serialize(new StringWriter(wrappedBuilder), stringBuilder.ToString());
                        cachedDataHostItem.CachedData[cachedMember].Xml = wrappedBuilder.ToString();
                        cachedMember = WordDocumentCachedMembersEnum.DocIDsOrder.ToString();
                        stringBuilder = new StringBuilder();
                        stringWriter = new StringWriter(stringBuilder);
                        xmlSerializer = new XmlSerializer(typeof(List<long>));
                        xmlSerializer.Serialize(stringWriter, tempGuidToDocId.Values);
                        wrappedBuilder = new StringBuilder();
                        new XmlSerializer(typeof(string)).Serialize(new StringWriter(wrappedBuilder), stringBuilder.ToString());
                        cachedDataHostItem.CachedData[cachedMember].Xml = wrappedBuilder.ToString();
                        // end of template functionality 

                        serverDocument.Save();
                        // The saved Word bytes replace the attachment data in the returned meeting
                        // dataset, not in the client's dataset.
                        attachRow.BinaryData = serverDocument.Document;
                        serverDocument.Close();
                    }

                    EntityIDDataSet entityIDDataSet = new EntityIDDataSet();
                    // One ID row for the meeting, used by the publish distribution below.
                    entityIDDataSet.IDS.AddIDSRow(meetingDataSet.Docs[0].DocID, (int)DocsEnum.IDType.PrimaryDoc);
                    // Stores the rewritten attachment.
                    meetingDataSet = UpdateDocs(accountID, new CDocDataSet[] { meetingDataSet })[0];

                    // A draft save sends only a DocUpdated entry; a publish sends the publish
                    // distribution for the meeting.
                    if (saveAsDraft)
                    {
                        ConnectionContext.GetDistributionCollection().Add(meetingDataSet.Docs[0].DocID,
                            DistributionEventTypeEnum.DocUpdated, StatusEnum.None);
                    }
                    else
                    {
                        PublishDocDistribution(entityIDDataSet);
                    }

                    Doc doc = DocCache.GetDoc(meetingDataSet.Docs[0].DocID, true);
                    meetingDataSet = DataUtil.ConvertToClientDocDataSet(doc);
                    meetingDataSet.AcceptChanges();

                    context.Commit();

                    // The final reloaded meeting replaces the earlier copy at index 0.
                    list[0] = meetingDataSet;

                    return (list.ToArray());
                }
                catch (LogicException loex)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    HandleExceptionWithinContext(context, ex);
                    throw;
                }
                finally
                {
                    context.Close();
                }
            }
        }

        #region publish from word overload

        #region common helpers

        protected virtual PublishMeetingReturnData PublishFromWord(long accountID, MeetingData meetingData, bool saveAsDraft)
        {
            // Saves a meeting and its sub-items described by MeetingData, with the meeting as the
            // first entry of Docs. Sub-items are saved when new, when the meeting is being
            // published, or when listed as dirty. Items that failed the optimistic update are
            // reported in a message instead of being thrown.
            PublishMeetingReturnData returnData = new PublishMeetingReturnData();
            using (ConnectionContext context = ConnectionContext.Current)
            {
                try
                {
                    // MeetingData, its meta-data and at least one Doc are required before the
                    // transaction opens.
                    VerifyNotNull(meetingData, "meetingData");
                    if (meetingData.MeetingMetaData == null)
                    {
                        throw new InvalidOperationException("meetingData does not contains any meta-data");
                    }
                    if (meetingData.MeetingMetaData.Docs.Count == 0)
                    {
                        throw new InvalidOperationException("There are no Docs in the meeting's meta-data");
                    }

                    CDocDataSet meetingDocData = meetingData.MeetingMetaData.Docs[0];

                    // A copy of the list without its first entry, so the meeting is not handled as
                    // a sub-item.
                    List<CDocDataSet> subDocs = new List<CDocDataSet>(meetingData.MeetingMetaData.Docs);
                    subDocs.RemoveAt(0);

                    // create a new temporary collection of all updated docs
                    List<CDocDataSet> allDocsDataSetList = new List<CDocDataSet>();

                    /// Keeps a translation dictionary between the newly created meeting's temp ID (PlaceHolder)
                    /// and their new database ID
                    Dictionary<long, long> idMapping = new Dictionary<long, long>();

                    /// keeps track of what status the meeting was without any magic fixes like ConvertStatusToUIStatus()
                    StatusEnum meetingStatus = GetDocStatus(meetingDocData);

                    context.Open();
                    context.BeginTransaction("PublishFromWord");

                    #region Save Meeting

                    // The meeting dataset is taken as returned here, and parent links of the
                    // sub-items are then remapped through idMapping.
                    meetingDocData = CreateDocByStatus(accountID, meetingDocData, idMapping);
                    UpdateParentDocIDRows(subDocs, idMapping);

                    
                    // Status 0 means a new meeting (see GetDocStatus), so it is published unless
                    // this is a draft save.
                    if (!saveAsDraft && (meetingStatus == StatusEnum.Draft || meetingStatus == 0))
                    {
                        meetingDocData = PublishDoc(meetingDocData, distribute: false);
                    }
                    else
                    {
                        meetingDocData = UpdateDoc(accountID, meetingDocData);
                    }
                    #endregion

                    allDocsDataSetList.Add(meetingDocData);

                    // create subdocs and update those which had changes
                    List<CDocDataSet> docsToCreate = new List<CDocDataSet>();
                    // A sub-item is saved when it is new, when the meeting is published now, or
                    // when DirtyDocs is null or lists its ID.
                    foreach (CDocDataSet subDoc in subDocs)
                    {
                        long docID = subDoc.Docs[0].DocID;
                        if (docID < 0 ||
                            (!saveAsDraft &&
                            (meetingStatus == StatusEnum.Draft || meetingStatus == 0)) || 
                            (meetingData.MeetingMetaData.DirtyDocs == null ||
                            meetingData.MeetingMetaData.DirtyDocs.Contains(docID)))
                        {
                            docsToCreate.Add(subDoc);
                        }
                    }

                    // Returns the items whose update failed because their stored version no longer
                    // matched; a draft save saves none.
                    EntityNameDataSet unusedDocs = CreateDocs(accountID, docsToCreate, idMapping, saveAsDraft);

                    foreach (KeyValuePair<long, long> kvp in idMapping)
                    {
                        // For each mapped placeholder still in subDocs, the entry is swapped for
                        // the saved dataset that carries the new ID, keeping its position.
                        int foundIndex = FindDocInList(subDocs, kvp.Key);
                        if (foundIndex > -1)
                        {
                            subDocs.RemoveAt(foundIndex);
                            subDocs.Insert(foundIndex, docsToCreate[FindDocInList(docsToCreate, kvp.Value)]);
                        }
                    }


                    // The meeting and the saved sub-items are re-read from storage.
                    returnData.UpdatedDocs = RefreshDocs(ref meetingDocData, subDocs, unusedDocs, docsToCreate, saveAsDraft);

                    // Rebuilt with the meeting first, so the client gets its list back in the same
                    // layout.
                    meetingData.MeetingMetaData.Docs = new List<CDocDataSet>(subDocs.Count + 1);
                    meetingData.MeetingMetaData.Docs.Add(meetingDocData);
                    meetingData.MeetingMetaData.Docs.AddRange(subDocs);
                    meetingData.MeetingMetaData.MeetingDocID = GetDocID(meetingDocData);

                    // Stores the meeting once more and sends the draft or publish distribution.
                    DistributeDoc(accountID, meetingDocData, saveAsDraft);

                    // The return data is filled after commit, from DocCache.
                    context.Commit();

                    List<long> updatedIDs = new List<long>();
                    foreach (CDocDataSet cds in returnData.UpdatedDocs)
                    {
                        updatedIDs.Add(GetDocID(cds));
                    }

                    List<Doc> docs = DocCache.GetDocs(updatedIDs.ToArray(), false);
                    
                    returnData.UpdatedDocs.Clear();
                    returnData.UpdatedDocs.AddRange(DataUtil.ConvertToClientDocDataSet(docs));

                    // A non-empty list becomes a warning message for the client instead of an
                    // error.
                    if (unusedDocs.List.Rows.Count > 0)
                    {
                        returnData.OptimisticLockingMessage = new MeetingUpdatedDocsException(unusedDocs).Message;
                    }
                }
                catch (LogicException loex)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    // A MeetingUpdatedDocsException skips HandleExceptionWithinContext, but it is
                    // still rethrown.
                    if (!(ex is MeetingUpdatedDocsException))
                    {
                        HandleExceptionWithinContext(context, ex);
                    }
                    throw ex;
                }
                finally
                {
                    // Closing in finally runs on success, on a LogicException and on any other
                    // exception.
                    context.Close();
                }
            }

            return returnData;
        }

        protected virtual PublishMeetingReturnData PublishAsLink(long accountID, PublishMeetingData publishData)
        {
            // Link 
            Dictionary<long, long> idMapping = new Dictionary<long, long>();

            List<CDocDataSet> currentDocs = publishData.ItemsToUpdate;
            // Copied before AcceptChanges, so the original row states survive for
            // AddDocumentAsParent.
            List<CDocDataSet> originalDocList = CloneDocList(currentDocs);

            AcceptChanges(currentDocs);

            // Creates only the items with an ID of 0 or less and writes the new IDs back into
            // their datasets.
            CreateDocumentItems(accountID, currentDocs, idMapping);

            AcceptChanges(currentDocs);

            AddDocumentCreatorAsAdministrator(accountID, currentDocs);
            AddDocumentAsParent(currentDocs, originalDocList);
            AddDocumentAsLinkAttachment(accountID, currentDocs, publishData.Link);

            // Stores the creator rights, parent links and link attachment added above.
            UpdateDocs(currentDocs.ToArray());

            PublishDocumentItems(currentDocs);

            // The result holds fresh datasets read back from DocCache.
            PublishMeetingReturnData returnData = new PublishMeetingReturnData(GetUpdatedCDocDataSets(currentDocs));

            return returnData;
        }

        #endregion

        #region publish as embedded helpers

        // set the value in CDocDataSet second because it depends on the 
        // embedded mechanism
        protected virtual void SetDescriptionHtml(List<CDocDataSet> docs, Aspose.Words.Document document, DocumentPublishType publishType)
        {
            // Only the meeting datasets get a description; items of other types are left as they
            // are.
            foreach (CDocDataSet doc in docs)
            {
                if (doc.PrimaryDoc.DocType == (int)DocTypeEnum.Meeting)
                {
                    SetDocumentDescriptionHtml(doc, document, publishType);
                }
            }
        }

        protected virtual void SetItemDescriptionHtml(CDocDataSet doc, Aspose.Words.Document document)
        {
            // The item's description is the part of the Word document marked by its Reference
            // bookmark, or empty when no bookmark is found.
            doc.PrimaryDoc.DescriptionHTML = GetDescriptionHtmlFromDocument(
                document,
                doc.PrimaryDoc.Reference);
        }

        protected virtual void SetDocumentDescriptionHtml(CDocDataSet doc, Aspose.Words.Document document, DocumentPublishType publishType)
        {
            // Embedded publishing stores the whole document as HTML; any other publish type stores
            // empty text.
            if (publishType == DocumentPublishType.Embedded)
            {
                doc.PrimaryDoc.DescriptionHTML = GetDocumentHtml(document);
            }
            else
            {
                // publish as link cannot communicate with the opened document, so we 
                // need to clear contents and let the server asign the correct string
                doc.PrimaryDoc.DescriptionHTML = string.Empty;
                doc.PrimaryDoc.DescriptionText = string.Empty;
            }
        }

        protected static string GetDescriptionHtmlFromDocument(Aspose.Words.Document document, string guid)
        {
            // Copies the paragraphs of the bookmark "AB" plus the GUID into a new empty document
            // and returns that document as HTML.
            Aspose.Words.Document description = new Aspose.Words.Document();

            CompositeNode docContent = description.LastSection.Body;

            Bookmark itemStart = FindBookmarkInDocument(document, guid);

            // An item with no bookmark gets an empty string, not an error.
            if (itemStart == null)
            {
                return string.Empty;
            }

            // Source formatting is kept, so the copied text looks as it did in the document.
            NodeImporter importer = new NodeImporter(document, description, ImportFormatMode.KeepSourceFormatting);
            AppendBookmarkedText(importer, itemStart, docContent);
            string descriptionHtml = GetDocumentHtml(description);
            return descriptionHtml;
        }

        protected static Bookmark FindBookmarkInDocument(Aspose.Words.Document document, string guid)
        {
            // The name is "AB" followed directly by the GUID; the first exact match is returned,
            // or null.
            string bookmarkName = string.Format("AB{0}", guid);
            foreach (Bookmark bookmark in document.Range.Bookmarks)
            {
                if (bookmark.Name == bookmarkName)
                {
                    return bookmark;
                }
            }

            return null;
        }

        protected static string GetDocumentHtml(Aspose.Words.Document document)
        {
            // Saved as HTML and decoded as UTF-8.
            using (MemoryStream stream = new MemoryStream())
            {
                document.Save(stream, SaveFormat.Html);
                string html = Encoding.UTF8.GetString(stream.ToArray());
                return html;
            }
        }

        protected static void AppendBookmarkedText(NodeImporter importer, Bookmark srcBookmark, CompositeNode dstNode)
        {
            // Both ends of the bookmark must sit in paragraphs that share one parent; other
            // layouts throw InvalidOperationException.
            Paragraph bookmarkStart = srcBookmark.BookmarkStart.ParentNode as Paragraph;
            Paragraph bookmarkEnd = srcBookmark.BookmarkEnd.ParentNode as Paragraph;

            if (bookmarkStart == null || bookmarkEnd == null)
            {
                throw new InvalidOperationException("Parent of the bookmark start or end is not a paragraph, cannot handle this scenario yet.");
            }

            if (bookmarkStart.ParentNode != bookmarkEnd.ParentNode)
            {
                throw new InvalidOperationException("Start and end paragraphs have different parents, cannot handle this scenario yet.");
            }

            // Copies whole paragraphs from the start paragraph through the end paragraph, even
            // when the bookmark covers only part of one.
            Node insertAfterNode = bookmarkEnd.NextSibling;
            for (Node node = bookmarkStart; node != insertAfterNode; node = node.NextSibling)
            {
                Node newNode = importer.ImportNode(node, true);
                dstNode.AppendChild(newNode);
            }
        }

        protected virtual void AcceptChanges(List<CDocDataSet> docs)
        {
            // Marks every row unchanged in each dataset.
            for (int i = 0; i < docs.Count; ++i)
            {
                docs[i].AcceptChanges();
            }
        }

        protected virtual List<CDocDataSet> GetUpdatedCDocDataSets(List<CDocDataSet> docs)
        {
            List<CDocDataSet> returnCDocs = new List<CDocDataSet>();

            // Get docs from cache and return then to client
            foreach (CDocDataSet cdoc in docs)
            {
                // Each dataset is replaced by a fresh copy read from DocCache by its DocID.
                returnCDocs.Add(DataUtil.ConvertToClientDocDataSet(DocCache.GetDoc(cdoc.PrimaryDoc.DocID)));
            }

            return returnCDocs;
        }

        protected virtual void CreateDocumentItems(long accountID, List<CDocDataSet> docs,
            Dictionary<long, long> idMapping)
        {
            // Items with an ID of 0 or less are created; stored items are left for UpdateDocs.
            for (int i = 0; i < docs.Count; ++i)
            {
                CDocDataSet doc = docs[i];
                if (doc.PrimaryDoc.DocID <= 0)
                {
                    Doc createdDoc = CreateDoc(accountID, doc, idMapping);
                    // The created ID, timestamp and visibility flags are written back into the
                    // client dataset.
                    UpdateNecessaryCDocDetails(doc, createdDoc);
                }
            }
        }

        protected static void UpdateNecessaryCDocDetails(CDocDataSet currentCDoc,
            Doc newDoc)
        {
            // Copies ID, timestamp and the two visibility flags; other fields keep the client's
            // values.
            currentCDoc.PrimaryDoc.DocID = newDoc.EntityID;
            currentCDoc.PrimaryDoc.TStamp = newDoc.Timestamp;
            currentCDoc.PrimaryDoc.HideFromAncestors = newDoc.HideFromAncestors;
            currentCDoc.PrimaryDoc.HideFromParentRecipients = newDoc.HideFromParentRecipient;
        }

        protected virtual Doc CreateDoc(long accountID, CDocDataSet doc, IDictionary<long, long> idMapping)
        {
            // Records the old placeholder ID against the stored one; a placeholder seen twice
            // makes Dictionary.Add throw.
            long id;
            long prevID = GetDocID(doc);
            CreateDoc(accountID, doc, out id, false);
            idMapping.Add(prevID, id);
            return DocCache.GetDoc(id);
        }

        protected virtual void PublishDocumentItems(List<CDocDataSet> docs)
        {
            foreach (CDocDataSet doc in docs)
            {
                // Publishes items that are new, draft-like, or without a status (0).
                if (doc.PrimaryDoc.DocID <= 0 ||
                    doc.PrimaryDoc.Status == (int)StatusEnum.TaskDraft ||
                    doc.PrimaryDoc.Status == (int)StatusEnum.DecisionDraft ||
                    doc.PrimaryDoc.Status == (int)StatusEnum.Draft ||
                    doc.PrimaryDoc.Status == 0)
                {
                    PublishDoc(doc.PrimaryDoc.DocID, true, false, false, null);
                }
            }
        }

        protected virtual void AddDocumentAsParent(List<CDocDataSet> docs, List<CDocDataSet> originalDocList)
        {
            // The meeting dataset is found by type and becomes the parent of every other dataset
            // in the list.
            CDocDataSet document = FindDocumentCDoc(docs);

            for (int i = 0; i < docs.Count; ++i)
            {
                CDocDataSet originalCDoc = originalDocList[i];
                CDocDataSet currentDoc = docs[i];

                if (document != currentDoc)
                {
                    // A parent row already present is left as it is, so the link is never added
                    // twice.
                    CDocDataSet.DocParentsRow row = currentDoc.DocParents.FindByParentID(document.PrimaryDoc.DocID);
                    if (row == null)
                    {
                        currentDoc.AddDocParent(document);
                    }
                }
            }
        }

        protected virtual void AddDocumentCreatorAsAdministrator(long accountId, List<CDocDataSet> docs)
        {
            foreach (CDocDataSet doc in docs)
            {
                // The creator gets a user row if missing, then the Submitter right if missing.
                CDocDataSet.UsersRow user = doc.Users.FindByPrincipalID(accountId);
                if (user == null)
                {
                    Principal creatorAccount = PrincipalCache.GetPrincipal(accountId);
                    user = doc.Users.AddUsersRow(accountId, creatorAccount.Timestamp, creatorAccount.PrincipalName,
                        (int)creatorAccount.PrincipalType, string.Empty, string.Empty, creatorAccount.EmailPrimary);
                }

                if (doc.Rights.FindByPrincipalIDRight(accountId, (int)DocRightsEnum.Submitter) == null)
                {
                    // The right's order number is the current Submitter count plus one.
                    int submitters = doc.GetUsersCountWithRight(DocRightsEnum.Submitter) + 1;
                    doc.Rights.AddRightsRow(user, (int)DocRightsEnum.Submitter, submitters, 0, DateTime.Now, Entity.NULL_DATE);
                }
            }
        }

        protected virtual CDocDataSet FindDocumentCDoc(List<CDocDataSet> docs)
        {
            // Returns the first Meeting dataset, or null when the list has none.
            foreach (CDocDataSet doc in docs)
            {
                if (doc.PrimaryDoc.DocType == (int)DocTypeEnum.Meeting)
                {
                    return doc;
                }
            }

            return null;
        }

        protected virtual void AddDocumentAsLinkAttachment(long accountID, List<CDocDataSet> docs, string link)
        {
            // The link text becomes the meeting's attachment, with no bytes.
            CDocDataSet document = FindDocumentCDoc(docs);
            MeetingHelper.SetMeetingAttachment(
                accountID, accountID, null, document, link);
        }

        protected virtual void AddDocumentAsEmbeddedAttachment(long accountID, List<CDocDataSet> docs, DocumentData documentData,
            Aspose.Words.Document document, SaveFormat saveFormat)
        {
            // Each dataset must have a matching DocumentItem with the same Reference, whose data
            // source is replaced and marked up to date.
            CDocDataSet mainDoc = FindDocumentCDoc(docs);

            foreach (CDocDataSet doc in docs)
            {
                // fix DocumentItems' Datasource
                DocumentItem item = FindDocumentItemByGuid(documentData.DocumentItems, doc.PrimaryDoc.Reference);
                item.Datasource = doc;
                item.Status = DocumentItemStatus.UpToDate;
            }

            var vars = new AsposeVariablesReaderWriter(document);
            var vdm = new DocumentVariableManager(vars);
            // The refreshed metadata is written into the Word file's variables before it is saved.
            this.SetMetaDataInDocument(vdm, documentData);

            // The file name is the meeting subject with the save format's extension.
            string fileName = GetAttachmentFileName(mainDoc.PrimaryDoc.Subject, saveFormat);
            byte[] bytes = GetDocumentAsBytes(document, saveFormat);


            MeetingHelper.SetMeetingAttachment(
                accountID, accountID, bytes, mainDoc, fileName);

        }

        protected static void FixAttachmentRows(CDocDataSet originalCDoc)
        {
            // Only stored documents are fixed; new ones are left as they are.
            if (originalCDoc.PrimaryDoc.DocID > 0)
            {
                int i;

                // The index moves on only past rows kept or already marked deleted. Deleting a
                // newly added row removes it from the table, so the same index then points at the
                // next row.
                for (i = 0; i < originalCDoc.Attachments.Rows.Count;)
                {
                    if (originalCDoc.Attachments.Rows[i].RowState == DataRowState.Deleted)
                    {
                        ++i;
                    }
                    else
                    {
                        CDocDataSet.AttachmentsRow row =
                            (CDocDataSet.AttachmentsRow)originalCDoc.Attachments.Rows[i];
                        if (row.AttachType == (int)AttachmentTypeEnum.EmbeddedDocument ||
                            row.AttachType == (int)AttachmentTypeEnum.EmbeddedWithNotifications)
                        {
                            // Embedded-document rows without bytes are dropped.
                            if (row.IsBinaryDataNull() || row.BinaryData == null || row.BinaryData.Length == 0)
                            {
                                row.Delete();
                                continue;
                            }
                        }
                        ++i;
                    }
                }
                // Removes the rows marked deleted for good.
                originalCDoc.Attachments.AcceptChanges();

                Doc currentDoc = DocCache.GetDoc(originalCDoc.PrimaryDoc.DocID);
                if (currentDoc.AttachmentCount > 0)
                {
                    // Adds back the first stored embedded document missing from the dataset, with
                    // empty bytes and its stored ID, and stops there.
                    foreach (Attachment attachment in currentDoc.Attachments)
                    {
                        if (attachment.AttachType == AttachmentTypeEnum.EmbeddedDocument &&
                            originalCDoc.Attachments.FindByAttachID(attachment.EntityID) == null)
                        {
                            CDocDataSet.AttachmentsRow row = originalCDoc.Attachments.AddAttachmentsRow(
                                attachment.Name,
                                (int)attachment.AttachType,
                                attachment.Notes,
                                attachment.CreatedOn,
                                originalCDoc.Users.FindByPrincipalID(attachment.CreatedBy),
                                originalCDoc.Users.FindByPrincipalID(attachment.CreatedByDelegate),
                                new byte[0],
                                attachment.DisplayText,
                                attachment.CanDelete,
                                attachment.CanEdit);

                            row.AttachID = attachment.EntityID;
                            row.AcceptChanges();
                            return;
                        }
                    }
                }
            }
        }

        protected virtual DocumentItem FindDocumentItemByGuid(List<DocumentItem> list, string guid)
        {
            // Returns the first item with the same GUID, or null.
            foreach (DocumentItem item in list)
            {
                if (item.ItemGuid == guid)
                {
                    return item;
                }
            }

            return null;
        }

        protected virtual long GetCurrentDocID(long id, Dictionary<long, long> idMapping)
        {
            // Only negative placeholder IDs that are mapped change: -2 mapped to 905 gives 905;
            // stored IDs are returned unchanged.
            long retID = id;
            if (id < 0 && idMapping.ContainsKey(id))
            {
                retID = idMapping[id];
            }
            return retID;
        }

        protected virtual List<CDocDataSet> CloneDocList(List<CDocDataSet> list)
        {
            // DataSet.Copy copies both structure and rows, so later changes to the originals do
            // not reach the clones.
            List<CDocDataSet> clonedList = new List<CDocDataSet>();
            foreach (CDocDataSet doc in list)
            {
                clonedList.Add((CDocDataSet)doc.Copy());
            }
            return clonedList;
        }

        protected static void UpdateCDocListDetail(List<CDocDataSet> docs)
        {
            // Refreshes ID, timestamp and visibility flags of every dataset from DocCache.
            foreach (CDocDataSet doc in docs)
            {
                UpdateNecessaryCDocDetails(doc, DocCache.GetDoc(doc.PrimaryDoc.DocID));
            }
        }

        protected static CDocDataSet GetDocById(List<CDocDataSet> docsList, long neededDocId)
        {
            // Returns the first dataset whose first Docs row has the ID, or null.
            CDocDataSet res = null;

            foreach (var doc in docsList)
            {
                if (GetDocID(doc) == neededDocId)
                {
                    res = doc;
                    break;
                }
            }

            return res;
        }
        /// <summary>
        /// Receive an object and name and checks if it not null
        /// </summary>
        /// <param name="val"></param>
        /// <param name="paramName"></param>
        protected static void VerifyNotNull(object val, string paramName)
        {
            if (val == null)
            {
                throw new ArgumentNullException(paramName);
            }
        }
        /// <summary>
        /// Recive a docId and find its position in a list of CDocDataSet
        /// </summary>
        /// <param name="list">the list of CDocDataSet</param>
        /// <param name="docID">the docId to find</param>
        /// <returns>the position of the docId in the list or -1 if the id not found in the list</returns>
        protected static int FindDocInList(List<CDocDataSet> list, long docID)
        {
            int pos = 0;

            foreach (CDocDataSet doc in list)
            {
                if (doc.Docs[0].DocID == docID)
                {
                    return pos;
                }

                pos++;
            }

            return -1;
        }

        protected virtual EntityNameDataSet CreateDocs(long accountID, IList<CDocDataSet> _subDocs,
            IDictionary<long, long> _idMapping, bool saveAsDraft)
        {
            // A draft save saves nothing and returns an empty set.
            EntityNameDataSet notUpdatedDocs = new EntityNameDataSet();

            if (saveAsDraft)
            {
                return notUpdatedDocs;
            }

            // Decisions are saved before tasks, each with its own status filter; the failed
            // updates of both are merged.
            notUpdatedDocs.Merge(CreateDocsFiltered(accountID, _subDocs, _idMapping, DocTypeEnum.Memo,
                 new List<StatusEnum>(new StatusEnum[] { StatusEnum.None, StatusEnum.DecisionDraft, StatusEnum.Published })));

            notUpdatedDocs.Merge(CreateDocsFiltered(accountID, _subDocs, _idMapping, DocTypeEnum.ActionItem,
                new List<StatusEnum>(new StatusEnum[] {
                    StatusEnum.None, StatusEnum.TaskDraft, StatusEnum.InProgress, StatusEnum.Open,
                    StatusEnum.Cancelled, StatusEnum.Pending, StatusEnum.PendingApproval })));

            notUpdatedDocs.AcceptChanges();
            return notUpdatedDocs;
        }

        protected static List<CDocDataSet> RefreshDocs(ref CDocDataSet meetingDoc, List<CDocDataSet> subDocs,
            EntityNameDataSet unupdatedDocs, List<CDocDataSet> docsForUpdate, bool saveAsDraft)
        {
            // The meeting is always refreshed first and placed at index 0.
            List<CDocDataSet> updatedDocs = new List<CDocDataSet>();

            updatedDocs.Add(RefreshDoc(ref meetingDoc));

            if (!saveAsDraft)
            {
                // subDocs - meetingMetaData's Docs (collection of CDocs from the client)
                for (int i = 0; i < subDocs.Count; i++)
                {
                    // If the doc is contained in the Update collection and
                    // not in the unupdated docs refresh it and add it to the refreshed docs list
                    if (GetDocById(docsForUpdate, GetDocID(subDocs[i])) != null &&
                        unupdatedDocs.List.FindByEntityID(subDocs[i].Docs[0].DocID) == null)
                    {
                        // Refreshed only when the item was saved in this call and its update did
                        // not fail; others keep the client's copy.
                        subDocs[i] = RefreshDoc(subDocs[i]);
                        updatedDocs.Add(subDocs[i]);
                    }
                }
            }

            return updatedDocs;
        }

        protected virtual CDocDataSet CreateDocByStatus(long accountID, CDocDataSet doc,
            IDictionary<long, long> idMapping)
        {
            StatusEnum meetingStatus = GetDocStatus(doc);

            return doc;
        }

        protected virtual EntityNameDataSet CreateDocsFiltered(long accountID, IList<CDocDataSet> docs,
            IDictionary<long, long> idMapping, DocTypeEnum docTypeFilter, ICollection<StatusEnum> statusFilter)
        {
            // Saves only datasets of the given type, in the given statuses, that the client may
            // edit; new datasets have status 0 (None).
            EntityNameDataSet notUpdatedDocs = new EntityNameDataSet();
            for (int i = 0; i < docs.Count; ++i)
            {
                CDocDataSet doc = docs[i];
                StatusEnum meetingStatus = GetDocStatus(doc);
                if (GetDocType(doc).Equals(docTypeFilter)
                    && statusFilter.Contains(meetingStatus) && doc.Docs[0].CanEdit)
                {
                    // Placeholder parent IDs are replaced before saving.
                    UpdateParentDocIDRows(doc, idMapping);

                    if (GetDocID(doc) < 0)
                    {
                        // New items are published directly.
                        doc = PublishDoc(doc);
                    }
                    else
                    {
                        try
                        {
                            // Updated without rollback on error, so one stale item does not undo
                            // the others.
                            doc = UpdateDoc(accountID, doc, false);
                        }
                        catch (LogicException ex)
                        {
                            // A stale item is recorded by ID, timestamp and subject; every other
                            // error is rethrown.
                            if (ex.ErrorCode == ServerErrorCodes.UpdateNotExistDoc)
                            {
                                notUpdatedDocs.List.AddListRow(doc.Docs[0].DocID, doc.Docs[0].TStamp, doc.Docs[0].Subject);
                            }
                            else
                            {
                                throw;
                            }
                        }
                    }
                    // The saved dataset replaces the entry in the caller's list.
                    docs[i] = doc;
                }
            }
            notUpdatedDocs.AcceptChanges();
            return notUpdatedDocs;
        }

        protected virtual CDocDataSet PublishDoc(CDocDataSet doc)
        {
            // Publishing here always sends the distribution.
            return PublishDoc(doc, true);
        }

        protected virtual CDocDataSet PublishDoc(CDocDataSet doc, bool distribute)
        {
            // The first returned dataset replaces the input and is then marked unchanged.
            doc = PublishDocs(GetDocID(doc), new CDocDataSet[] { doc }, distribute)[0];

            doc.AcceptChanges();

            return doc;
        }

        protected virtual CDocDataSet UpdateDoc(long accountID, CDocDataSet doc)
        {
            // The default overload rolls back on error.
            return UpdateDoc(accountID, doc, true);
        }

        protected virtual CDocDataSet UpdateDoc(long accountID, CDocDataSet doc, bool rollbackOnError)
        {

            CDocDataSet[] arrDoc = new CDocDataSet[] { doc };

            // Affected fields are worked out from the unsaved dataset, which may be replaced by
            // ref.
            List<Item> items = SetAffectedFields(accountID, ref arrDoc);

            doc = UpdateDocs(accountID, arrDoc, rollbackOnError)[0];
            doc.AcceptChanges();
            // The affected items are saved after the update, using the stored DocID, or -1 when
            // the array is empty.
            SaveItems(accountID, items, arrDoc.Length > 0 ? arrDoc[0].PrimaryDoc.DocID : -1);
            return doc;
        }

        protected static CDocDataSet RefreshDoc(ref CDocDataSet doc)
        {
            // Replaces the caller's variable as well as returning the fresh dataset.
            doc = RefreshDoc(doc);
            return doc;
        }

        protected static CDocDataSet RefreshDoc(CDocDataSet doc)
        {
            return RefreshDoc(GetDocID(doc));
        }

        protected static CDocDataSet RefreshDoc(long docID)
        {
            // Reads the stored entity and converts it to a client dataset with all rows unchanged.
            Doc docEntity = DocCache.GetDoc(docID, true);
            CDocDataSet doc = DataUtil.ConvertToClientDocDataSet(docEntity);
            doc.AcceptChanges();
            return doc;
        }

        protected virtual void DistributeDoc(long accountID, CDocDataSet doc, bool saveAsDraft)
        {
            // Stores the dataset, then sends a DocUpdated entry for a draft save or the publish
            // distribution otherwise.
            long currentDocId = GetDocID(doc);

            EntityIDDataSet entityIDDataSet = new EntityIDDataSet();
            entityIDDataSet.IDS.AddIDSRow(currentDocId, (int)DocsEnum.IDType.PrimaryDoc);

            UpdateDoc(accountID, doc);

            if (saveAsDraft)
            {
                ConnectionContext.GetDistributionCollection().Add(currentDocId,
                    DistributionEventTypeEnum.DocUpdated, StatusEnum.None);
            }
            else
            {
                PublishDocDistribution(entityIDDataSet);
            }
        }

        #endregion

        #region common fields

        protected static void UpdateParentDocIDRows(IList<CDocDataSet> docs, IDictionary<long, long> idMapping)
        {
            // Runs the single-dataset version on every dataset in the list.
            foreach (CDocDataSet doc in docs)
            {
                UpdateParentDocIDRows(doc, idMapping);
            }
        }

        protected static void UpdateParentDocIDRows(CDocDataSet doc, IDictionary<long, long> idMapping)
        {
            for (int i = 0; i < doc.DocParents.Count; ++i)
            {
                // Rows marked deleted are skipped, because reading their current values throws.
                if (doc.DocParents[i].RowState != DataRowState.Deleted)
                {
                    long tmpID = doc.DocParents[i].ParentID;
                    // Only mapped negative IDs change; stored parent IDs stay.
                    if (tmpID < 0 && idMapping.ContainsKey(tmpID))
                    {
                        doc.DocParents[i].ParentID = idMapping[tmpID];
                    }
                }
            }
        }

        protected static long GetDocID(CDocDataSet doc)
        {
            // The first Docs row holds the dataset's primary document.
            return doc.Docs[0].DocID;
        }

        protected static StatusEnum GetDocStatus(CDocDataSet doc)
        {
            // A null status reads as 0, and any negative ID also gives 0: an unsaved dataset
            // marked Draft still returns 0.
            StatusEnum meetingStatus = (StatusEnum)(doc.Docs[0].IsStatusNull() ? 0 : doc.Docs[0].Status);

            if (doc.Docs[0].DocID < 0)
                meetingStatus = 0;

            return meetingStatus;
        }

        protected static DocTypeEnum GetDocType(CDocDataSet doc)
        {
            // The first Docs row's type, cast to the enum.
            return (DocTypeEnum)doc.Docs[0].DocType;
        }

        #endregion


        public virtual void DetachFromDocument(string documentGuid, List<string> guids)
        {
            // An unknown GUID returns without work.
            long docId = GetDocID(documentGuid);
            if (docId == -1)
                return;

            // A document without a child list returns without opening a transaction.
            List<Doc> docs = DocCache.GetDoc(docId).ChildDocs;
            if (docs == null)
                return;

            using (ConnectionContext context = ConnectionContext.Current)
            {
                try
                {
                    context.Open();
                    context.BeginTransaction("DetachFromDocument");
                    // Only children of this document whose references are listed are removed;
                    // listed references of other documents are ignored.
                    List<long> entityIDs = new List<long>(docs.ConvertAll(x => x.EntityID));
                    EntityIDDataSet entityIDDataSet = this.DocIDsByReferences(guids.ToArray());
                    foreach (var row in entityIDDataSet.IDS)
                    {
                        if (entityIDs.Contains(row.EntityID))
                        {
                            this.RemoveFromParent(docId, row.EntityID);
                        }
                    }
                    context.Commit();
                }
                catch (LogicException loex)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    this.HandleExceptionWithinContext(context, ex);
                    throw;
                }
                finally
                {
                    context.Close();
                }
            }
        }

        public virtual void AddDocumentAttachment(string documentGuid, string fullFileName, bool isDocumentEmbeddedattachment, byte[] bytes)
        {
            // Logs the arguments and only the byte count.
            Log.ServerLog.Debug("AddDocumentAttachment documentGuid: " + documentGuid + ", fullFileName: " + fullFileName +
                ", isDocumentEmbeddedattachment: " + isDocumentEmbeddedattachment + ", bytes: " + (bytes != null ? bytes.Length : 0));
            using (ConnectionContext context = ConnectionContext.Current)
            {
                try
                {
                    context.Open();
                    context.BeginTransaction("AddDocumentAttachment");
                    // The document is looked up by its GUID.
                    long docID = GetDocID(documentGuid);
                    Doc document = DocCache.GetDoc(docID);
                    string extension;
                    try
                    {
                        extension = Path.GetExtension(fullFileName);
                    }
                    catch (Exception ex)
                    {
                        Log.ServerLog.Error("AddDocumentAttachment failed on GetExtension for fileName: " + fullFileName +
                            ", trying to get it another way...", ex);
                        // Fallback: takes the text from the last dot, so "a.b.docx" gives ".docx".
                        extension = fullFileName.Substring(fullFileName.LastIndexOf('.'),
                            fullFileName.Length - fullFileName.LastIndexOf('.'));
                    }

                    // Embedded files other than .drf have their item metadata refreshed from
                    // storage first.
                    if (isDocumentEmbeddedattachment && extension != ".drf")
                    {
                        bytes = SetRefreshedMetaDataToDocument(document, fullFileName, bytes);
                    }

                    // The last embedded attachment supplies notes and display text; the ID used
                    // for updating is that of the first embedded attachment.
                    Attachment documentAttachment = GetDocumentAttachment(document);

                    string displayText = null;
                    try
                    {
                        // Display text is set only for non-embedded files: the stored text if
                        // present, else the file name.
                        if (!isDocumentEmbeddedattachment)
                        {
                            if (documentAttachment != null && documentAttachment.DisplayText != null)
                            {
                                displayText = documentAttachment.DisplayText;
                            }
                            else
                            {
                                displayText = Path.GetFileName(fullFileName);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // A bad path leaves the display text null and only logs a warning.
                        Log.ServerLog.Warn(string.Format("Error while trying to extract the file name from the path '{0}'.", fullFileName), e);
                    }

                    long attachmentID = GetDocumentAttachmentID(document);

                    // With Version6_6Compatibility on, the file is saved as .doc and reopened as
                    // .docx through two temp files that are deleted afterwards.
                    if (bytes != null && SelraNia.Common.Config.GlobalSettings.ServerSettings["SelraNia.Logic.Meeting"].AsBool("Version6_6Compatibility", false))
                    {
                        using (MemoryStream inputStream = new MemoryStream(bytes))
                        {
                            Aspose.Words.Document tmpDoc = new Aspose.Words.Document(inputStream);
                            string tmpFileName = Path.GetTempFileName();
                            tmpDoc.Save(tmpFileName, Aspose.Words.SaveFormat.Doc);

                            Aspose.Words.Document newTmpDoc = new Aspose.Words.Document(tmpFileName);
                            string tmpFileName2 = Path.GetTempFileName();
                            newTmpDoc.Save(tmpFileName2, Aspose.Words.SaveFormat.Docx);
                            bytes = File.ReadAllBytes(tmpFileName2);

                            File.Delete(tmpFileName);
                            File.Delete(tmpFileName2);
                        }
                    }

                    // An existing embedded attachment is replaced; otherwise a new one is added.
                    if (attachmentID != -1)
                    {
                        // Notes fall back to empty text; the flag picks EmbeddedDocument or
                        // EmbeddedWithNotifications.
                        UpdateAttachment(attachmentID, fullFileName,
                            documentAttachment != null && documentAttachment.Notes != null
                                ? documentAttachment.Notes
                                : string.Empty, bytes,
                            displayText,
                            isDocumentEmbeddedattachment ? AttachmentTypeEnum.EmbeddedDocument : AttachmentTypeEnum.EmbeddedWithNotifications);
                    }
                    else
                    {
                        AddAttachment(docID, fullFileName,
                            isDocumentEmbeddedattachment ? AttachmentTypeEnum.EmbeddedDocument : AttachmentTypeEnum.EmbeddedWithNotifications,
                            documentAttachment != null && documentAttachment.Notes != null ? documentAttachment.Notes : string.Empty, bytes, displayText, false, document.Reference, 0);
                    }
                    context.Commit();
                }
                catch (LogicException loex)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    HandleExceptionWithinContext(context, ex);
                    throw;
                }
                finally
                {
                    context.Close();
                }
            }
        }

        public virtual byte[] UpdateDocumentTimestamp(Doc doc, byte[] bytes)
        {
            // Both arguments are required.
            ExceptionHelper.ThrowIfArgumentNull(doc, "doc");
            ExceptionHelper.ThrowIfArgumentNull(bytes, "bytes");
            try
            {
                using (MemoryStream inputStream = new MemoryStream(bytes))
                {
                    // Keeps the input format: .docx stays .docx, any other format is saved as
                    // .doc.
                    Aspose.Words.SaveFormat saveFormat = Aspose.Words.FileFormatUtil.DetectFileFormat(inputStream).LoadFormat == LoadFormat.Docx
                        ? Aspose.Words.SaveFormat.Docx
                        : Aspose.Words.SaveFormat.Doc;

                    Aspose.Words.Document document = new Aspose.Words.Document(inputStream);

                    var vars = new AsposeVariablesReaderWriter(document);
                    var vdm = new DocumentVariableManager(vars);
                    var data = ExtractDocumentData(vdm);

                    DocumentItem documentItem = FindDocumentItemByGuid(data.DocumentItems, doc.Reference);

                    // Only an item whose stored timestamp is older than the document's is updated
                    // and the file re-saved; otherwise the same input array is returned.
                    if (documentItem != null && documentItem.Datasource.PrimaryDoc.TStamp < doc.Timestamp)
                    {
                        documentItem.Datasource.PrimaryDoc.TStamp = doc.Timestamp;
                        vdm.StoreDocumentData(data);

                        byte[] ret = GetDocumentAsBytes(document, saveFormat);

                        return ret;
                    }
                    else
                    {
                        return bytes;
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure is wrapped with the original as inner exception.
                throw new Exception("Error while trying to update document timestamp.", e);
            }
        }

        protected virtual byte[] SetRefreshedMetaDataToDocument(Doc document, string fullFileName, byte[] bytes)
        {
            using (MemoryStream inputStream = new MemoryStream(bytes))
            {
                // The output keeps the input format, .docx or .doc.
                Aspose.Words.SaveFormat saveFormat = Aspose.Words.FileFormatUtil.DetectFileFormat(inputStream).LoadFormat == LoadFormat.Docx
                    ? Aspose.Words.SaveFormat.Docx
                    : Aspose.Words.SaveFormat.Doc;

                Aspose.Words.Document asposeDocument = new Aspose.Words.Document(inputStream);

                var vars = new AsposeVariablesReaderWriter(asposeDocument);
                var vdm = new DocumentVariableManager(vars);
                var metaData = ExtractDocumentData(vdm);

                // The main document and each child get fresh data from storage; items not in the
                // file are skipped.
                SetRefreshedItemToDocument(metaData, document);

                foreach (Doc childDoc in document.ChildDocs)
                {
                    SetRefreshedItemToDocument(metaData, childDoc);
                }

                // The refreshed metadata is written into the document variables before saving.
                SetMetaDataInDocument(vdm, metaData);

                byte[] ret = GetDocumentAsBytes(asposeDocument, saveFormat);

                return ret;
            }
        }

        protected virtual void SetRefreshedItemToDocument(DocumentData metadata, Doc doc)
        {
            // Items are matched by GUID; no match leaves the metadata unchanged.
            DocumentItem documentItem = FindDocumentItemByGuid(metadata.DocumentItems, doc.Reference);

            if (documentItem == null)
                return;

            // Replaced with the stored state, marked up to date, and all rows accepted.
            documentItem.Datasource = DataUtil.ConvertToClientDocDataSet(doc);
            documentItem.Status = DocumentItemStatus.UpToDate;
            documentItem.Datasource.AcceptChanges();
        }

        protected static long GetDocumentAttachmentID(Doc document)
        {
            // Returns the ID of the first embedded attachment, or -1 when there is none.
            if (document.AttachmentCount > 0)
            {
                foreach (Attachment attachment in document.Attachments)
                {
                    if (attachment.AttachType == AttachmentTypeEnum.EmbeddedDocument ||
                        attachment.AttachType == AttachmentTypeEnum.EmbeddedWithNotifications)
                    {
                        return attachment.EntityID;
                    }
                }
            }
            return -1;
        }

        protected static Attachment GetDocumentAttachment(Doc document)
        {
            Attachment documentAttachment = null;

            // Returns the last embedded attachment, or null.
            if (document.AttachmentCount > 0)
            {
                foreach (Attachment attachment in document.Attachments)
                {
                    if (attachment.AttachType == AttachmentTypeEnum.EmbeddedDocument ||
                        attachment.AttachType == AttachmentTypeEnum.EmbeddedWithNotifications)
                    {
                        documentAttachment = attachment;
                    }
                }
            }

            return documentAttachment;
        }

        protected static DocumentData ExtractDocumentData(DocumentVariableManager dvm)
        {
            // Reads all items stored in the document variables.
            DocumentData result = dvm.GetDocumentData();
            return result;
        }

        protected virtual void SetMetaDataInDocument(DocumentVariableManager dvm, DocumentData metaData)
        {
            // Writes the metadata back into the document variables.
            dvm.StoreDocumentData(metaData);
        }

        protected static string GetAttachmentFileName(string documentSubject, Aspose.Words.SaveFormat saveFormat)
        {
            // Path.ChangeExtension replaces any text after the last dot: "Board meeting" gives
            // "Board meeting.docx", and "Q3.review" gives "Q3.docx".
            if (saveFormat == Aspose.Words.SaveFormat.Docx)
            {
                return Path.ChangeExtension(documentSubject, "docx");
            }

            return Path.ChangeExtension(documentSubject, "doc");
        }

        protected static byte[] GetDocumentAsBytes(Aspose.Words.Document document,
            Aspose.Words.SaveFormat saveFormat)
        {
            byte[] ret;
            using (MemoryStream outputStream = new MemoryStream())
            {
                // Saved in the given format into a memory buffer, and returned as a byte array.
                document.Save(outputStream, saveFormat);
                ret = outputStream.ToArray();
            }
            return ret;
        }

        protected static string GetDocumentHtml(byte[] document)
        {
            // Parses the bytes and saves them as HTML, decoded as UTF-8.
            using (MemoryStream inputStream = new MemoryStream(document))
            {
                Aspose.Words.Document doc = new Aspose.Words.Document(inputStream);
                using (MemoryStream outputStream = new MemoryStream())
                {
                    doc.Save(outputStream, Aspose.Words.SaveFormat.Html);
                    string html = Encoding.UTF8.GetString(outputStream.ToArray());
                    return html;
                }
            }
        }

        protected static string GetDocumentText(byte[] document)
        {
            // Same as GetDocumentHtml but saved as plain text.
            using (MemoryStream inputStream = new MemoryStream(document))
            {
                Aspose.Words.Document doc = new Aspose.Words.Document(inputStream);
                using (MemoryStream outputStream = new MemoryStream())
                {
                    doc.Save(outputStream, Aspose.Words.SaveFormat.Text);
                    string html = Encoding.UTF8.GetString(outputStream.ToArray());
                    return html;
                }
            }
        }

        #endregion

        /// <summary>
        /// Creates ScheduledTo rows in the database and sets CalendarReference
        /// </summary>
        /// <param name="docID"></param>
        /// <param name="accountID"></param>
        /// <param name="userID"></param>
        /// <param name="date"></param>
        /// <param name="calendarReference"></param>
        private void SetScheduledToAndCalendarReference(long docID, long accountID, long userID, DateTime date, string calendarReference)
        {
            // The date is converted to UTC before it is stored with the calendar reference.
            TaskCommands.SetScheduledToAndCalendarReference(docID, accountID, userID, date.ToUniversalTime(),
                                                            calendarReference);
        }

        public virtual CDocDataSet PublishDocument(long accountID, CDocDataSet doc, List<string> currentDocumentItems,
            string fullFileName, bool isDocumentEmbeddedattachment, byte[] bytes, DocSendActionEnum docSendType)
        {
            // Times the whole publish for the debug log.
            var session = CommonSessionInfo.GetThreadSession();
            Stopwatch sw = new Stopwatch();
            sw.Start();
            using (ConnectionContext context = ConnectionContext.Current)
            {
                try
                {
                    context.Open();
                    context.BeginTransaction("PublishDocument");

                    bool newDoc = false;
                    long docID = doc.PrimaryDoc.DocID;

                    // Fails before any write when the account lacks the publish permission.
                    ValidateDocumentPublishPermission(accountID);

                    // A negative ID means a new document, which is created and becomes Active when
                    // Publish was clicked.
                    if (doc.PrimaryDoc.DocID < 0)
                    {
                        if (docSendType == DocSendActionEnum.ClickedPublish)
                        {
                            doc.PrimaryDoc.Status = (int)StatusEnum.Active;
                        }

                        CreateDoc(accountID, doc, out docID, false, false, false);

                        // publish from excel after one click - remove LogicTasksManager' CommitOwnersDoc activities

                        RemoveUnwantedActivities(doc);
                        
                        // A new document skips the edited-from-Word activity below.
                        newDoc = true;
                    }
                    else
                    {
                        newDoc = false;
                        // A stored draft also counts as new.
                        if (doc.PrimaryDoc.Status == (int)StatusEnum.Draft)
                        {
                            newDoc = true;
                        }

                        // Stored non-draft documents are updated.
                        UpdateDoc(accountID, doc);
                    }



                    if (!newDoc)
                    {
                        SelraNia.Common.Config.GlobalSettings.Logic.StandAloneLogic.AddDocActivity(docID,
                            ActivityTypeEnum.MinuteEditedFromWord, string.Empty, string.Empty);
                    }

                    // FlowType is saved only when it differs from the stored one.
                    if (doc.FlowType != DocCache.GetDoc(docID).GetFlowType())
                    {
                        // set FlowType.
                        this.SetDocProperty(docID, "Workflow", "FlowType", ((int)doc.FlowType).ToString());
                    }

                    // A draft still being a draft when Publish was clicked is published now.
                    if (doc.PrimaryDoc.Status == (int)StatusEnum.Draft &&
                        docSendType == DocSendActionEnum.ClickedPublish)
                    {
                        SelraNia.Common.Config.GlobalSettings.Logic.DocLogic.PublishDoc(
                            doc.PrimaryDoc.DocID);
                    }

                    // The Word file is attached under a name built from the subject when it is
                    // embedded.
                    AddDocumentAttachment(doc.PrimaryDoc.Reference,
                        ChangeADNameDueToSubjectChange(doc, fullFileName, isDocumentEmbeddedattachment),
                        isDocumentEmbeddedattachment, bytes);

                    // Children whose references are not in currentDocumentItems are detached.
                    DetachUnrelatedItems(doc, currentDocumentItems, docID);

                    context.Commit();

                    // The PDF preview is added after commit, outside the transaction.
                    WebModal.Modal.AddPDFPreviewAttachment(accountID, docID, doc.PrimaryDoc.Subject, doc.PrimaryDoc.CustomTemplateID);

                    CDocDataSet doocDS = DataUtil.ConvertToClientDocDataSet(DocCache.GetDoc(docID));

                    sw.Stop();
                    // Logs elapsed time in milliseconds for the meeting.
                    ServerDebug.Log(DebugFlags.Meetings, "Publishing of meeting #{0} took {1} ms.", docID, sw.ElapsedMilliseconds);
                    return doocDS;
                }
                catch (LogicException loex)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    HandleExceptionWithinContext(context, ex);
                    throw;
                }
                finally
                {
                    context.Close();
                }
            }
        }

        private void RemoveUnwantedActivities(CDocDataSet doc)
        {
            // Failures are only logged, so the publish continues.
            try
            {
                List<string> subItemRefToDelete = new List<string>();
                List<long> activityID = new List<long>();

                // Starts at index 1, skipping the first Docs row.
                for (int i = 1; i < doc.Docs.Count; i++)
                {
                    var subDoc = doc.Docs[i];
                    if (subDoc.CustomTemplateID > 0)
                    {
                        var template = SelraNia.Common.Entities.TemplateCache.GetTemplate(subDoc.CustomTemplateID);
                        // Only sub-items whose template is a parent item are handled.
                        if (template != null && template.IsParentItem)
                        {
                            if (subDoc.DocID < 0)
                            {
                                // Unsaved sub-items are found later by their Reference.
                                subItemRefToDelete.Add(subDoc.Reference);
                            }
                            else
                            {
                                var realSubDoc = DocLogic.GetValidEntity(subDoc.DocID);
                                // CommitOwnersDoc activity IDs of stored sub-items are collected.
                                activityID.AddRange(realSubDoc.Activities.Where(a => a.ActivityType == ActivityTypeEnum.CommitOwnersDoc).Select(a => a.EntityID).ToList());
                            }
                        }
                    }
                }

                EntityIDDataSet subItemsToDelete = DocIDsByReferences(subItemRefToDelete.ToArray());

                for (int i = 0; i < subItemsToDelete.IDS.Count; i++)
                {
                    var subDoc = DocLogic.GetValidEntity(subItemsToDelete.IDS[i].EntityID);
                    activityID.AddRange(subDoc.Activities.Where(a => a.ActivityType == ActivityTypeEnum.CommitOwnersDoc).Select(a => a.EntityID).ToList());
                }

                // All collected activities are deleted in one call.
                StandAloneCommands.DeleteActivities(activityID.ToArray());

            }
            catch (Exception ex)
            {
                Log.ServerLog.Error("Remove unwanted activities failed!!! DocID: " + doc.Docs[0].DocID +
                   " Subject: " + doc.PrimaryDoc.Subject, ex);
            }
        }

        private string ChangeADNameDueToSubjectChange(CDocDataSet doc, string fullFileName, bool isDocumentEmbeddedattachment)
        {
            try
            {
                // Only embedded files are renamed.
                if (isDocumentEmbeddedattachment)
                {
                    // "<<" and ">>" become "-" and invalid file-name characters become spaces:
                    // "Plan <<Q3>>" with ".docx" gives "Plan -Q3-.docx".
                    string name = doc.PrimaryDoc.Subject.Replace("<<", "-").Replace(">>", "-") +
                             System.IO.Path.GetExtension(fullFileName);
                    var illigals = System.IO.Path.GetInvalidFileNameChars();
                    foreach (var illigal in illigals)
                    {
                        name = name.Replace(illigal.ToString(), " ");
                    }
                    var newName = System.IO.Path.GetFileName(name);
                    // The new name is used only when it differs from the trimmed original.
                    if (newName.Trim() != fullFileName.Trim())
                    {
                        Log.ServerLog.Info("Document name changed due to subject change from " + fullFileName + " To " + name);
                        fullFileName = name;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.ServerLog.Error(
                    "Document name change due to subject change has failed!!! " + doc.PrimaryDoc.Subject, ex);
            }
            // The original name is returned on failure.
            return fullFileName;
        }

        public virtual void ValidateDocumentPublishPermission(long accountID)
        {
            // GeneralMeetingOffice subclasses check GeneralMeetingPublish; all others check
            // OfflinePublish.
            OperationCode op = OperationCode.OfflinePublish;
            if (DocSubType == DocSubTypeEnum.GeneralMeetingOffice)
            {
                op = OperationCode.GeneralMeetingPublish;
            }

            StandAloneLogic.CheckAccess(accountID, op);
        }

        protected virtual void DetachUnrelatedItems(CDocDataSet doc, List<string> currentDocumentItems, long docID)
        {
            // Children not in the current item list are detached in one call.
            List<Doc> docs = DocCache.GetDoc(docID).ChildDocs;
            List<string> removeItems = new List<string>();

            foreach (Doc existingDoc in docs)
            {
                if (!currentDocumentItems.Contains(existingDoc.Reference))
                {
                    removeItems.Add(existingDoc.Reference);
                }
            }

            if (removeItems.Count > 0)
            {
                DetachFromDocument(doc.PrimaryDoc.Reference, removeItems);
            }
        }

        public virtual PublushPermissionsReturnData HasPermissionsToPublish(long accountID, string docGuid, long docTemplate)
        {
            // An unknown GUID is a new document, so publishing is allowed.
            long currentDocId = GetDocID(docGuid);

            if (currentDocId == -1)
            {
                return new PublushPermissionsReturnData(PublushPermissionsResult.HasPermission, string.Empty, false, 0, string.Empty);
            }

            var currentDoc = DocCache.GetDoc(currentDocId);

            bool hasRight = currentDoc.HasRight(accountID, DocRightsEnum.Submitter);

            // Without the Submitter right, the result names the stored sender.
            if (!hasRight)
            {
                return new PublushPermissionsReturnData(
                    PublushPermissionsResult.DoesNotHavePermission,
                    PrincipalCache.GetPrincipal(currentDoc.From).PrincipalName,
                    false, 0, string.Empty);
            }

            // A different template blocks the publish: stored template 7 with incoming 0 returns
            // CannotPublishWithoutTheTemplate with template 7's name.
            if (currentDoc.CustomTemplateID != docTemplate)
            {
                // If the template now is 0 meaning "none" return cannot publish without template with flag saying that the doc has no type, because it was saved without type
                // we whould not attampt to get the type name, because it is none
                string typeName = string.Empty;
                // A stored template of 0 sets HasNoType and gives no type name.
                if (currentDoc.CustomTemplateID == 0)
                {
                    return new PublushPermissionsReturnData(PublushPermissionsResult.CannotPublishWithoutTheTemplate,
                        string.Empty, true, 0, typeName);
                }

                typeName = TemplateCache.GetTemplate(currentDoc.CustomTemplateID).Name;

                return new PublushPermissionsReturnData(PublushPermissionsResult.CannotPublishWithoutTheTemplate,
                    string.Empty, false, currentDoc.CustomTemplateID, typeName);
            }

            return new PublushPermissionsReturnData(PublushPermissionsResult.HasPermission,
                string.Empty, false, 0, string.Empty);
        }

        protected virtual long GetDocID(string docGuid)
        {
            // Returns the first ID found for the GUID, or -1.
            EntityIDDataSet entityIDDataSet = DocIDsByReferences(new string[] { docGuid });

            if (entityIDDataSet.IDS.Count == 0)
            {
                return -1;
            }

            long res = entityIDDataSet.IDS[0].EntityID;

            return res;
        }

        private class HandleImageSaving : IImageSavingCallback
        {
            /// <summary>
            /// Gives each image a new in-memory stream that Aspose closes afterwards.
            /// </summary>
            void IImageSavingCallback.ImageSaving(ImageSavingArgs e)
            {
                e.ImageStream = new MemoryStream();
                e.KeepImageStreamOpen = false;
            }
        }

        /// <summary>
        /// Signatures of the Before and After events raised by this class.
        /// </summary>
        public delegate void AfterCreateMeetingEventHandler(object sender, AfterCreateMeetingEventArgs args);

        public delegate void AfterDeleteMeetingEventHandler(object sender, AfterDeleteMeetingEventArgs args);

        public delegate void AfterDuplicateMeetingEventHandler(object sender, AfterDuplicateMeetingEventArgs args);

        public delegate void AfterUpdateMeetingEventHandler(object sender, AfterUpdateMeetingEventArgs args);

        public delegate void AfterUpdateMeetingUsersEventHandler(object sender, AfterUpdateMeetingUsersEventArgs args);

        public delegate void BeforeCreateMeetingEventHandler(object sender, BeforeCreateMeetingEventArgs args);

        public delegate void BeforeDeleteMeetingEventHandler(object sender, BeforeDeleteMeetingEventArgs args);

        public delegate void BeforeDuplicateMeetingEventHandler(object sender, BeforeDuplicateMeetingEventArgs args);

        public delegate void BeforeUpdateMeetingEventHandler(object sender, BeforeUpdateMeetingEventArgs args);

        public delegate void BeforeUpdateMeetingUsersEventHandler(object sender, BeforeUpdateMeetingUsersEventArgs args);

    }
}
