using System;
using System.Collections.Generic;

namespace SelraNia.Common.Logging
{
	/// <summary>
	/// The error codes a LogicException carries to the client: named values compared by their number,
	/// with the document codes in ServerErrorCodes.Doc and ServerErrorCodes.ParentDoc.
	/// </summary>
	[Serializable]
	public sealed class ServerErrorCodes : IEquatable<ServerErrorCodes>
	{
		/// <summary>
		/// Must stay above every instance field. Static initializers run in textual order, and each
		/// constructor locks and fills this dictionary, so a value created before it is assigned
		/// would throw and stop the type from initializing.
		/// </summary>
		private static readonly Dictionary<int, ServerErrorCodes> byCode = new Dictionary<int, ServerErrorCodes>();
		/// <summary>
		/// The code the next value gets. It starts at 0, so codes follow declaration order:
		/// GeneralError is 0, AW_NoItemsTofinedWithCurrentSearchConditions is 1 and
		/// ValidationFailure is 221.
		/// </summary>
		private static int next;

		/// <summary>
		/// Fixed at construction. A serialized copy carries this field over, which is why equality
		/// reads it and not the reference.
		/// </summary>
		private readonly int code;
		private readonly string name;

		/// <summary>
		/// Private, so only the fields below create values, each once, while the type initializes.
		/// Names are not checked for duplicates, and each call takes a fresh code.
		/// </summary>
		private ServerErrorCodes(string name)
		{
			this.name = name;
			// Every read and write of byCode goes under this same lock, here and in FromCode.
			lock (byCode)
			{
				// Post-increment: this value takes the current number and leaves the next one for
				// the following field. Inserting, removing or reordering a field renumbers every
				// value declared after it, so a code stored or sent earlier would map to another
				// name.
				code = next++;
				// Indexer assignment, so a repeated code would overwrite rather than throw. With
				// the counter above, no code repeats.
				byCode[code] = this;
			}
		}

		/// <summary>
		/// The number that is compared, hashed and converted to int. The name plays no part in
		/// equality.
		/// </summary>
		public int Code
		{
			get { return code; }
		}

		public string Name
		{
			get { return name; }
		}

		/// <summary>
		/// Turns a number back into its value. Any number with no value, negative or past the last
		/// one, yields GeneralError, so this never returns null. For example, 222 yields
		/// Doc.CancelByLogic and 230 yields GeneralError.
		/// </summary>
		public static ServerErrorCodes FromCode(int code)
		{
			ServerErrorCodes value;
			lock (byCode)
			{
				// TryGetValue leaves value null on a miss, so the fallback has to be explicit.
				return byCode.TryGetValue(code, out value) ? value : GeneralError;
			}
		}

		/// <summary>
		/// Compares by code, not by reference, so a deserialized copy, a separate object with the
		/// same code, still equals its static field. Two nulls are equal; null and a value are not.
		/// </summary>
		public static bool operator ==(ServerErrorCodes a, ServerErrorCodes b)
		{
			if (ReferenceEquals(a, b))
			{
				return true;
			}
			// The casts to object keep these null checks from calling this operator again, which
			// would recurse without end.
			if ((object)a == null || (object)b == null)
			{
				return false;
			}
			return a.code == b.code;
		}

		public static bool operator !=(ServerErrorCodes a, ServerErrorCodes b)
		{
			return !(a == b);
		}

		/// <summary>
		/// Null converts to 0, which is GeneralError's code, so a missing value and GeneralError
		/// send the same number and FromCode(0) reads back GeneralError.
		/// </summary>
		public static explicit operator int(ServerErrorCodes value)
		{
			return value == null ? 0 : value.code;
		}

		/// <summary>
		/// Same rule as ==: equal codes match, and a value never equals null.
		/// </summary>
		public bool Equals(ServerErrorCodes other)
		{
			return this == other;
		}

		/// <summary>
		/// A null or any other type becomes null through the as cast and so compares unequal.
		/// </summary>
		public override bool Equals(object obj)
		{
			return Equals(obj as ServerErrorCodes);
		}

		/// <summary>
		/// The code itself, so values that are equal by code hash alike, as Dictionary and HashSet
		/// keys need.
		/// </summary>
		public override int GetHashCode()
		{
			return code;
		}

		/// <summary>
		/// The name given at creation. The Doc and ParentDoc values keep their dotted form, for
		/// example "Doc.NotExists".
		/// </summary>
		public override string ToString()
		{
			return name;
		}

		/// <summary>
		/// Must stay first. Its code 0 is what FromCode returns for unknown numbers and what a null
		/// converts to.
		/// </summary>
		public static readonly ServerErrorCodes GeneralError = new ServerErrorCodes("GeneralError");
		/// <summary>
		/// From here on, order is numbering. Adding a value anywhere above the Doc fields also
		/// shifts their codes, now 222 to 229.
		/// </summary>
		public static readonly ServerErrorCodes AW_NoItemsTofinedWithCurrentSearchConditions = new ServerErrorCodes("AW_NoItemsTofinedWithCurrentSearchConditions");
		public static readonly ServerErrorCodes AccessDenied = new ServerErrorCodes("AccessDenied");
		public static readonly ServerErrorCodes AccessDeniedException = new ServerErrorCodes("AccessDeniedException");
		public static readonly ServerErrorCodes ActiontCreateWrongObjectOrder = new ServerErrorCodes("ActiontCreateWrongObjectOrder");
		public static readonly ServerErrorCodes ActiontDisabledUser = new ServerErrorCodes("ActiontDisabledUser");
		public static readonly ServerErrorCodes ActiontDocFreeze = new ServerErrorCodes("ActiontDocFreeze");
		public static readonly ServerErrorCodes ActiontDocNotOwner = new ServerErrorCodes("ActiontDocNotOwner");
		public static readonly ServerErrorCodes ActiontErrorCancelByLogic = new ServerErrorCodes("ActiontErrorCancelByLogic");
		public static readonly ServerErrorCodes ActiontExecutePermission = new ServerErrorCodes("ActiontExecutePermission");
		public static readonly ServerErrorCodes ActiontMaxDocUsers = new ServerErrorCodes("ActiontMaxDocUsers");
		public static readonly ServerErrorCodes ActiontMissingParameters = new ServerErrorCodes("ActiontMissingParameters");
		public static readonly ServerErrorCodes ActiontModifyCustom = new ServerErrorCodes("ActiontModifyCustom");
		public static readonly ServerErrorCodes ActiontParamMissmatch = new ServerErrorCodes("ActiontParamMissmatch");
		public static readonly ServerErrorCodes ActiontUserAlreadyInList = new ServerErrorCodes("ActiontUserAlreadyInList");
		public static readonly ServerErrorCodes ActivatingExternalFormError = new ServerErrorCodes("ActivatingExternalFormError");
		public static readonly ServerErrorCodes AlreadyExist = new ServerErrorCodes("AlreadyExist");
		public static readonly ServerErrorCodes AttachmentAlreadyLocked = new ServerErrorCodes("AttachmentAlreadyLocked");
		public static readonly ServerErrorCodes AttachmentExtentionNotWhiteList = new ServerErrorCodes("AttachmentExtentionNotWhiteList");
		public static readonly ServerErrorCodes AttachmentNotAllowed = new ServerErrorCodes("AttachmentNotAllowed");
		public static readonly ServerErrorCodes AttachmentNotAllowedByConfiguration = new ServerErrorCodes("AttachmentNotAllowedByConfiguration");
		public static readonly ServerErrorCodes AttachmentSizeTooBig = new ServerErrorCodes("AttachmentSizeTooBig");
		public static readonly ServerErrorCodes AttachmentsNotAllowed = new ServerErrorCodes("AttachmentsNotAllowed");
		public static readonly ServerErrorCodes AuthFailed = new ServerErrorCodes("AuthFailed");
		public static readonly ServerErrorCodes Authorization = new ServerErrorCodes("Authorization");
		public static readonly ServerErrorCodes AutoInsertionInProgress = new ServerErrorCodes("AutoInsertionInProgress");
		public static readonly ServerErrorCodes BizLogicError = new ServerErrorCodes("BizLogicError");
		public static readonly ServerErrorCodes BusinessLogicCancelled = new ServerErrorCodes("BusinessLogicCancelled");
		public static readonly ServerErrorCodes BusinessRuleException = new ServerErrorCodes("BusinessRuleException");
		public static readonly ServerErrorCodes CancelByEvent = new ServerErrorCodes("CancelByEvent");
		public static readonly ServerErrorCodes CancelByLogic = new ServerErrorCodes("CancelByLogic");
		public static readonly ServerErrorCodes CancelByProcessor = new ServerErrorCodes("CancelByProcessor");
		public static readonly ServerErrorCodes CancelledByLogic = new ServerErrorCodes("CancelledByLogic");
		public static readonly ServerErrorCodes CannotDeleteRowLocked = new ServerErrorCodes("CannotDeleteRowLocked");
		public static readonly ServerErrorCodes CannotSaveList = new ServerErrorCodes("CannotSaveList");
		public static readonly ServerErrorCodes CannotUpdate = new ServerErrorCodes("CannotUpdate");
		public static readonly ServerErrorCodes CircularDependency = new ServerErrorCodes("CircularDependency");
		public static readonly ServerErrorCodes CircularDocReference = new ServerErrorCodes("CircularDocReference");
		public static readonly ServerErrorCodes CircularReferenceFound = new ServerErrorCodes("CircularReferenceFound");
		public static readonly ServerErrorCodes ClientIsNotSupported = new ServerErrorCodes("ClientIsNotSupported");
		public static readonly ServerErrorCodes DBProblem = new ServerErrorCodes("DBProblem");
		public static readonly ServerErrorCodes DataBinding_FailedExtractingRecipients = new ServerErrorCodes("DataBinding_FailedExtractingRecipients");
		public static readonly ServerErrorCodes DataIntegrityException = new ServerErrorCodes("DataIntegrityException");
		public static readonly ServerErrorCodes DeleteExternalDraftItemError = new ServerErrorCodes("DeleteExternalDraftItemError");
		public static readonly ServerErrorCodes DisabledUsers = new ServerErrorCodes("DisabledUsers");
		public static readonly ServerErrorCodes DocAttachmentIDDoesNotExist = new ServerErrorCodes("DocAttachmentIDDoesNotExist");
		public static readonly ServerErrorCodes DocCannotUpdate = new ServerErrorCodes("DocCannotUpdate");
		public static readonly ServerErrorCodes DocExceedsUserLimit = new ServerErrorCodes("DocExceedsUserLimit");
		public static readonly ServerErrorCodes DocFieldEditDisabled = new ServerErrorCodes("DocFieldEditDisabled");
		public static readonly ServerErrorCodes DocMissing = new ServerErrorCodes("DocMissing");
		public static readonly ServerErrorCodes DocNoPermission = new ServerErrorCodes("DocNoPermission");
		public static readonly ServerErrorCodes DocNotAccessible = new ServerErrorCodes("DocNotAccessible");
		public static readonly ServerErrorCodes DocStatusChanged = new ServerErrorCodes("DocStatusChanged");
		public static readonly ServerErrorCodes DocStatusInvalid = new ServerErrorCodes("DocStatusInvalid");
		public static readonly ServerErrorCodes DocumentProperitiesInvalidXml = new ServerErrorCodes("DocumentProperitiesInvalidXml");
		public static readonly ServerErrorCodes DuplicateValue = new ServerErrorCodes("DuplicateValue");
		public static readonly ServerErrorCodes EmailIncorrectFormat = new ServerErrorCodes("EmailIncorrectFormat");
		public static readonly ServerErrorCodes EmptyDcoRecipient = new ServerErrorCodes("EmptyDcoRecipient");
		/// <summary>
		/// Names that read alike, such as EntityDoesNotExist, EntityDoesntExist and EntityNotExist,
		/// are separate values with separate codes and never compare equal.
		/// </summary>
		public static readonly ServerErrorCodes EntityDoesNotExist = new ServerErrorCodes("EntityDoesNotExist");
		public static readonly ServerErrorCodes EntityDoesntExist = new ServerErrorCodes("EntityDoesntExist");
		public static readonly ServerErrorCodes EntityNotExist = new ServerErrorCodes("EntityNotExist");
		public static readonly ServerErrorCodes EntityNotFound = new ServerErrorCodes("EntityNotFound");
		public static readonly ServerErrorCodes EntityWithIdenticalNameexists = new ServerErrorCodes("EntityWithIdenticalNameexists");
		public static readonly ServerErrorCodes ErorrCanceled = new ServerErrorCodes("ErorrCanceled");
		public static readonly ServerErrorCodes ErorrForbidden = new ServerErrorCodes("ErorrForbidden");
		public static readonly ServerErrorCodes ErrorAccessNotAllowed = new ServerErrorCodes("ErrorAccessNotAllowed");
		public static readonly ServerErrorCodes ErrorBreakConstraints = new ServerErrorCodes("ErrorBreakConstraints");
		public static readonly ServerErrorCodes ErrorCancelByLogic = new ServerErrorCodes("ErrorCancelByLogic");
		public static readonly ServerErrorCodes ErrorCannotUseRecordName = new ServerErrorCodes("ErrorCannotUseRecordName");
		public static readonly ServerErrorCodes ErrorDuplicatedEntityName = new ServerErrorCodes("ErrorDuplicatedEntityName");
		public static readonly ServerErrorCodes ErrorDuplicatedFolderName = new ServerErrorCodes("ErrorDuplicatedFolderName");
		public static readonly ServerErrorCodes ErrorEntityNotExist = new ServerErrorCodes("ErrorEntityNotExist");
		public static readonly ServerErrorCodes ErrorInvalidDate = new ServerErrorCodes("ErrorInvalidDate");
		public static readonly ServerErrorCodes ErrorLicenseWrongFormat = new ServerErrorCodes("ErrorLicenseWrongFormat");
		public static readonly ServerErrorCodes ErrorLogicReturnedFalse = new ServerErrorCodes("ErrorLogicReturnedFalse");
		public static readonly ServerErrorCodes ErrorMultiUserSelection = new ServerErrorCodes("ErrorMultiUserSelection");
		public static readonly ServerErrorCodes ErrorNoDate = new ServerErrorCodes("ErrorNoDate");
		public static readonly ServerErrorCodes ErrorNoReceip = new ServerErrorCodes("ErrorNoReceip");
		public static readonly ServerErrorCodes ErrorRenameFolder = new ServerErrorCodes("ErrorRenameFolder");
		public static readonly ServerErrorCodes ErrorRetrievingTemplateData = new ServerErrorCodes("ErrorRetrievingTemplateData");
		public static readonly ServerErrorCodes ExceedMaxUsers = new ServerErrorCodes("ExceedMaxUsers");
		public static readonly ServerErrorCodes FieldAppearsMoreThanOnce = new ServerErrorCodes("FieldAppearsMoreThanOnce");
		public static readonly ServerErrorCodes FieldEmptyOrInvalid = new ServerErrorCodes("FieldEmptyOrInvalid");
		public static readonly ServerErrorCodes FieldIdsListMismatch = new ServerErrorCodes("FieldIdsListMismatch");
		public static readonly ServerErrorCodes FieldIsRequired = new ServerErrorCodes("FieldIsRequired");
		public static readonly ServerErrorCodes FieldLookupParentNotInTemplate = new ServerErrorCodes("FieldLookupParentNotInTemplate");
		public static readonly ServerErrorCodes FieldNotExist = new ServerErrorCodes("FieldNotExist");
		public static readonly ServerErrorCodes FieldNotLookup = new ServerErrorCodes("FieldNotLookup");
		public static readonly ServerErrorCodes FieldTypeCannotBeChanged = new ServerErrorCodes("FieldTypeCannotBeChanged");
		public static readonly ServerErrorCodes FileNotExist = new ServerErrorCodes("FileNotExist");
		public static readonly ServerErrorCodes FileTypeNotSupportedInViewer = new ServerErrorCodes("FileTypeNotSupportedInViewer");
		public static readonly ServerErrorCodes ForbidTaskFwd = new ServerErrorCodes("ForbidTaskFwd");
		/// <summary>
		/// A value of its own with code 92, not GeneralError; the two never compare equal.
		/// </summary>
		public static readonly ServerErrorCodes GENERAL_ERROR_CODE = new ServerErrorCodes("GENERAL_ERROR_CODE");
		public static readonly ServerErrorCodes GeneralAppError = new ServerErrorCodes("GeneralAppError");
		public static readonly ServerErrorCodes Generate = new ServerErrorCodes("Generate");
		public static readonly ServerErrorCodes GetExternalFormListFailed = new ServerErrorCodes("GetExternalFormListFailed");
		public static readonly ServerErrorCodes GroupDuplicateName = new ServerErrorCodes("GroupDuplicateName");
		public static readonly ServerErrorCodes GroupMemberExist = new ServerErrorCodes("GroupMemberExist");
		public static readonly ServerErrorCodes GroupMustHaveName = new ServerErrorCodes("GroupMustHaveName");
		public static readonly ServerErrorCodes GroupNameDuplicate = new ServerErrorCodes("GroupNameDuplicate");
		public static readonly ServerErrorCodes HashMismatch = new ServerErrorCodes("HashMismatch");
		public static readonly ServerErrorCodes HideDecisionTrackingNoSolution = new ServerErrorCodes("HideDecisionTrackingNoSolution");
		public static readonly ServerErrorCodes IllegalUserOperation = new ServerErrorCodes("IllegalUserOperation");
		public static readonly ServerErrorCodes InsufficientRights = new ServerErrorCodes("InsufficientRights");
		public static readonly ServerErrorCodes InvalidAccessRightChange = new ServerErrorCodes("InvalidAccessRightChange");
		public static readonly ServerErrorCodes InvalidData = new ServerErrorCodes("InvalidData");
		public static readonly ServerErrorCodes InvalidField = new ServerErrorCodes("InvalidField");
		public static readonly ServerErrorCodes InvalidFieldChange = new ServerErrorCodes("InvalidFieldChange");
		public static readonly ServerErrorCodes InvalidFieldType = new ServerErrorCodes("InvalidFieldType");
		public static readonly ServerErrorCodes InvalidOperation = new ServerErrorCodes("InvalidOperation");
		public static readonly ServerErrorCodes InvalidOwner = new ServerErrorCodes("InvalidOwner");
		public static readonly ServerErrorCodes InvalidParameter = new ServerErrorCodes("InvalidParameter");
		public static readonly ServerErrorCodes InvalidParameters = new ServerErrorCodes("InvalidParameters");
		public static readonly ServerErrorCodes InvalidStatus = new ServerErrorCodes("InvalidStatus");
		public static readonly ServerErrorCodes InvalidTemplateID = new ServerErrorCodes("InvalidTemplateID");
		public static readonly ServerErrorCodes InvalidTemplateInitiator = new ServerErrorCodes("InvalidTemplateInitiator");
		public static readonly ServerErrorCodes InvalidUser = new ServerErrorCodes("InvalidUser");
		public static readonly ServerErrorCodes InvalidXml = new ServerErrorCodes("InvalidXml");
		public static readonly ServerErrorCodes LackOfRights = new ServerErrorCodes("LackOfRights");
		public static readonly ServerErrorCodes LicenseDomainMismatch = new ServerErrorCodes("LicenseDomainMismatch");
		public static readonly ServerErrorCodes LicenseDomainNotMatch = new ServerErrorCodes("LicenseDomainNotMatch");
		public static readonly ServerErrorCodes LicenseDomainPeriod = new ServerErrorCodes("LicenseDomainPeriod");
		public static readonly ServerErrorCodes LicenseExpired = new ServerErrorCodes("LicenseExpired");
		public static readonly ServerErrorCodes LicenseLastsUpgradeDate = new ServerErrorCodes("LicenseLastsUpgradeDate");
		public static readonly ServerErrorCodes LogicCancel = new ServerErrorCodes("LogicCancel");
		public static readonly ServerErrorCodes LogicCanceled = new ServerErrorCodes("LogicCanceled");
		public static readonly ServerErrorCodes LogicError = new ServerErrorCodes("LogicError");
		public static readonly ServerErrorCodes LookupFieldParentLookupId = new ServerErrorCodes("LookupFieldParentLookupId");
		public static readonly ServerErrorCodes LookupFieldParentValueNotInParentField = new ServerErrorCodes("LookupFieldParentValueNotInParentField");
		public static readonly ServerErrorCodes LookupIdEnabled = new ServerErrorCodes("LookupIdEnabled");
		public static readonly ServerErrorCodes LookupIdNotFound = new ServerErrorCodes("LookupIdNotFound");
		public static readonly ServerErrorCodes LookupNoValues = new ServerErrorCodes("LookupNoValues");
		public static readonly ServerErrorCodes MESSAGE_CODE = new ServerErrorCodes("MESSAGE_CODE");
		public static readonly ServerErrorCodes MaxNumberOfRequestExceeded = new ServerErrorCodes("MaxNumberOfRequestExceeded");
		public static readonly ServerErrorCodes MaxNumberOfRequestsExceeded = new ServerErrorCodes("MaxNumberOfRequestsExceeded");
		public static readonly ServerErrorCodes MaxPrincipalConstraint = new ServerErrorCodes("MaxPrincipalConstraint");
		public static readonly ServerErrorCodes MissingCompleteRequiredResponse = new ServerErrorCodes("MissingCompleteRequiredResponse");
		public static readonly ServerErrorCodes MissingMendatoryField = new ServerErrorCodes("MissingMendatoryField");
		public static readonly ServerErrorCodes MissingParameter = new ServerErrorCodes("MissingParameter");
		public static readonly ServerErrorCodes MissingRequiredField = new ServerErrorCodes("MissingRequiredField");
		public static readonly ServerErrorCodes MissingRequiredValue = new ServerErrorCodes("MissingRequiredValue");
		public static readonly ServerErrorCodes NO_PERMISSIONS = new ServerErrorCodes("NO_PERMISSIONS");
		public static readonly ServerErrorCodes NoDataInView = new ServerErrorCodes("NoDataInView");
		public static readonly ServerErrorCodes NoDocFound = new ServerErrorCodes("NoDocFound");
		public static readonly ServerErrorCodes NoDocPermission = new ServerErrorCodes("NoDocPermission");
		public static readonly ServerErrorCodes NoFieldsProvided = new ServerErrorCodes("NoFieldsProvided");
		public static readonly ServerErrorCodes NoLicenseToAdd = new ServerErrorCodes("NoLicenseToAdd");
		public static readonly ServerErrorCodes NoLicenseToAddSolutions = new ServerErrorCodes("NoLicenseToAddSolutions");
		public static readonly ServerErrorCodes NoModifyRightsForOwnerOrCreator = new ServerErrorCodes("NoModifyRightsForOwnerOrCreator");
		public static readonly ServerErrorCodes NoModifyRightsFromSystemAll = new ServerErrorCodes("NoModifyRightsFromSystemAll");
		public static readonly ServerErrorCodes NoPemissions = new ServerErrorCodes("NoPemissions");
		public static readonly ServerErrorCodes NoPermission = new ServerErrorCodes("NoPermission");
		public static readonly ServerErrorCodes NoPermissionsException = new ServerErrorCodes("NoPermissionsException");
		public static readonly ServerErrorCodes NoRightOnObject = new ServerErrorCodes("NoRightOnObject");
		public static readonly ServerErrorCodes NoRightsForTemplate = new ServerErrorCodes("NoRightsForTemplate");
		public static readonly ServerErrorCodes NoSuchFolder = new ServerErrorCodes("NoSuchFolder");
		public static readonly ServerErrorCodes NoUsersFound = new ServerErrorCodes("NoUsersFound");
		public static readonly ServerErrorCodes NotValid = new ServerErrorCodes("NotValid");
		public static readonly ServerErrorCodes NullObject = new ServerErrorCodes("NullObject");
		public static readonly ServerErrorCodes ObjectDoesNotExist = new ServerErrorCodes("ObjectDoesNotExist");
		public static readonly ServerErrorCodes ObjectNotFound = new ServerErrorCodes("ObjectNotFound");
		public static readonly ServerErrorCodes ObjectServerLogic = new ServerErrorCodes("ObjectServerLogic");
		public static readonly ServerErrorCodes OldClientVersion = new ServerErrorCodes("OldClientVersion");
		public static readonly ServerErrorCodes OperationCancelled = new ServerErrorCodes("OperationCancelled");
		public static readonly ServerErrorCodes OperationCancelled_ExitPoint = new ServerErrorCodes("OperationCancelled_ExitPoint");
		public static readonly ServerErrorCodes OperationDisallowedByLicense = new ServerErrorCodes("OperationDisallowedByLicense");
		public static readonly ServerErrorCodes PermissionDenied = new ServerErrorCodes("PermissionDenied");
		public static readonly ServerErrorCodes PrincipalIDNotUser = new ServerErrorCodes("PrincipalIDNotUser");
		public static readonly ServerErrorCodes PrincipalInvalidXml = new ServerErrorCodes("PrincipalInvalidXml");
		public static readonly ServerErrorCodes PrincipalNotExist = new ServerErrorCodes("PrincipalNotExist");
		public static readonly ServerErrorCodes PrincipalNotGroup = new ServerErrorCodes("PrincipalNotGroup");
		public static readonly ServerErrorCodes PrincipalNotMember = new ServerErrorCodes("PrincipalNotMember");
		public static readonly ServerErrorCodes PrincipalTypeReadOnly = new ServerErrorCodes("PrincipalTypeReadOnly");
		public static readonly ServerErrorCodes ProblemToSplitOneUser = new ServerErrorCodes("ProblemToSplitOneUser");
		public static readonly ServerErrorCodes ProblemWithSaveItemSubItem = new ServerErrorCodes("ProblemWithSaveItemSubItem");
		public static readonly ServerErrorCodes ProblemWithSplitToRecipients = new ServerErrorCodes("ProblemWithSplitToRecipients");
		public static readonly ServerErrorCodes RequestPreValidationFailed = new ServerErrorCodes("RequestPreValidationFailed");
		public static readonly ServerErrorCodes SameNameView_Error = new ServerErrorCodes("SameNameView_Error");
		public static readonly ServerErrorCodes SearchNotFound = new ServerErrorCodes("SearchNotFound");
		public static readonly ServerErrorCodes SecurityConstraintViolation = new ServerErrorCodes("SecurityConstraintViolation");
		public static readonly ServerErrorCodes SingleLookupFilterValueIsInvalid = new ServerErrorCodes("SingleLookupFilterValueIsInvalid");
		public static readonly ServerErrorCodes SitaAdminEmailNotValid = new ServerErrorCodes("SitaAdminEmailNotValid");
		public static readonly ServerErrorCodes SourceFolderNotExist = new ServerErrorCodes("SourceFolderNotExist");
		public static readonly ServerErrorCodes SplitRecipientError = new ServerErrorCodes("SplitRecipientError");
		public static readonly ServerErrorCodes TaskCancelByLogicPoints = new ServerErrorCodes("TaskCancelByLogicPoints");
		public static readonly ServerErrorCodes TaskCannotBeUpdated = new ServerErrorCodes("TaskCannotBeUpdated");
		public static readonly ServerErrorCodes TaskCannotUpdate = new ServerErrorCodes("TaskCannotUpdate");
		public static readonly ServerErrorCodes TaskChangeCreatorAnother = new ServerErrorCodes("TaskChangeCreatorAnother");
		public static readonly ServerErrorCodes TaskChangeCreatorDraftOnly = new ServerErrorCodes("TaskChangeCreatorDraftOnly");
		public static readonly ServerErrorCodes TaskChangeTemplateNotAllow = new ServerErrorCodes("TaskChangeTemplateNotAllow");
		public static readonly ServerErrorCodes TaskCompleteDateBeforeStart = new ServerErrorCodes("TaskCompleteDateBeforeStart");
		public static readonly ServerErrorCodes TaskEmptySubjectDescription = new ServerErrorCodes("TaskEmptySubjectDescription");
		public static readonly ServerErrorCodes TaskExceedMaxUsers = new ServerErrorCodes("TaskExceedMaxUsers");
		public static readonly ServerErrorCodes TaskNoPermissionDuplicate = new ServerErrorCodes("TaskNoPermissionDuplicate");
		public static readonly ServerErrorCodes TaskNoRecipients = new ServerErrorCodes("TaskNoRecipients");
		public static readonly ServerErrorCodes TaskParentStatusNotDraft = new ServerErrorCodes("TaskParentStatusNotDraft");
		public static readonly ServerErrorCodes TaskUpdateCancelled = new ServerErrorCodes("TaskUpdateCancelled");
		public static readonly ServerErrorCodes TemplateDisabled = new ServerErrorCodes("TemplateDisabled");
		public static readonly ServerErrorCodes TemplateFieldPrivateAttached = new ServerErrorCodes("TemplateFieldPrivateAttached");
		public static readonly ServerErrorCodes TemplateNameConflict = new ServerErrorCodes("TemplateNameConflict");
		public static readonly ServerErrorCodes TemplateNotExist = new ServerErrorCodes("TemplateNotExist");
		public static readonly ServerErrorCodes TemplateUnauthorizedAccess = new ServerErrorCodes("TemplateUnauthorizedAccess");
		public static readonly ServerErrorCodes Template_Was_Changed = new ServerErrorCodes("Template_Was_Changed");
		public static readonly ServerErrorCodes UnauthorizedAccess = new ServerErrorCodes("UnauthorizedAccess");
		public static readonly ServerErrorCodes UnauthorizedOperation = new ServerErrorCodes("UnauthorizedOperation");
		public static readonly ServerErrorCodes UncaughtException = new ServerErrorCodes("UncaughtException");
		public static readonly ServerErrorCodes UndefinedTableValue = new ServerErrorCodes("UndefinedTableValue");
		public static readonly ServerErrorCodes UnknownError = new ServerErrorCodes("UnknownError");
		public static readonly ServerErrorCodes UpdateNotExistDoc = new ServerErrorCodes("UpdateNotExistDoc");
		public static readonly ServerErrorCodes UserAlreadyInList = new ServerErrorCodes("UserAlreadyInList");
		public static readonly ServerErrorCodes UserDefined = new ServerErrorCodes("UserDefined");
		public static readonly ServerErrorCodes UserDifferentSubDomain = new ServerErrorCodes("UserDifferentSubDomain");
		public static readonly ServerErrorCodes UserDoesNotExist = new ServerErrorCodes("UserDoesNotExist");
		public static readonly ServerErrorCodes UserDoesntHaveCapability = new ServerErrorCodes("UserDoesntHaveCapability");
		public static readonly ServerErrorCodes UserNoRowsAffected = new ServerErrorCodes("UserNoRowsAffected");
		public static readonly ServerErrorCodes UserNotExist = new ServerErrorCodes("UserNotExist");
		public static readonly ServerErrorCodes UserNotOnline = new ServerErrorCodes("UserNotOnline");
		public static readonly ServerErrorCodes UserValidatorUserAlreadyAssigned = new ServerErrorCodes("UserValidatorUserAlreadyAssigned");
		public static readonly ServerErrorCodes UsersAreDisabled = new ServerErrorCodes("UsersAreDisabled");
		public static readonly ServerErrorCodes UsersLimitReached = new ServerErrorCodes("UsersLimitReached");
		public static readonly ServerErrorCodes Validation = new ServerErrorCodes("Validation");
		public static readonly ServerErrorCodes ValidationFailure = new ServerErrorCodes("ValidationFailure");

		/// <summary>
		/// Created in the outer class after all public values, so they take codes 222 to 229 when
		/// this type initializes and FromCode finds them at once. If built inside Doc or ParentDoc,
		/// they would be numbered only when that nested type initializes, so their codes would
		/// depend on which of the two is touched first, and FromCode would not know them before
		/// that.
		/// </summary>
		private static readonly ServerErrorCodes DocCancelByLogic = new ServerErrorCodes("Doc.CancelByLogic");
		private static readonly ServerErrorCodes DocInvalidOperation = new ServerErrorCodes("Doc.InvalidOperation");
		private static readonly ServerErrorCodes DocNoDraft = new ServerErrorCodes("Doc.NoDraft");
		private static readonly ServerErrorCodes DocNoExecutePermission = new ServerErrorCodes("Doc.NoExecutePermission");
		private static readonly ServerErrorCodes DocNotExists = new ServerErrorCodes("Doc.NotExists");
		private static readonly ServerErrorCodes DocSameFolder = new ServerErrorCodes("Doc.SameFolder");
		private static readonly ServerErrorCodes DocUpdatePermissions = new ServerErrorCodes("Doc.UpdatePermissions");
		/// <summary>
		/// The last value, with code 229, which makes 230 values in all.
		/// </summary>
		private static readonly ServerErrorCodes ParentDocDontExists = new ServerErrorCodes("ParentDoc.DontExists");

		/// <summary>Codes of errors about a document.</summary>
		public static class Doc
		{
			/// <summary>
			/// These copy references to the outer private fields, so Doc.CancelByLogic is the same
			/// object as DocCancelByLogic, with code 222.
			/// </summary>
			public static readonly ServerErrorCodes CancelByLogic = DocCancelByLogic;
			public static readonly ServerErrorCodes InvalidOperation = DocInvalidOperation;
			public static readonly ServerErrorCodes NoDraft = DocNoDraft;
			public static readonly ServerErrorCodes NoExecutePermission = DocNoExecutePermission;
			public static readonly ServerErrorCodes NotExists = DocNotExists;
			public static readonly ServerErrorCodes SameFolder = DocSameFolder;
			public static readonly ServerErrorCodes UpdatePermissions = DocUpdatePermissions;
		}

		/// <summary>Codes of errors about a parent document.</summary>
		public static class ParentDoc
		{
			/// <summary>
			/// The same object as ParentDocDontExists, with code 229.
			/// </summary>
			public static readonly ServerErrorCodes DontExists = ParentDocDontExists;
		}
	}
}
