namespace SelraNia.Server.Common.Resources
{
    public partial class Strings
    {
        public static string EmptyNumberBetweenCommas => ResourceManager.GetString("EmptyNumberBetweenCommas", resourceCulture);

        public static string EmptyTasksView => ResourceManager.GetString("EmptyTasksView", resourceCulture);

        public static string en_US => ResourceManager.GetString("en-US", resourceCulture);

        public static string Enabled => ResourceManager.GetString("Enabled", resourceCulture);

        public static string EnableScheduling => ResourceManager.GetString("EnableScheduling", resourceCulture);

        public static string EndAfter => ResourceManager.GetString("EndAfter", resourceCulture);

        public static string EndBy => ResourceManager.GetString("EndBy", resourceCulture);

        public static string EndDate => ResourceManager.GetString("EndDate", resourceCulture);

        public static string EndDateBeforeStartDate => ResourceManager.GetString("EndDateBeforeStartDate", resourceCulture);

        public static string EnebleTextWrappinginFieldHeaders => ResourceManager.GetString("EnebleTextWrappinginFieldHeaders", resourceCulture);

        public static string EnebleTextWrappinginFieldValues => ResourceManager.GetString("EnebleTextWrappinginFieldValues", resourceCulture);

        public static string English => ResourceManager.GetString("English", resourceCulture);

        public static string EnterToken => ResourceManager.GetString("EnterToken", resourceCulture);

        public static string EnterUrl => ResourceManager.GetString("EnterUrl", resourceCulture);

        public static string EnterUsers => ResourceManager.GetString("EnterUsers", resourceCulture);

        public static string Environment => ResourceManager.GetString("Environment", resourceCulture);

        public static string eq => ResourceManager.GetString("eq", resourceCulture);

        public static string Error => ResourceManager.GetString("Error", resourceCulture);

        public static string ErrorDuplicateStepIdInWorkflow => ResourceManager.GetString("ErrorDuplicateStepIdInWorkflow", resourceCulture);

        public static string ErrorExternalFormInactiveTemplate => ResourceManager.GetString("ErrorExternalFormInactiveTemplate", resourceCulture);

        public static string ErrorHasOccurredInItems_ => ResourceManager.GetString("ErrorHasOccurredInItems_", resourceCulture);

        public static string ErrorIdsWorkflowNotInfieldLookupValues => ResourceManager.GetString("ErrorIdsWorkflowNotInfieldLookupValues", resourceCulture);

        public static string ErrorList => ResourceManager.GetString("ErrorList", resourceCulture);

        public static string ErrorLoadingAttachment => ResourceManager.GetString("ErrorLoadingAttachment", resourceCulture);

        public static string ErrorLoadingAttachmentReject => ResourceManager.GetString("ErrorLoadingAttachmentReject", resourceCulture);

        public static string ErrorMissingStepsInWorkflow => ResourceManager.GetString("ErrorMissingStepsInWorkflow", resourceCulture);

        public static string Errors => ResourceManager.GetString("Errors", resourceCulture);

        public static string ErrorSavingItem => ResourceManager.GetString("ErrorSavingItem", resourceCulture);

        public static string ErrorStageInactiveTemplate => ResourceManager.GetString("ErrorStageInactiveTemplate", resourceCulture);

        public static string ErrorTitle => ResourceManager.GetString("ErrorTitle", resourceCulture);

        public static string ErrorWithFileType => ResourceManager.GetString("ErrorWithFileType", resourceCulture);

        public static string ErrorWorkflowFieldNotInFields => ResourceManager.GetString("ErrorWorkflowFieldNotInFields", resourceCulture);

        public static string Every => ResourceManager.GetString("Every", resourceCulture);

        public static string Everyone => ResourceManager.GetString("Everyone", resourceCulture);

        public static string Excel => ResourceManager.GetString("Excel", resourceCulture);

        public static string ExcelTaskWithRichText => ResourceManager.GetString("ExcelTaskWithRichText", resourceCulture);

        public static string ExistingItem => ResourceManager.GetString("ExistingItem", resourceCulture);

        public static string ExistingItems => ResourceManager.GetString("ExistingItems", resourceCulture);

        public static string ExistingRange => ResourceManager.GetString("ExistingRange", resourceCulture);

        public static string ExistingResponseFields => ResourceManager.GetString("ExistingResponseFields", resourceCulture);

        public static string Exists => ResourceManager.GetString("Exists", resourceCulture);

        public static string Exit => ResourceManager.GetString("Exit", resourceCulture);

        public static string ExitNoSave => ResourceManager.GetString("ExitNoSave", resourceCulture);

        public static string ExitPoints => ResourceManager.GetString("ExitPoints", resourceCulture);

        public static string Expand => ResourceManager.GetString("Expand", resourceCulture);

        public static string ExpandGrid => ResourceManager.GetString("ExpandGrid", resourceCulture);

        public static string Export => ResourceManager.GetString("Export", resourceCulture);

        public static string ExportAttachments => ResourceManager.GetString("ExportAttachments", resourceCulture);

        public static string ExportDelegates => ResourceManager.GetString("ExportDelegates", resourceCulture);

        public static string ExportEmptyExcelPrompt => ResourceManager.GetString("ExportEmptyExcelPrompt", resourceCulture);

        public static string ExportExternalUsers => ResourceManager.GetString("ExportExternalUsers", resourceCulture);

        public static string ExportFormat => ResourceManager.GetString("ExportFormat", resourceCulture);

        public static string ExportHierarchy => ResourceManager.GetString("ExportHierarchy", resourceCulture);

        public static string ExportPath => ResourceManager.GetString("ExportPath", resourceCulture);

        public static string ExportReportSelectUser => ResourceManager.GetString("ExportReportSelectUser", resourceCulture);

        public static string ExportTemplate => ResourceManager.GetString("ExportTemplate", resourceCulture);

        public static string ExportToExcel => ResourceManager.GetString("ExportToExcel", resourceCulture);

        public static string ExportToPDF => ResourceManager.GetString("ExportToPDF", resourceCulture);

        public static string ExportType => ResourceManager.GetString("ExportType", resourceCulture);

        public static string ExportWithRequiredFields => ResourceManager.GetString("ExportWithRequiredFields", resourceCulture);

        public static string external_process_bridge => ResourceManager.GetString("external_process_bridge", resourceCulture);

        public static string ExternalFormCreateNew => ResourceManager.GetString("ExternalFormCreateNew", resourceCulture);

        public static string ExternalFormDraftItemMsg => ResourceManager.GetString("ExternalFormDraftItemMsg", resourceCulture);

        public static string ExternalFormErrorMsg_Load => ResourceManager.GetString("ExternalFormErrorMsg_Load", resourceCulture);

        public static string ExternalFormErrorMsg_Save => ResourceManager.GetString("ExternalFormErrorMsg_Save", resourceCulture);

        public static string ExternalForms => ResourceManager.GetString("ExternalForms", resourceCulture);

        public static string ExternalFormSentSuccess => ResourceManager.GetString("ExternalFormSentSuccess", resourceCulture);

        public static string Failed => ResourceManager.GetString("Failed", resourceCulture);

        public static string Favorite => ResourceManager.GetString("Favorite", resourceCulture);

        public static string Favorites => ResourceManager.GetString("Favorites", resourceCulture);

        public static string Feature => ResourceManager.GetString("Feature", resourceCulture);

        public static string FeatureUsageReport => ResourceManager.GetString("FeatureUsageReport", resourceCulture);

        public static string February => ResourceManager.GetString("February", resourceCulture);

        public static string Field => ResourceManager.GetString("Field", resourceCulture);

        public static string FieldID => ResourceManager.GetString("FieldID", resourceCulture);

        public static string FieldIDs => ResourceManager.GetString("FieldIDs", resourceCulture);

        public static string FieldInRow => ResourceManager.GetString("FieldInRow", resourceCulture);

        public static string FieldMissing => ResourceManager.GetString("FieldMissing", resourceCulture);

        public static string FieldProperties => ResourceManager.GetString("FieldProperties", resourceCulture);

        public static string Fields => ResourceManager.GetString("Fields", resourceCulture);

        public static string FieldsExistInHeadersManagementNotExistTemplate => ResourceManager.GetString("FieldsExistInHeadersManagementNotExistTemplate", resourceCulture);

        public static string FieldsForExport => ResourceManager.GetString("FieldsForExport", resourceCulture);

        public static string FieldsLed => ResourceManager.GetString("FieldsLed", resourceCulture);

        public static string FieldsToShow => ResourceManager.GetString("FieldsToShow", resourceCulture);

        public static string FieldToOpenItem => ResourceManager.GetString("FieldToOpenItem", resourceCulture);

        public static string FieldType => ResourceManager.GetString("FieldType", resourceCulture);

        public static string FieldUpdates => ResourceManager.GetString("FieldUpdates", resourceCulture);

        public static string FieldValue => ResourceManager.GetString("FieldValue", resourceCulture);

        public static string FieldWithName => ResourceManager.GetString("FieldWithName", resourceCulture);

        public static string FileName => ResourceManager.GetString("FileName", resourceCulture);

        public static string FileTypeNotSupportedInViewer => ResourceManager.GetString("FileTypeNotSupportedInViewer", resourceCulture);

        public static string FileUploadedSuccessfully => ResourceManager.GetString("FileUploadedSuccessfully", resourceCulture);

        public static string Filter => ResourceManager.GetString("Filter", resourceCulture);

        public static string FilterBtn => ResourceManager.GetString("FilterBtn", resourceCulture);

        public static string Filters => ResourceManager.GetString("Filters", resourceCulture);

        public static string Find => ResourceManager.GetString("Find", resourceCulture);

        public static string First => ResourceManager.GetString("First", resourceCulture);

        public static string FirstColumn => ResourceManager.GetString("FirstColumn", resourceCulture);

        public static string Float => ResourceManager.GetString("Float", resourceCulture);

        public static string FolderName => ResourceManager.GetString("FolderName", resourceCulture);

        public static string FollowUpField => ResourceManager.GetString("FollowUpField", resourceCulture);

        public static string FollowUpFieldRemark => ResourceManager.GetString("FollowUpFieldRemark", resourceCulture);

        public static string FontColor => ResourceManager.GetString("FontColor", resourceCulture);

        public static string Footer => ResourceManager.GetString("Footer", resourceCulture);

        public static string ForceComment => ResourceManager.GetString("ForceComment", resourceCulture);

        public static string ForEach => ResourceManager.GetString("ForEach", resourceCulture);

        public static string Format => ResourceManager.GetString("Format", resourceCulture);

        public static string FormatGroupingDefault => ResourceManager.GetString("FormatGroupingDefault", resourceCulture);

        public static string FormatGroupingValue => ResourceManager.GetString("FormatGroupingValue", resourceCulture);

        public static string FormEditor => ResourceManager.GetString("FormEditor", resourceCulture);

        public static string FormLink => ResourceManager.GetString("FormLink", resourceCulture);

        public static string Formula => ResourceManager.GetString("Formula", resourceCulture);

        public static string ForwadFutureRecipientsTask => ResourceManager.GetString("ForwadFutureRecipientsTask", resourceCulture);

        public static string Forward => ResourceManager.GetString("Forward", resourceCulture);

        public static string ForwardAction => ResourceManager.GetString("ForwardAction", resourceCulture);

        public static string ForwardItem => ResourceManager.GetString("ForwardItem", resourceCulture);

        public static string Fourth => ResourceManager.GetString("Fourth", resourceCulture);

        public static string Freeze => ResourceManager.GetString("Freeze", resourceCulture);

        public static string FreezeAction => ResourceManager.GetString("FreezeAction", resourceCulture);

        public static string FreezeItem => ResourceManager.GetString("FreezeItem", resourceCulture);

        public static string Fri => ResourceManager.GetString("Fri", resourceCulture);

        public static string Friday => ResourceManager.GetString("Friday", resourceCulture);

        public static string From => ResourceManager.GetString("From", resourceCulture);

        public static string FromBy => ResourceManager.GetString("FromBy", resourceCulture);

        public static string FromHour => ResourceManager.GetString("FromHour", resourceCulture);

        public static string FromUser => ResourceManager.GetString("FromUser", resourceCulture);

        public static string FullWidth => ResourceManager.GetString("FullWidth", resourceCulture);

        public static string Gantt => ResourceManager.GetString("Gantt", resourceCulture);

        public static string General => ResourceManager.GetString("General", resourceCulture);

        public static string GeneralError => ResourceManager.GetString("GeneralError", resourceCulture);

        public static string GeneralOptions => ResourceManager.GetString("GeneralOptions", resourceCulture);

        public static string GeneralTaskStatus => ResourceManager.GetString("GeneralTaskStatus", resourceCulture);

        public static string GenerateReport => ResourceManager.GetString("GenerateReport", resourceCulture);

        public static string GenerateReportExcel => ResourceManager.GetString("GenerateReportExcel", resourceCulture);

        public static string GenerateReportPDF => ResourceManager.GetString("GenerateReportPDF", resourceCulture);

        public static string GlobalField => ResourceManager.GetString("GlobalField", resourceCulture);

        public static string GlobalFieldOtherTypesInfluenced => ResourceManager.GetString("GlobalFieldOtherTypesInfluenced", resourceCulture);

        public static string GlobalSystemField => ResourceManager.GetString("GlobalSystemField", resourceCulture);

        public static string GreenValueTo => ResourceManager.GetString("GreenValueTo", resourceCulture);

        public static string GridFormat => ResourceManager.GetString("GridFormat", resourceCulture);

        public static string Group => ResourceManager.GetString("Group", resourceCulture);

        public static string GroupAdditionalFields => ResourceManager.GetString("GroupAdditionalFields", resourceCulture);

        public static string GroupBy => ResourceManager.GetString("GroupBy", resourceCulture);

        public static string GroupCustomFields => ResourceManager.GetString("GroupCustomFields", resourceCulture);

        public static string Grouped => ResourceManager.GetString("Grouped", resourceCulture);

        public static string GroupExists => ResourceManager.GetString("GroupExists", resourceCulture);

        public static string GroupName => ResourceManager.GetString("GroupName", resourceCulture);

        public static string Groups => ResourceManager.GetString("Groups", resourceCulture);

        public static string GroupSystemFields => ResourceManager.GetString("GroupSystemFields", resourceCulture);

        public static string GroupTemplateCustomTabs => ResourceManager.GetString("GroupTemplateCustomTabs", resourceCulture);

        public static string gt => ResourceManager.GetString("gt", resourceCulture);

        public static string HalfPage => ResourceManager.GetString("HalfPage", resourceCulture);

        public static string HaveNoPermissionsForViewPrefix => ResourceManager.GetString("HaveNoPermissionsForViewPrefix", resourceCulture);

        public static string he_IL => ResourceManager.GetString("he-IL", resourceCulture);

        public static string Header => ResourceManager.GetString("Header", resourceCulture);

        public static string HeatMap => ResourceManager.GetString("HeatMap", resourceCulture);

        public static string HeatMapColorType => ResourceManager.GetString("HeatMapColorType", resourceCulture);

        public static string HeatMapValueField => ResourceManager.GetString("HeatMapValueField", resourceCulture);

        public static string Hebrew => ResourceManager.GetString("Hebrew", resourceCulture);

        public static string Height => ResourceManager.GetString("Height", resourceCulture);

        public static string Help => ResourceManager.GetString("Help", resourceCulture);

        public static string HH => ResourceManager.GetString("HH", resourceCulture);

        public static string hh2 => ResourceManager.GetString("hh2", resourceCulture);

        public static string Hide => ResourceManager.GetString("Hide", resourceCulture);

        public static string HideDecisionTrackingError => ResourceManager.GetString("HideDecisionTrackingError", resourceCulture);

        public static string HideRequiredMustDefault => ResourceManager.GetString("HideRequiredMustDefault", resourceCulture);

        public static string High => ResourceManager.GetString("High", resourceCulture);

        public static string History => ResourceManager.GetString("History", resourceCulture);

        public static string HomePage => ResourceManager.GetString("HomePage", resourceCulture);

        public static string Horizontal => ResourceManager.GetString("Horizontal", resourceCulture);

        public static string HorizontalTiles => ResourceManager.GetString("HorizontalTiles", resourceCulture);

        public static string HorizontalTilesNumber => ResourceManager.GetString("HorizontalTilesNumber", resourceCulture);

        public static string Hour => ResourceManager.GetString("Hour", resourceCulture);

        public static string HowCloseItem => ResourceManager.GetString("HowCloseItem", resourceCulture);

        public static string HTML => ResourceManager.GetString("HTML", resourceCulture);

        public static string Icon => ResourceManager.GetString("Icon", resourceCulture);

        public static string ID => ResourceManager.GetString("ID", resourceCulture);

        public static string IDNotValid => ResourceManager.GetString("IDNotValid", resourceCulture);

        public static string IgnoreInactiveEntities => ResourceManager.GetString("IgnoreInactiveEntities", resourceCulture);

        public static string IgnorePermissions => ResourceManager.GetString("IgnorePermissions", resourceCulture);

        public static string IllegalConditionText => ResourceManager.GetString("IllegalConditionText", resourceCulture);

        public static string IllegalConditionTitle => ResourceManager.GetString("IllegalConditionTitle", resourceCulture);

        public static string IllegalFormula => ResourceManager.GetString("IllegalFormula", resourceCulture);

        public static string IllegalGroupingText => ResourceManager.GetString("IllegalGroupingText", resourceCulture);

        public static string IllegalGroupingTitle => ResourceManager.GetString("IllegalGroupingTitle", resourceCulture);

        public static string IllegalHeatMapValuesTitle => ResourceManager.GetString("IllegalHeatMapValuesTitle", resourceCulture);

        public static string IllegalNumberBetweenCommas => ResourceManager.GetString("IllegalNumberBetweenCommas", resourceCulture);

        public static string IllegalRule => ResourceManager.GetString("IllegalRule", resourceCulture);

        public static string Import => ResourceManager.GetString("Import", resourceCulture);

        public static string ImportAll => ResourceManager.GetString("ImportAll", resourceCulture);

        public static string ImportAllWarn => ResourceManager.GetString("ImportAllWarn", resourceCulture);

        public static string ImportDataFromView => ResourceManager.GetString("ImportDataFromView", resourceCulture);

        public static string ImportDelegates => ResourceManager.GetString("ImportDelegates", resourceCulture);

        public static string ImportExternalUsers => ResourceManager.GetString("ImportExternalUsers", resourceCulture);

        public static string ImportFromList => ResourceManager.GetString("ImportFromList", resourceCulture);

        public static string ImportHierarchy => ResourceManager.GetString("ImportHierarchy", resourceCulture);

        public static string ImportLookupValues => ResourceManager.GetString("ImportLookupValues", resourceCulture);

        public static string ImportOptions => ResourceManager.GetString("ImportOptions", resourceCulture);

        public static string ImportPermissions => ResourceManager.GetString("ImportPermissions", resourceCulture);

        public static string ImportSolutions => ResourceManager.GetString("ImportSolutions", resourceCulture);

        public static string ImportVacations => ResourceManager.GetString("ImportVacations", resourceCulture);

        public static string ImportValuesFromExcel => ResourceManager.GetString("ImportValuesFromExcel", resourceCulture);

        public static string In => ResourceManager.GetString("In", resourceCulture);

        public static string InactiveButtonText => ResourceManager.GetString("InactiveButtonText", resourceCulture);

        public static string InactiveButtonTitle => ResourceManager.GetString("InactiveButtonTitle", resourceCulture);

        public static string InCompare => ResourceManager.GetString("InCompare", resourceCulture);

        public static string InDays => ResourceManager.GetString("InDays", resourceCulture);

        public static string IndirectDelegatesOf => ResourceManager.GetString("IndirectDelegatesOf", resourceCulture);

        public static string InfluencingField => ResourceManager.GetString("InfluencingField", resourceCulture);

        public static string InfluencingInvalidfield => ResourceManager.GetString("InfluencingInvalidfield", resourceCulture);

        public static string InfluencingInvalidUserField => ResourceManager.GetString("InfluencingInvalidUserField", resourceCulture);

        public static string InfluencingRaedOnly => ResourceManager.GetString("InfluencingRaedOnly", resourceCulture);

        public static string InfluencingSaveError => ResourceManager.GetString("InfluencingSaveError", resourceCulture);

        public static string InfluencingValue => ResourceManager.GetString("InfluencingValue", resourceCulture);

        public static string Info => ResourceManager.GetString("Info", resourceCulture);

        public static string InHours => ResourceManager.GetString("InHours", resourceCulture);

        public static string Initiator => ResourceManager.GetString("Initiator", resourceCulture);

        public static string InitiatorAnyStatusChange => ResourceManager.GetString("InitiatorAnyStatusChange", resourceCulture);

        public static string InitiatorCurrentItem => ResourceManager.GetString("InitiatorCurrentItem", resourceCulture);

        public static string InitiatorItemStatusComplete => ResourceManager.GetString("InitiatorItemStatusComplete", resourceCulture);

        public static string InitiatorItemUpdate => ResourceManager.GetString("InitiatorItemUpdate", resourceCulture);

        public static string InitiatorManager => ResourceManager.GetString("InitiatorManager", resourceCulture);

        public static string InitiatorStatusChange => ResourceManager.GetString("InitiatorStatusChange", resourceCulture);

        public static string InitiatorUpdate => ResourceManager.GetString("InitiatorUpdate", resourceCulture);

        public static string InitiatorUserStatusComplete => ResourceManager.GetString("InitiatorUserStatusComplete", resourceCulture);

        public static string InQueue => ResourceManager.GetString("InQueue", resourceCulture);

        public static string Interface => ResourceManager.GetString("Interface", resourceCulture);

        public static string internal_process_bridge => ResourceManager.GetString("internal_process_bridge", resourceCulture);

        public static string InternalDisplay => ResourceManager.GetString("InternalDisplay", resourceCulture);

        public static string InvalidAction => ResourceManager.GetString("InvalidAction", resourceCulture);

        public static string InvalidAutoInsertionTO => ResourceManager.GetString("InvalidAutoInsertionTO", resourceCulture);

        public static string InvalidDate => ResourceManager.GetString("InvalidDate", resourceCulture);

        public static string InvalidEmail => ResourceManager.GetString("InvalidEmail", resourceCulture);

        public static string InvalidExternalFormID => ResourceManager.GetString("InvalidExternalFormID", resourceCulture);

        public static string InvalidLinkFieldFormat => ResourceManager.GetString("InvalidLinkFieldFormat", resourceCulture);

        public static string InvalidProcessManagers => ResourceManager.GetString("InvalidProcessManagers", resourceCulture);

        public static string InvalidProcessManagersToUser => ResourceManager.GetString("InvalidProcessManagersToUser", resourceCulture);

        public static string InvalidRange => ResourceManager.GetString("InvalidRange", resourceCulture);

        public static string InvalidRoleInitiator => ResourceManager.GetString("InvalidRoleInitiator", resourceCulture);

        public static string InvalidTemplateInitiator => ResourceManager.GetString("InvalidTemplateInitiator", resourceCulture);

        public static string InvalidToken => ResourceManager.GetString("InvalidToken", resourceCulture);

        public static string InvalidWorkHours => ResourceManager.GetString("InvalidWorkHours", resourceCulture);

        public static string IsABSeperator => ResourceManager.GetString("IsABSeperator", resourceCulture);

        public static string IsCopyItems => ResourceManager.GetString("IsCopyItems", resourceCulture);

        public static string IsCopySubItems => ResourceManager.GetString("IsCopySubItems", resourceCulture);

        public static string IsCorrespondence => ResourceManager.GetString("IsCorrespondence", resourceCulture);

        public static string IsCurrentUser => ResourceManager.GetString("IsCurrentUser", resourceCulture);

        public static string IsDelayed => ResourceManager.GetString("IsDelayed", resourceCulture);

        public static string IsDisabled => ResourceManager.GetString("IsDisabled", resourceCulture);

        public static string IsEmpty => ResourceManager.GetString("IsEmpty", resourceCulture);

        public static string IsExternal => ResourceManager.GetString("IsExternal", resourceCulture);

        public static string IsFavorite => ResourceManager.GetString("IsFavorite", resourceCulture);
    }
}
