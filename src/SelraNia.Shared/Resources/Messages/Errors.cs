/*
 * Serves localized server error and warning texts as static string properties, each looking up its
 * own name in one ResourceManager created on first use and kept in a static field. The
 * ResourceManager getter builds that manager through ResourceLocator.Create for the Errors base
 * name, turns on case-insensitive key matching and caches it. Every property then calls GetString
 * with the shared Culture. Culture starts null, so texts follow the calling thread's UI culture
 * until it is set, after which every thread gets that culture. This Culture is separate from the
 * ones in StatusEnum and ValidationError, so each class has to be set on its own.
 */
using System.Globalization;
using System.Resources;

namespace SelraNia.Shared.Resources.Messages
{
    /// <summary>
    /// Error and warning messages of the server. The texts are in Errors.resx beside this file (embedded resource SelraNia.Shared.Resources.Messages.Errors.resources).
    /// </summary>
    public class Errors
    {
        /// <summary>
        /// Null until the first read of ResourceManager, then the one manager used by every
        /// property below. Nothing here clears it, so the culture-specific resource sets the
        /// manager loads stay cached between lookups.
        /// </summary>
        private static ResourceManager resourceMan;

        /// <summary>
        /// Static and shared by all threads. Assigning a culture here, for example while serving
        /// one request, changes the language seen by lookups on every other thread until it is
        /// assigned again.
        /// </summary>
        private static CultureInfo resourceCulture;

        /// <summary>
        /// With only static members, an instance holds nothing, and the internal access keeps code
        /// outside this assembly from creating one.
        /// </summary>
        internal Errors()
        {
        }

        /// <summary>
        /// Creates the manager lazily without locking: two threads that both see null may each call
        /// ResourceLocator.Create, and the second assignment replaces the first. Callers that read
        /// this property directly get the same manager the properties below use.
        /// </summary>
        public static ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    // The base name must equal the embedded resource name without ".resources". If
                    // nothing is found for it, not even for the neutral culture, GetString throws
                    // MissingManifestResourceException instead of returning null.
                    ResourceManager manager = SelraNia.Shared.Resources.ResourceLocator.Create("SelraNia.Shared.Resources.Messages.Errors", typeof(Errors).Assembly);
                    // Enabled before the manager is stored, so lookups through the field are
                    // already case-insensitive. "errordocnotexist" and "ErrorDocNotExist" then
                    // find the same entry, but a different spelling still does not.
                    manager.IgnoreCase = true;
                    resourceMan = manager;
                }

                return resourceMan;
            }
        }

        /// <summary>
        /// The setter does no checks. Null restores per-thread behaviour, and any CultureInfo is
        /// accepted even when the assembly has no resources for it; lookups then fall back through
        /// parent cultures to the neutral texts.
        /// </summary>
        public static CultureInfo Culture
        {
            get { return resourceCulture; }
            set { resourceCulture = value; }
        }

        /// <summary>
        /// Each property returns the text stored under a key equal to its name. When the key is
        /// missing from the requested culture and all its fallbacks, the result is null rather than
        /// an empty string, so passing it to string.Format raises ArgumentNullException.
        /// </summary>
        public static string CannotPublishArchivedActionDoc
        {
            get { return ResourceManager.GetString("CannotPublishArchivedActionDoc", resourceCulture); }
        }

        /// <summary>
        /// Unlike most names here, this key has no "Error" prefix. The prefix is only part of the
        /// key text and does not affect how the lookup works.
        /// </summary>
        public static string CircularSearchReference
        {
            get { return ResourceManager.GetString("CircularSearchReference", resourceCulture); }
        }

        /// <summary>
        /// The text comes back exactly as stored. This class does no formatting or substitution, so
        /// any further processing of the string is up to the caller.
        /// </summary>
        public static string ErrorActivityNotExist
        {
            get { return ResourceManager.GetString("ErrorActivityNotExist", resourceCulture); }
        }

        /// <summary>
        /// Each read calls GetString again. The manager's per-culture cache keeps repeat reads
        /// cheap, but a caller that needs the same text many times still pays a lookup on every
        /// read.
        /// </summary>
        public static string ErrorAdminLicenseNotSigned
        {
            get { return ResourceManager.GetString("ErrorAdminLicenseNotSigned", resourceCulture); }
        }

        public static string ErrorApprovalProcessPendingDoc
        {
            get { return ResourceManager.GetString("ErrorApprovalProcessPendingDoc", resourceCulture); }
        }

        /// <summary>
        /// Fallback example: with Culture null and the thread's UI culture "fr-CA", this key is
        /// looked for in fr-CA, then fr, then the neutral resources, and the first match wins. The
        /// caller is not told which culture supplied the text.
        /// </summary>
        public static string ErrorAttachmentHashMismatch
        {
            get { return ResourceManager.GetString("ErrorAttachmentHashMismatch", resourceCulture); }
        }

        public static string ErrorCancelByLogic
        {
            get { return ResourceManager.GetString("ErrorCancelByLogic", resourceCulture); }
        }

        public static string ErrorCannotAddFieldWithDisabledParent
        {
            get { return ResourceManager.GetString("ErrorCannotAddFieldWithDisabledParent", resourceCulture); }
        }

        public static string ErrorCannotSendToRecycle
        {
            get { return ResourceManager.GetString("ErrorCannotSendToRecycle", resourceCulture); }
        }

        public static string ErrorCircularDocReference
        {
            get { return ResourceManager.GetString("ErrorCircularDocReference", resourceCulture); }
        }

        /// <summary>
        /// ErrorDecisionAlreadyCancelled and ErrorDecisionNotCancelled describe opposite conditions
        /// under separate keys. Both need entries, since one is never used in place of the other.
        /// </summary>
        public static string ErrorDecisionAlreadyCancelled
        {
            get { return ResourceManager.GetString("ErrorDecisionAlreadyCancelled", resourceCulture); }
        }

        public static string ErrorDecisionCannotFreeze
        {
            get { return ResourceManager.GetString("ErrorDecisionCannotFreeze", resourceCulture); }
        }

        /// <summary>
        /// ErrorDecisionCannotReopen and ErrorTaskCannotReopen are separate entries, so editing one
        /// text leaves the other unchanged.
        /// </summary>
        public static string ErrorDecisionCannotReopen
        {
            get { return ResourceManager.GetString("ErrorDecisionCannotReopen", resourceCulture); }
        }

        public static string ErrorDecisionCannotUpdate
        {
            get { return ResourceManager.GetString("ErrorDecisionCannotUpdate", resourceCulture); }
        }

        /// <summary>
        /// ErrorDecisionChangeFolder, ErrorDecisionChangeParent and ErrorDecisionChangeTemplate
        /// parallel the ErrorMeetingNotChange... and ErrorTaskNotChange... keys further down. The
        /// wording of the names differs ("Change" here, "NotChange" there), and each lookup needs
        /// its exact key.
        /// </summary>
        public static string ErrorDecisionChangeFolder
        {
            get { return ResourceManager.GetString("ErrorDecisionChangeFolder", resourceCulture); }
        }

        public static string ErrorDecisionChangeParent
        {
            get { return ResourceManager.GetString("ErrorDecisionChangeParent", resourceCulture); }
        }

        public static string ErrorDecisionChangeTemplate
        {
            get { return ResourceManager.GetString("ErrorDecisionChangeTemplate", resourceCulture); }
        }

        /// <summary>
        /// DateBeforeStart, DateEmpty and DateStartEmpty are three related date keys for decisions.
        /// Each is looked up independently, so a missing translation of one falls back to its own
        /// neutral text without affecting the others.
        /// </summary>
        public static string ErrorDecisionDateBeforeStart
        {
            get { return ResourceManager.GetString("ErrorDecisionDateBeforeStart", resourceCulture); }
        }

        public static string ErrorDecisionDateEmpty
        {
            get { return ResourceManager.GetString("ErrorDecisionDateEmpty", resourceCulture); }
        }

        public static string ErrorDecisionDateStartEmpty
        {
            get { return ResourceManager.GetString("ErrorDecisionDateStartEmpty", resourceCulture); }
        }

        public static string ErrorDecisionEmptySubjectDescription
        {
            get { return ResourceManager.GetString("ErrorDecisionEmptySubjectDescription", resourceCulture); }
        }

        public static string ErrorDecisionFreezeParameters
        {
            get { return ResourceManager.GetString("ErrorDecisionFreezeParameters", resourceCulture); }
        }

        /// <summary>
        /// The key contains "Param" exactly. An entry named with "Parameter" would not be found,
        /// because IgnoreCase folds only the case of letters.
        /// </summary>
        public static string ErrorDecisionMissingDeleteParam
        {
            get { return ResourceManager.GetString("ErrorDecisionMissingDeleteParam", resourceCulture); }
        }

        public static string ErrorDecisionNoPermissionCancelDraft
        {
            get { return ResourceManager.GetString("ErrorDecisionNoPermissionCancelDraft", resourceCulture); }
        }

        public static string ErrorDecisionNoPermissions
        {
            get { return ResourceManager.GetString("ErrorDecisionNoPermissions", resourceCulture); }
        }

        public static string ErrorDecisionNoRecipients
        {
            get { return ResourceManager.GetString("ErrorDecisionNoRecipients", resourceCulture); }
        }

        public static string ErrorDecisionNotCancelled
        {
            get { return ResourceManager.GetString("ErrorDecisionNotCancelled", resourceCulture); }
        }

        public static string ErrorDecisionNotExist
        {
            get { return ResourceManager.GetString("ErrorDecisionNotExist", resourceCulture); }
        }

        public static string ErrorDocCannotUpdate
        {
            get { return ResourceManager.GetString("ErrorDocCannotUpdate", resourceCulture); }
        }

        /// <summary>
        /// Each object kind has its own date key, separate from the decision and task ones, so
        /// changing this text changes nothing for decisions or tasks.
        /// </summary>
        public static string ErrorDocDateEndBeforeStart
        {
            get { return ResourceManager.GetString("ErrorDocDateEndBeforeStart", resourceCulture); }
        }

        public static string ErrorDocExceedMaxUsers
        {
            get { return ResourceManager.GetString("ErrorDocExceedMaxUsers", resourceCulture); }
        }

        public static string ErrorDocFieldEditDisabled
        {
            get { return ResourceManager.GetString("ErrorDocFieldEditDisabled", resourceCulture); }
        }

        public static string ErrorDocFolderNotExist
        {
            get { return ResourceManager.GetString("ErrorDocFolderNotExist", resourceCulture); }
        }

        public static string ErrorDocFolderNotPermission
        {
            get { return ResourceManager.GetString("ErrorDocFolderNotPermission", resourceCulture); }
        }

        public static string ErrorDocLookupDisabled
        {
            get { return ResourceManager.GetString("ErrorDocLookupDisabled", resourceCulture); }
        }

        /// <summary>
        /// ErrorDocMoveFromRecycle and ErrorDocMoveToRecycle differ by one word of the key. A
        /// language that defines only one of them returns the fallback text, or null, for the
        /// other.
        /// </summary>
        public static string ErrorDocMoveFromRecycle
        {
            get { return ResourceManager.GetString("ErrorDocMoveFromRecycle", resourceCulture); }
        }

        public static string ErrorDocMoveToRecycle
        {
            get { return ResourceManager.GetString("ErrorDocMoveToRecycle", resourceCulture); }
        }

        public static string ErrorDocNoDraft
        {
            get { return ResourceManager.GetString("ErrorDocNoDraft", resourceCulture); }
        }

        public static string ErrorDocNoPermissionAddUser
        {
            get { return ResourceManager.GetString("ErrorDocNoPermissionAddUser", resourceCulture); }
        }

        /// <summary>
        /// ErrorDocNoPermissionAddUser, Publish, RemoveUser, SetProperty, SetUserProperty and
        /// Update are six keys with a shared prefix. The prefix means nothing to the manager; each
        /// name is matched whole.
        /// </summary>
        public static string ErrorDocNoPermissionPublish
        {
            get { return ResourceManager.GetString("ErrorDocNoPermissionPublish", resourceCulture); }
        }

        public static string ErrorDocNoPermissionRemoveUser
        {
            get { return ResourceManager.GetString("ErrorDocNoPermissionRemoveUser", resourceCulture); }
        }

        public static string ErrorDocNoPermissionSetProperty
        {
            get { return ResourceManager.GetString("ErrorDocNoPermissionSetProperty", resourceCulture); }
        }

        public static string ErrorDocNoPermissionSetUserProperty
        {
            get { return ResourceManager.GetString("ErrorDocNoPermissionSetUserProperty", resourceCulture); }
        }

        public static string ErrorDocNoPermissionUpdate
        {
            get { return ResourceManager.GetString("ErrorDocNoPermissionUpdate", resourceCulture); }
        }

        /// <summary>
        /// Distinct from ErrorDecisionNotExist, MeetingNotExist and ErrorUserNotExist. The lookup
        /// never searches for a similar name; it matches only this key, ignoring case.
        /// </summary>
        public static string ErrorDocNotExist
        {
            get { return ResourceManager.GetString("ErrorDocNotExist", resourceCulture); }
        }

        public static string ErrorDocSameFolder
        {
            get { return ResourceManager.GetString("ErrorDocSameFolder", resourceCulture); }
        }

        public static string ErrorFieldCannotBecomePrivate
        {
            get { return ResourceManager.GetString("ErrorFieldCannotBecomePrivate", resourceCulture); }
        }

        public static string ErrorFieldCannotChangeInheritsFrom
        {
            get { return ResourceManager.GetString("ErrorFieldCannotChangeInheritsFrom", resourceCulture); }
        }

        public static string ErrorFieldCannotSetInheritAccessRights
        {
            get { return ResourceManager.GetString("ErrorFieldCannotSetInheritAccessRights", resourceCulture); }
        }

        public static string ErrorFieldChangeOwnerInherits
        {
            get { return ResourceManager.GetString("ErrorFieldChangeOwnerInherits", resourceCulture); }
        }

        public static string ErrorFieldDefaultExceedLength
        {
            get { return ResourceManager.GetString("ErrorFieldDefaultExceedLength", resourceCulture); }
        }

        /// <summary>
        /// If the resx stores a non-string object under this key, GetString throws
        /// InvalidOperationException instead of converting it. Every property here expects a string
        /// entry.
        /// </summary>
        public static string ErrorFieldMaxLengthTooLong
        {
            get { return ResourceManager.GetString("ErrorFieldMaxLengthTooLong", resourceCulture); }
        }

        public static string ErrorFieldMaxLengthType
        {
            get { return ResourceManager.GetString("ErrorFieldMaxLengthType", resourceCulture); }
        }

        public static string ErrorFieldNoAccountRight
        {
            get { return ResourceManager.GetString("ErrorFieldNoAccountRight", resourceCulture); }
        }

        public static string ErrorFieldNoOwner
        {
            get { return ResourceManager.GetString("ErrorFieldNoOwner", resourceCulture); }
        }

        public static string ErrorFieldNoRightForRemove
        {
            get { return ResourceManager.GetString("ErrorFieldNoRightForRemove", resourceCulture); }
        }

        public static string ErrorFieldNotAdministratorForChange
        {
            get { return ResourceManager.GetString("ErrorFieldNotAdministratorForChange", resourceCulture); }
        }

        public static string ErrorFieldNotLookup
        {
            get { return ResourceManager.GetString("ErrorFieldNotLookup", resourceCulture); }
        }

        public static string ErrorFieldNumericDecimalDigits
        {
            get { return ResourceManager.GetString("ErrorFieldNumericDecimalDigits", resourceCulture); }
        }

        /// <summary>
        /// Together with ErrorFieldNumericDecimalDigits above, this starts a run of seven numeric
        /// keys that ends with ErrorFieldNumericMin. Each property name is its key, so renaming a
        /// property without renaming the resx entry makes it return null.
        /// </summary>
        public static string ErrorFieldNumericDefault
        {
            get { return ResourceManager.GetString("ErrorFieldNumericDefault", resourceCulture); }
        }

        public static string ErrorFieldNumericDefaultRangeMax
        {
            get { return ResourceManager.GetString("ErrorFieldNumericDefaultRangeMax", resourceCulture); }
        }

        public static string ErrorFieldNumericDefaultRangeMin
        {
            get { return ResourceManager.GetString("ErrorFieldNumericDefaultRangeMin", resourceCulture); }
        }

        public static string ErrorFieldNumericFormat
        {
            get { return ResourceManager.GetString("ErrorFieldNumericFormat", resourceCulture); }
        }

        public static string ErrorFieldNumericMax
        {
            get { return ResourceManager.GetString("ErrorFieldNumericMax", resourceCulture); }
        }

        public static string ErrorFieldNumericMin
        {
            get { return ResourceManager.GetString("ErrorFieldNumericMin", resourceCulture); }
        }

        public static string ErrorFieldOnlyPrivateCanInherits
        {
            get { return ResourceManager.GetString("ErrorFieldOnlyPrivateCanInherits", resourceCulture); }
        }

        /// <summary>
        /// ErrorFieldOwnerInherits, ErrorFieldChangeOwnerInherits and
        /// ErrorFieldOnlyPrivateCanInherits share words but are three separate entries. No lookup
        /// here builds one key from another.
        /// </summary>
        public static string ErrorFieldOwnerInherits
        {
            get { return ResourceManager.GetString("ErrorFieldOwnerInherits", resourceCulture); }
        }

        public static string ErrorFieldOwnerOrCreatorAccessRight
        {
            get { return ResourceManager.GetString("ErrorFieldOwnerOrCreatorAccessRight", resourceCulture); }
        }

        public static string ErrorFieldOwnerRight
        {
            get { return ResourceManager.GetString("ErrorFieldOwnerRight", resourceCulture); }
        }

        public static string ErrorFieldRequiredDisabled
        {
            get { return ResourceManager.GetString("ErrorFieldRequiredDisabled", resourceCulture); }
        }

        public static string ErrorFieldSelfAccessRight
        {
            get { return ResourceManager.GetString("ErrorFieldSelfAccessRight", resourceCulture); }
        }

        public static string ErrorFieldSystemAllAccessRight
        {
            get { return ResourceManager.GetString("ErrorFieldSystemAllAccessRight", resourceCulture); }
        }

        public static string ErrorFolderCannotBeParent
        {
            get { return ResourceManager.GetString("ErrorFolderCannotBeParent", resourceCulture); }
        }

        /// <summary>
        /// ErrorFolderCannotDeleteSystemFolder, ErrorFolderCannotMoveSystemFolder and
        /// ErrorFolderCannotRenameSystemFolder are three keys rather than one shared text.
        /// ErrorFolderCannotMoveToRecycle, between them, is a fourth.
        /// </summary>
        public static string ErrorFolderCannotDeleteSystemFolder
        {
            get { return ResourceManager.GetString("ErrorFolderCannotDeleteSystemFolder", resourceCulture); }
        }

        public static string ErrorFolderCannotMoveSystemFolder
        {
            get { return ResourceManager.GetString("ErrorFolderCannotMoveSystemFolder", resourceCulture); }
        }

        public static string ErrorFolderCannotMoveToRecycle
        {
            get { return ResourceManager.GetString("ErrorFolderCannotMoveToRecycle", resourceCulture); }
        }

        public static string ErrorFolderCannotRenameSystemFolder
        {
            get { return ResourceManager.GetString("ErrorFolderCannotRenameSystemFolder", resourceCulture); }
        }

        public static string ErrorFolderCircularMovement
        {
            get { return ResourceManager.GetString("ErrorFolderCircularMovement", resourceCulture); }
        }

        /// <summary>
        /// Duplicate-name texts exist under four separate keys, for folders, groups, reports and
        /// searches, and each is translated on its own.
        /// </summary>
        public static string ErrorFolderDuplicateName
        {
            get { return ResourceManager.GetString("ErrorFolderDuplicateName", resourceCulture); }
        }

        public static string ErrorFolderItemsInFolder
        {
            get { return ResourceManager.GetString("ErrorFolderItemsInFolder", resourceCulture); }
        }

        public static string ErrorFolderMustHaveName
        {
            get { return ResourceManager.GetString("ErrorFolderMustHaveName", resourceCulture); }
        }

        public static string ErrorFolderNewNameNotDifferent
        {
            get { return ResourceManager.GetString("ErrorFolderNewNameNotDifferent", resourceCulture); }
        }

        public static string ErrorFolderNotNewParentOwner
        {
            get { return ResourceManager.GetString("ErrorFolderNotNewParentOwner", resourceCulture); }
        }

        public static string ErrorFolderNotOwnerForChange
        {
            get { return ResourceManager.GetString("ErrorFolderNotOwnerForChange", resourceCulture); }
        }

        public static string ErrorFolderOnlyOwner
        {
            get { return ResourceManager.GetString("ErrorFolderOnlyOwner", resourceCulture); }
        }

        public static string ErrorFolderSubExist
        {
            get { return ResourceManager.GetString("ErrorFolderSubExist", resourceCulture); }
        }

        public static string ErrorGroupDuplicateName
        {
            get { return ResourceManager.GetString("ErrorGroupDuplicateName", resourceCulture); }
        }

        public static string ErrorGroupHasMember
        {
            get { return ResourceManager.GetString("ErrorGroupHasMember", resourceCulture); }
        }

        public static string ErrorGroupIdNotGroup
        {
            get { return ResourceManager.GetString("ErrorGroupIdNotGroup", resourceCulture); }
        }

        public static string ErrorGroupIsReferenced
        {
            get { return ResourceManager.GetString("ErrorGroupIsReferenced", resourceCulture); }
        }

        public static string ErrorGroupMustHaveName
        {
            get { return ResourceManager.GetString("ErrorGroupMustHaveName", resourceCulture); }
        }

        public static string ErrorGroupNotAdministratorForDelete
        {
            get { return ResourceManager.GetString("ErrorGroupNotAdministratorForDelete", resourceCulture); }
        }

        public static string ErrorGroupNotAdministratorForMembers
        {
            get { return ResourceManager.GetString("ErrorGroupNotAdministratorForMembers", resourceCulture); }
        }

        /// <summary>
        /// The two membership keys are not symmetric: only the second contains "Id", and each
        /// lookup needs its exact letters.
        /// </summary>
        public static string ErrorGroupPrincipalAlreadyMember
        {
            get { return ResourceManager.GetString("ErrorGroupPrincipalAlreadyMember", resourceCulture); }
        }

        public static string ErrorGroupPrincipalIdNotMember
        {
            get { return ResourceManager.GetString("ErrorGroupPrincipalIdNotMember", resourceCulture); }
        }

        public static string ErrorIdNotFolder
        {
            get { return ResourceManager.GetString("ErrorIdNotFolder", resourceCulture); }
        }

        public static string ErrorInvalidWorkflowOperation
        {
            get { return ResourceManager.GetString("ErrorInvalidWorkflowOperation", resourceCulture); }
        }

        /// <summary>
        /// Because of the case-insensitive setting, the trailing "Xml" also matches an entry named
        /// with "XML".
        /// </summary>
        public static string ErrorInvalidXml
        {
            get { return ResourceManager.GetString("ErrorInvalidXml", resourceCulture); }
        }

        public static string ErrorLicenseWrongFormat
        {
            get { return ResourceManager.GetString("ErrorLicenseWrongFormat", resourceCulture); }
        }

        public static string ErrorLookupFieldParentLookupId
        {
            get { return ResourceManager.GetString("ErrorLookupFieldParentLookupId", resourceCulture); }
        }

        public static string ErrorLookupFieldParentValueNotInParentField
        {
            get { return ResourceManager.GetString("ErrorLookupFieldParentValueNotInParentField", resourceCulture); }
        }

        /// <summary>
        /// ErrorLookupIdDisabled and ErrorLookupIdEnabled are opposite keys. Ignoring case does not
        /// bring them together, since their letters differ.
        /// </summary>
        public static string ErrorLookupIdDisabled
        {
            get { return ResourceManager.GetString("ErrorLookupIdDisabled", resourceCulture); }
        }

        public static string ErrorLookupIdEnabled
        {
            get { return ResourceManager.GetString("ErrorLookupIdEnabled", resourceCulture); }
        }

        public static string ErrorLookupNoValues
        {
            get { return ResourceManager.GetString("ErrorLookupNoValues", resourceCulture); }
        }

        public static string ErrorMeetingCannotUpdate
        {
            get { return ResourceManager.GetString("ErrorMeetingCannotUpdate", resourceCulture); }
        }

        /// <summary>
        /// ErrorMeetingDateStartEmpty and ErrorDecisionDateStartEmpty are separate entries, each
        /// with its own fallback chain.
        /// </summary>
        public static string ErrorMeetingDateStartEmpty
        {
            get { return ResourceManager.GetString("ErrorMeetingDateStartEmpty", resourceCulture); }
        }

        public static string ErrorMeetingNoPermissionCopySubDocs
        {
            get { return ResourceManager.GetString("ErrorMeetingNoPermissionCopySubDocs", resourceCulture); }
        }

        public static string ErrorMeetingNotChangeFolder
        {
            get { return ResourceManager.GetString("ErrorMeetingNotChangeFolder", resourceCulture); }
        }

        public static string ErrorMeetingNotChangeParent
        {
            get { return ResourceManager.GetString("ErrorMeetingNotChangeParent", resourceCulture); }
        }

        public static string ErrorMeetingNotChangeTemplate
        {
            get { return ResourceManager.GetString("ErrorMeetingNotChangeTemplate", resourceCulture); }
        }

        /// <summary>
        /// A key of its own, not a fallback for the more specific ErrorNoPermission... keys after
        /// it. A missing specific entry returns its neutral text or null, never this one.
        /// </summary>
        public static string ErrorNoPermission
        {
            get { return ResourceManager.GetString("ErrorNoPermission", resourceCulture); }
        }

        public static string ErrorNoPermissionAddActivity
        {
            get { return ResourceManager.GetString("ErrorNoPermissionAddActivity", resourceCulture); }
        }

        public static string ErrorNoPermissionDeleteActivity
        {
            get { return ResourceManager.GetString("ErrorNoPermissionDeleteActivity", resourceCulture); }
        }

        public static string ErrorNoPermissionDeleteOtherActivity
        {
            get { return ResourceManager.GetString("ErrorNoPermissionDeleteOtherActivity", resourceCulture); }
        }

        public static string ErrorNoPrincipal
        {
            get { return ResourceManager.GetString("ErrorNoPrincipal", resourceCulture); }
        }

        public static string ErrorNonRegularUserCannotChangeSettings
        {
            get { return ResourceManager.GetString("ErrorNonRegularUserCannotChangeSettings", resourceCulture); }
        }

        public static string ErrorNotDefinedAsManager
        {
            get { return ResourceManager.GetString("ErrorNotDefinedAsManager", resourceCulture); }
        }

        public static string ErrorPrincipalListDifferentFromAccessRights
        {
            get { return ResourceManager.GetString("ErrorPrincipalListDifferentFromAccessRights", resourceCulture); }
        }

        public static string ErrorPrincipalNewOwnerNotGroup
        {
            get { return ResourceManager.GetString("ErrorPrincipalNewOwnerNotGroup", resourceCulture); }
        }

        public static string ErrorPrincipalNewOwnerNotSupervisor
        {
            get { return ResourceManager.GetString("ErrorPrincipalNewOwnerNotSupervisor", resourceCulture); }
        }

        public static string ErrorPrincipalNoLoginValidatorSpecified
        {
            get { return ResourceManager.GetString("ErrorPrincipalNoLoginValidatorSpecified", resourceCulture); }
        }

        public static string ErrorPrincipalNotAdministratorChangeOwner
        {
            get { return ResourceManager.GetString("ErrorPrincipalNotAdministratorChangeOwner", resourceCulture); }
        }

        public static string ErrorPrincipalNotAdministratorForChange
        {
            get { return ResourceManager.GetString("ErrorPrincipalNotAdministratorForChange", resourceCulture); }
        }

        public static string ErrorPrincipalNotAdministratorOrOwnerForAccessRights
        {
            get { return ResourceManager.GetString("ErrorPrincipalNotAdministratorOrOwnerForAccessRights", resourceCulture); }
        }

        /// <summary>
        /// This key and ErrorPrincipalUserNotAllowChangeInheritFrom below have near-identical
        /// names. Each property maps to its own entry, so editing one text leaves the other
        /// unchanged.
        /// </summary>
        public static string ErrorPrincipalUserCannotAllowChangeInheritFrom
        {
            get { return ResourceManager.GetString("ErrorPrincipalUserCannotAllowChangeInheritFrom", resourceCulture); }
        }

        public static string ErrorPrincipalUserCannotChangeCanInviteGuest
        {
            get { return ResourceManager.GetString("ErrorPrincipalUserCannotChangeCanInviteGuest", resourceCulture); }
        }

        public static string ErrorPrincipalUserCannotChangeEmail
        {
            get { return ResourceManager.GetString("ErrorPrincipalUserCannotChangeEmail", resourceCulture); }
        }

        public static string ErrorPrincipalUserCannotChangeName
        {
            get { return ResourceManager.GetString("ErrorPrincipalUserCannotChangeName", resourceCulture); }
        }

        public static string ErrorPrincipalUserInvalidMembershipSpecified
        {
            get { return ResourceManager.GetString("ErrorPrincipalUserInvalidMembershipSpecified", resourceCulture); }
        }

        /// <summary>
        /// ErrorPrincipalUserMembership and ErrorPrincipalUserInvalidMembershipSpecified are two
        /// lookups, so a culture may define either without the other.
        /// </summary>
        public static string ErrorPrincipalUserMembership
        {
            get { return ResourceManager.GetString("ErrorPrincipalUserMembership", resourceCulture); }
        }

        public static string ErrorPrincipalUserNotAllowChangeInheritFrom
        {
            get { return ResourceManager.GetString("ErrorPrincipalUserNotAllowChangeInheritFrom", resourceCulture); }
        }

        public static string ErrorReportDuplicateName
        {
            get { return ResourceManager.GetString("ErrorReportDuplicateName", resourceCulture); }
        }

        public static string ErrorResponseRequired
        {
            get { return ResourceManager.GetString("ErrorResponseRequired", resourceCulture); }
        }

        public static string ErrorSearchDuplicateName
        {
            get { return ResourceManager.GetString("ErrorSearchDuplicateName", resourceCulture); }
        }

        /// <summary>
        /// The ErrorTaskCannot... keys run through ErrorTaskCannotUpdate, and each task operation
        /// has its own entry.
        /// </summary>
        public static string ErrorTaskCannotCancel
        {
            get { return ResourceManager.GetString("ErrorTaskCannotCancel", resourceCulture); }
        }

        public static string ErrorTaskCannotComplete
        {
            get { return ResourceManager.GetString("ErrorTaskCannotComplete", resourceCulture); }
        }

        public static string ErrorTaskCannotForward
        {
            get { return ResourceManager.GetString("ErrorTaskCannotForward", resourceCulture); }
        }

        /// <summary>
        /// ErrorTaskCannotForwardOtherRecipients and ErrorTaskCannotForwardYourself extend the name
        /// ErrorTaskCannotForward but are resolved independently. None of the three texts is
        /// composed from another at lookup time.
        /// </summary>
        public static string ErrorTaskCannotForwardOtherRecipients
        {
            get { return ResourceManager.GetString("ErrorTaskCannotForwardOtherRecipients", resourceCulture); }
        }

        public static string ErrorTaskCannotForwardYourself
        {
            get { return ResourceManager.GetString("ErrorTaskCannotForwardYourself", resourceCulture); }
        }

        public static string ErrorTaskCannotFreeze
        {
            get { return ResourceManager.GetString("ErrorTaskCannotFreeze", resourceCulture); }
        }

        public static string ErrorTaskCannotReject
        {
            get { return ResourceManager.GetString("ErrorTaskCannotReject", resourceCulture); }
        }

        public static string ErrorTaskCannotReopen
        {
            get { return ResourceManager.GetString("ErrorTaskCannotReopen", resourceCulture); }
        }

        public static string ErrorTaskCannotUpdate
        {
            get { return ResourceManager.GetString("ErrorTaskCannotUpdate", resourceCulture); }
        }

        public static string ErrorTaskChangeCreatorAnother
        {
            get { return ResourceManager.GetString("ErrorTaskChangeCreatorAnother", resourceCulture); }
        }

        /// <summary>
        /// ErrorTaskChangeCreatorAnother, ErrorTaskChangeCreatorDraftOnly and TaskChangeCreator,
        /// near the end, are three keys, and only the first two carry the "Error" prefix.
        /// </summary>
        public static string ErrorTaskChangeCreatorDraftOnly
        {
            get { return ResourceManager.GetString("ErrorTaskChangeCreatorDraftOnly", resourceCulture); }
        }

        public static string ErrorTaskCompleteDateBeforeStart
        {
            get { return ResourceManager.GetString("ErrorTaskCompleteDateBeforeStart", resourceCulture); }
        }

        public static string ErrorTaskCompleteParameters
        {
            get { return ResourceManager.GetString("ErrorTaskCompleteParameters", resourceCulture); }
        }

        /// <summary>
        /// ErrorTaskCreatorCannotReject, ErrorTaskCannotReject and ErrorTaskNoPermissionReject are
        /// three separate entries around rejecting.
        /// </summary>
        public static string ErrorTaskCreatorCannotReject
        {
            get { return ResourceManager.GetString("ErrorTaskCreatorCannotReject", resourceCulture); }
        }

        public static string ErrorTaskEmptyNewRecipient
        {
            get { return ResourceManager.GetString("ErrorTaskEmptyNewRecipient", resourceCulture); }
        }

        public static string ErrorTaskEmptySubjectDescription
        {
            get { return ResourceManager.GetString("ErrorTaskEmptySubjectDescription", resourceCulture); }
        }

        public static string ErrorTaskInRecycle
        {
            get { return ResourceManager.GetString("ErrorTaskInRecycle", resourceCulture); }
        }

        public static string ErrorTaskIsFinalized
        {
            get { return ResourceManager.GetString("ErrorTaskIsFinalized", resourceCulture); }
        }

        public static string ErrorTaskIsRejected
        {
            get { return ResourceManager.GetString("ErrorTaskIsRejected", resourceCulture); }
        }

        public static string ErrorTaskIsRouted
        {
            get { return ResourceManager.GetString("ErrorTaskIsRouted", resourceCulture); }
        }

        public static string ErrorTaskMissingRequiredField
        {
            get { return ResourceManager.GetString("ErrorTaskMissingRequiredField", resourceCulture); }
        }

        public static string ErrorTaskMissingRequiredResponseField
        {
            get { return ResourceManager.GetString("ErrorTaskMissingRequiredResponseField", resourceCulture); }
        }

        public static string ErrorTaskNoDate
        {
            get { return ResourceManager.GetString("ErrorTaskNoDate", resourceCulture); }
        }

        public static string ErrorTaskNoPermissionCancel
        {
            get { return ResourceManager.GetString("ErrorTaskNoPermissionCancel", resourceCulture); }
        }

        public static string ErrorTaskNoPermissionComplete
        {
            get { return ResourceManager.GetString("ErrorTaskNoPermissionComplete", resourceCulture); }
        }

        public static string ErrorTaskNoPermissionDuplicate
        {
            get { return ResourceManager.GetString("ErrorTaskNoPermissionDuplicate", resourceCulture); }
        }

        public static string ErrorTaskNoPermissionForward
        {
            get { return ResourceManager.GetString("ErrorTaskNoPermissionForward", resourceCulture); }
        }

        public static string ErrorTaskNoPermissionReject
        {
            get { return ResourceManager.GetString("ErrorTaskNoPermissionReject", resourceCulture); }
        }

        /// <summary>
        /// The key ends in "Cc", and an entry named with "CC" is matched as well.
        /// ErrorTaskNoPermissionUpdateTo below is a separate key.
        /// </summary>
        public static string ErrorTaskNoPermissionUpdateCc
        {
            get { return ResourceManager.GetString("ErrorTaskNoPermissionUpdateCc", resourceCulture); }
        }

        public static string ErrorTaskNoPermissionUpdateDates
        {
            get { return ResourceManager.GetString("ErrorTaskNoPermissionUpdateDates", resourceCulture); }
        }

        public static string ErrorTaskNoPermissionUpdateTo
        {
            get { return ResourceManager.GetString("ErrorTaskNoPermissionUpdateTo", resourceCulture); }
        }

        public static string ErrorTaskNoRecipients
        {
            get { return ResourceManager.GetString("ErrorTaskNoRecipients", resourceCulture); }
        }

        public static string ErrorTaskNotChangeFolder
        {
            get { return ResourceManager.GetString("ErrorTaskNotChangeFolder", resourceCulture); }
        }

        public static string ErrorTaskNotChangeParent
        {
            get { return ResourceManager.GetString("ErrorTaskNotChangeParent", resourceCulture); }
        }

        public static string ErrorTaskNotChangeTemplate
        {
            get { return ResourceManager.GetString("ErrorTaskNotChangeTemplate", resourceCulture); }
        }

        public static string ErrorTaskNotComplete
        {
            get { return ResourceManager.GetString("ErrorTaskNotComplete", resourceCulture); }
        }

        public static string ErrorTaskNotRejected
        {
            get { return ResourceManager.GetString("ErrorTaskNotRejected", resourceCulture); }
        }

        public static string ErrorTaskOnlyCreatorCanReopen
        {
            get { return ResourceManager.GetString("ErrorTaskOnlyCreatorCanReopen", resourceCulture); }
        }

        public static string ErrorTaskParentStatusNotDraft
        {
            get { return ResourceManager.GetString("ErrorTaskParentStatusNotDraft", resourceCulture); }
        }

        /// <summary>
        /// No date or clock is read here; the property only returns the stored text.
        /// </summary>
        public static string ErrorTaskReminderDateBeforeNow
        {
            get { return ResourceManager.GetString("ErrorTaskReminderDateBeforeNow", resourceCulture); }
        }

        public static string ErrorTaskStatusDraft
        {
            get { return ResourceManager.GetString("ErrorTaskStatusDraft", resourceCulture); }
        }

        public static string ErrorTemplateDisabled
        {
            get { return ResourceManager.GetString("ErrorTemplateDisabled", resourceCulture); }
        }

        public static string ErrorTemplateFieldAddInherit
        {
            get { return ResourceManager.GetString("ErrorTemplateFieldAddInherit", resourceCulture); }
        }

        /// <summary>
        /// The key keeps the letters "Apeears" exactly. The resx entry must be spelled the same,
        /// because case-insensitive matching does not change letters.
        /// </summary>
        public static string ErrorTemplateFieldApeearsMoreThanOnceInList
        {
            get { return ResourceManager.GetString("ErrorTemplateFieldApeearsMoreThanOnceInList", resourceCulture); }
        }

        public static string ErrorTemplateFieldIdNotIn
        {
            get { return ResourceManager.GetString("ErrorTemplateFieldIdNotIn", resourceCulture); }
        }

        public static string ErrorTemplateFieldIdsNumber
        {
            get { return ResourceManager.GetString("ErrorTemplateFieldIdsNumber", resourceCulture); }
        }

        public static string ErrorTemplateFieldParentNotIn
        {
            get { return ResourceManager.GetString("ErrorTemplateFieldParentNotIn", resourceCulture); }
        }

        public static string ErrorTemplateFieldParentNotSameUsage
        {
            get { return ResourceManager.GetString("ErrorTemplateFieldParentNotSameUsage", resourceCulture); }
        }

        public static string ErrorTemplateFieldPrivateAttached
        {
            get { return ResourceManager.GetString("ErrorTemplateFieldPrivateAttached", resourceCulture); }
        }

        /// <summary>
        /// ErrorTemplateListEmpty, ErrorTemplateLookupValueEmpty and ErrorTemplateNoFields are
        /// three independent entries, each returning null when missing everywhere.
        /// </summary>
        public static string ErrorTemplateListEmpty
        {
            get { return ResourceManager.GetString("ErrorTemplateListEmpty", resourceCulture); }
        }

        public static string ErrorTemplateLookupValueEmpty
        {
            get { return ResourceManager.GetString("ErrorTemplateLookupValueEmpty", resourceCulture); }
        }

        public static string ErrorTemplateNoAccess
        {
            get { return ResourceManager.GetString("ErrorTemplateNoAccess", resourceCulture); }
        }

        public static string ErrorTemplateNoFields
        {
            get { return ResourceManager.GetString("ErrorTemplateNoFields", resourceCulture); }
        }

        public static string ErrorTemplateNoPermissionAddField
        {
            get { return ResourceManager.GetString("ErrorTemplateNoPermissionAddField", resourceCulture); }
        }

        public static string ErrorTemplateNoRight
        {
            get { return ResourceManager.GetString("ErrorTemplateNoRight", resourceCulture); }
        }

        public static string ErrorTemplateNotExist
        {
            get { return ResourceManager.GetString("ErrorTemplateNotExist", resourceCulture); }
        }

        public static string ErrorUserAlreadyInList
        {
            get { return ResourceManager.GetString("ErrorUserAlreadyInList", resourceCulture); }
        }

        public static string ErrorUserCannotChangeOwnType
        {
            get { return ResourceManager.GetString("ErrorUserCannotChangeOwnType", resourceCulture); }
        }

        public static string ErrorUserDifferentSubDomain
        {
            get { return ResourceManager.GetString("ErrorUserDifferentSubDomain", resourceCulture); }
        }

        public static string ErrorUserIdNotUser
        {
            get { return ResourceManager.GetString("ErrorUserIdNotUser", resourceCulture); }
        }

        public static string ErrorUserNotExist
        {
            get { return ResourceManager.GetString("ErrorUserNotExist", resourceCulture); }
        }

        public static string ErrorUserOnlyServerAdministratorCanCreate
        {
            get { return ResourceManager.GetString("ErrorUserOnlyServerAdministratorCanCreate", resourceCulture); }
        }

        public static string ErrorUserOnlyServerAdministratorChangePublic
        {
            get { return ResourceManager.GetString("ErrorUserOnlyServerAdministratorChangePublic", resourceCulture); }
        }

        /// <summary>
        /// ErrorUsersLimitReached and WarningUsersLimitReached, near the end, differ only in prefix
        /// and are separate keys. Fetching one never returns the other.
        /// </summary>
        public static string ErrorUsersLimitReached
        {
            get { return ResourceManager.GetString("ErrorUsersLimitReached", resourceCulture); }
        }

        /// <summary>
        /// From here on, most names drop the "Error" prefix (ItemStartFailed,
        /// LicenseDomainMismatch, Meeting..., Template...). The lookup still uses the exact name,
        /// with case ignored.
        /// </summary>
        public static string ItemStartFailed
        {
            get { return ResourceManager.GetString("ItemStartFailed", resourceCulture); }
        }

        /// <summary>
        /// LicenseDomainMismatch and ErrorLicenseWrongFormat have different prefixes, so they sit
        /// apart in the resx and must be translated separately.
        /// </summary>
        public static string LicenseDomainMismatch
        {
            get { return ResourceManager.GetString("LicenseDomainMismatch", resourceCulture); }
        }

        public static string MeetingCannotDelete
        {
            get { return ResourceManager.GetString("MeetingCannotDelete", resourceCulture); }
        }

        /// <summary>
        /// MeetingEmptySubject has no "Error" prefix, while the task and decision keys
        /// ErrorTaskEmptySubjectDescription and ErrorDecisionEmptySubjectDescription do. Each is
        /// its own entry.
        /// </summary>
        public static string MeetingEmptySubject
        {
            get { return ResourceManager.GetString("MeetingEmptySubject", resourceCulture); }
        }

        public static string MeetingNotExist
        {
            get { return ResourceManager.GetString("MeetingNotExist", resourceCulture); }
        }

        public static string OwnerOnlyCanChangeSettings
        {
            get { return ResourceManager.GetString("OwnerOnlyCanChangeSettings", resourceCulture); }
        }

        public static string PublishOffline
        {
            get { return ResourceManager.GetString("PublishOffline", resourceCulture); }
        }

        /// <summary>
        /// RecurrentTaskErrorBody and RecurrentTaskErrorSubject are fetched separately, each with
        /// the Culture current at its own call. If Culture changes between the two reads, they can
        /// come back in different languages.
        /// </summary>
        public static string RecurrentTaskErrorBody
        {
            get { return ResourceManager.GetString("RecurrentTaskErrorBody", resourceCulture); }
        }

        public static string RecurrentTaskErrorSubject
        {
            get { return ResourceManager.GetString("RecurrentTaskErrorSubject", resourceCulture); }
        }

        /// <summary>
        /// The ScheduledReportErrorBody and ScheduledReportErrorSubject pair works the same way:
        /// two reads, two lookups, each using the Culture value current at that moment.
        /// </summary>
        public static string ScheduledReportErrorBody
        {
            get { return ResourceManager.GetString("ScheduledReportErrorBody", resourceCulture); }
        }

        public static string ScheduledReportErrorSubject
        {
            get { return ResourceManager.GetString("ScheduledReportErrorSubject", resourceCulture); }
        }

        public static string TaskChangeCreator
        {
            get { return ResourceManager.GetString("TaskChangeCreator", resourceCulture); }
        }

        /// <summary>
        /// TemplateExist and TemplateUpdateFailed carry no prefix and are matched by their exact
        /// names.
        /// </summary>
        public static string TemplateExist
        {
            get { return ResourceManager.GetString("TemplateExist", resourceCulture); }
        }

        public static string TemplateUpdateFailed
        {
            get { return ResourceManager.GetString("TemplateUpdateFailed", resourceCulture); }
        }

        /// <summary>
        /// UnauthorizedAccess and UnauthorizedAccessPerUser are separate keys, so the second is not
        /// a variant resolved from the first.
        /// </summary>
        public static string UnauthorizedAccess
        {
            get { return ResourceManager.GetString("UnauthorizedAccess", resourceCulture); }
        }

        public static string UnauthorizedAccessPerUser
        {
            get { return ResourceManager.GetString("UnauthorizedAccessPerUser", resourceCulture); }
        }

        /// <summary>
        /// Only a text key. If no resources load at all, GetString itself throws
        /// MissingManifestResourceException while reading this property.
        /// </summary>
        public static string UnhandledException
        {
            get { return ResourceManager.GetString("UnhandledException", resourceCulture); }
        }

        public static string UsersAreDisabled
        {
            get { return ResourceManager.GetString("UsersAreDisabled", resourceCulture); }
        }

        /// <summary>
        /// The Warning... keys begin here. The prefix is part of each key and changes nothing about
        /// how it is looked up.
        /// </summary>
        public static string WarningInvalidAuthUser
        {
            get { return ResourceManager.GetString("WarningInvalidAuthUser", resourceCulture); }
        }

        public static string WarningInvalidUserType
        {
            get { return ResourceManager.GetString("WarningInvalidUserType", resourceCulture); }
        }

        /// <summary>
        /// WarningLicensePeriodAboutExpired and WarningLicensePeriodExpired are two entries. A
        /// culture that defines only one of them returns its own text for that one and the parent
        /// or neutral text for the other.
        /// </summary>
        public static string WarningLicensePeriodAboutExpired
        {
            get { return ResourceManager.GetString("WarningLicensePeriodAboutExpired", resourceCulture); }
        }

        public static string WarningLicensePeriodExpired
        {
            get { return ResourceManager.GetString("WarningLicensePeriodExpired", resourceCulture); }
        }

        public static string WarningNoAuthUser
        {
            get { return ResourceManager.GetString("WarningNoAuthUser", resourceCulture); }
        }

        public static string WarningNotDelegate
        {
            get { return ResourceManager.GetString("WarningNotDelegate", resourceCulture); }
        }

        /// <summary>
        /// WarningUsersLimitAlmostReached, WarningUsersLimitReached and ErrorUsersLimitReached are
        /// three separate keys whose names share "UsersLimit".
        /// </summary>
        public static string WarningUsersLimitAlmostReached
        {
            get { return ResourceManager.GetString("WarningUsersLimitAlmostReached", resourceCulture); }
        }

        public static string WarningUsersLimitReached
        {
            // Like every property here, this one reads ResourceManager, so it creates the manager
            // if it is the first member touched.
            get { return ResourceManager.GetString("WarningUsersLimitReached", resourceCulture); }
        }
    }
}
