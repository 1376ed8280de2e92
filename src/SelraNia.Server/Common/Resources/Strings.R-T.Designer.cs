namespace SelraNia.Server.Common.Resources {
    public partial class Strings {
        
        public static string RightTable {
            get {
                return ResourceManager.GetString("RightTable", resourceCulture);
            }
        }
        
        public static string Role {
            get {
                return ResourceManager.GetString("Role", resourceCulture);
            }
        }
        
        public static string RoleID {
            get {
                return ResourceManager.GetString("RoleID", resourceCulture);
            }
        }
        
        public static string RotateLeft {
            get {
                return ResourceManager.GetString("RotateLeft", resourceCulture);
            }
        }
        
        public static string RotateRight {
            get {
                return ResourceManager.GetString("RotateRight", resourceCulture);
            }
        }
        
        public static string Row {
            get {
                return ResourceManager.GetString("Row", resourceCulture);
            }
        }
        
        public static string RowsSuccessfullyUpdated {
            get {
                return ResourceManager.GetString("RowsSuccessfullyUpdated", resourceCulture);
            }
        }
        
        public static string Rule {
            get {
                return ResourceManager.GetString("Rule", resourceCulture);
            }
        }
        
        public static string rule_engine {
            get {
                return ResourceManager.GetString("rule_engine", resourceCulture);
            }
        }
        
        public static string RuleEngine {
            get {
                return ResourceManager.GetString("RuleEngine", resourceCulture);
            }
        }
        
        public static string Run {
            get {
                return ResourceManager.GetString("Run", resourceCulture);
            }
        }
        
        public static string Running {
            get {
                return ResourceManager.GetString("Running", resourceCulture);
            }
        }
        
        public static string SameNameView_Error {
            get {
                return ResourceManager.GetString("SameNameView_Error", resourceCulture);
            }
        }
        
        public static string SameParentField {
            get {
                return ResourceManager.GetString("SameParentField", resourceCulture);
            }
        }
        
        public static string Sat {
            get {
                return ResourceManager.GetString("Sat", resourceCulture);
            }
        }
        
        public static string Saturday {
            get {
                return ResourceManager.GetString("Saturday", resourceCulture);
            }
        }
        
        public static string Save {
            get {
                return ResourceManager.GetString("Save", resourceCulture);
            }
        }
        
        public static string SaveAction {
            get {
                return ResourceManager.GetString("SaveAction", resourceCulture);
            }
        }
        
        public static string SaveBeforePrint {
            get {
                return ResourceManager.GetString("SaveBeforePrint", resourceCulture);
            }
        }
        
        public static string SaveBeforeSend {
            get {
                return ResourceManager.GetString("SaveBeforeSend", resourceCulture);
            }
        }
        
        public static string SaveChange {
            get {
                return ResourceManager.GetString("SaveChange", resourceCulture);
            }
        }
        
        public static string SavedForms {
            get {
                return ResourceManager.GetString("SavedForms", resourceCulture);
            }
        }
        
        public static string savedSuccessfully {
            get {
                return ResourceManager.GetString("savedSuccessfully", resourceCulture);
            }
        }
        
        public static string SaveFiedB4SSettingPermissions {
            get {
                return ResourceManager.GetString("SaveFiedB4SSettingPermissions", resourceCulture);
            }
        }
        
        public static string SaveMsg {
            get {
                return ResourceManager.GetString("SaveMsg", resourceCulture);
            }
        }
        
        public static string SaveReportPath {
            get {
                return ResourceManager.GetString("SaveReportPath", resourceCulture);
            }
        }
        
        public static string SaveRequiredAttachments {
            get {
                return ResourceManager.GetString("SaveRequiredAttachments", resourceCulture);
            }
        }
        
        public static string SaveRequiredDuplicate {
            get {
                return ResourceManager.GetString("SaveRequiredDuplicate", resourceCulture);
            }
        }
        
        public static string SaveRequiredEdit {
            get {
                return ResourceManager.GetString("SaveRequiredEdit", resourceCulture);
            }
        }
        
        public static string SaveRequiredLockAttachments {
            get {
                return ResourceManager.GetString("SaveRequiredLockAttachments", resourceCulture);
            }
        }
        
        public static string SaveRequiredScheduling {
            get {
                return ResourceManager.GetString("SaveRequiredScheduling", resourceCulture);
            }
        }
        
        public static string SaveRequiredSubItems {
            get {
                return ResourceManager.GetString("SaveRequiredSubItems", resourceCulture);
            }
        }
        
        public static string SaveTemplate {
            get {
                return ResourceManager.GetString("SaveTemplate", resourceCulture);
            }
        }
        
        public static string SaveTemplateHideFieldsGridPrompt {
            get {
                return ResourceManager.GetString("SaveTemplateHideFieldsGridPrompt", resourceCulture);
            }
        }
        
        public static string SaveTitle {
            get {
                return ResourceManager.GetString("SaveTitle", resourceCulture);
            }
        }
        
        public static string Scatter {
            get {
                return ResourceManager.GetString("Scatter", resourceCulture);
            }
        }
        
        public static string ScheduledReports {
            get {
                return ResourceManager.GetString("ScheduledReports", resourceCulture);
            }
        }
        
        public static string ScheduledTo {
            get {
                return ResourceManager.GetString("ScheduledTo", resourceCulture);
            }
        }
        
        public static string ScreenNotification {
            get {
                return ResourceManager.GetString("ScreenNotification", resourceCulture);
            }
        }
        
        public static string Screens {
            get {
                return ResourceManager.GetString("Screens", resourceCulture);
            }
        }
        
        public static string Search {
            get {
                return ResourceManager.GetString("Search", resourceCulture);
            }
        }
        
        public static string SearchByID {
            get {
                return ResourceManager.GetString("SearchByID", resourceCulture);
            }
        }
        
        public static string Searching {
            get {
                return ResourceManager.GetString("Searching", resourceCulture);
            }
        }
        
        public static string Second {
            get {
                return ResourceManager.GetString("Second", resourceCulture);
            }
        }
        
        public static string SecondaryGroupBy {
            get {
                return ResourceManager.GetString("SecondaryGroupBy", resourceCulture);
            }
        }
        
        public static string SecondarySort {
            get {
                return ResourceManager.GetString("SecondarySort", resourceCulture);
            }
        }
        
        public static string SecondColumn {
            get {
                return ResourceManager.GetString("SecondColumn", resourceCulture);
            }
        }
        
        public static string SectionPermissionGranted {
            get {
                return ResourceManager.GetString("SectionPermissionGranted", resourceCulture);
            }
        }
        
        public static string SectionPermissionGrantedNew {
            get {
                return ResourceManager.GetString("SectionPermissionGrantedNew", resourceCulture);
            }
        }
        
        public static string SectionPrivate {
            get {
                return ResourceManager.GetString("SectionPrivate", resourceCulture);
            }
        }
        
        public static string SectionPrivateNew {
            get {
                return ResourceManager.GetString("SectionPrivateNew", resourceCulture);
            }
        }
        
        public static string SectionPublic {
            get {
                return ResourceManager.GetString("SectionPublic", resourceCulture);
            }
        }
        
        public static string SectionPublicNew {
            get {
                return ResourceManager.GetString("SectionPublicNew", resourceCulture);
            }
        }
        
        public static string SeeXLSFileForDetails {
            get {
                return ResourceManager.GetString("SeeXLSFileForDetails", resourceCulture);
            }
        }
        
        public static string SegmentationField {
            get {
                return ResourceManager.GetString("SegmentationField", resourceCulture);
            }
        }
        
        public static string SegmentationFields {
            get {
                return ResourceManager.GetString("SegmentationFields", resourceCulture);
            }
        }
        
        public static string Select {
            get {
                return ResourceManager.GetString("Select", resourceCulture);
            }
        }
        
        public static string SelectAffectedTiles {
            get {
                return ResourceManager.GetString("SelectAffectedTiles", resourceCulture);
            }
        }
        
        public static string SelectChapter {
            get {
                return ResourceManager.GetString("SelectChapter", resourceCulture);
            }
        }
        
        public static string SelectColors {
            get {
                return ResourceManager.GetString("SelectColors", resourceCulture);
            }
        }
        
        public static string SelectedGroupingFieldRemovedText {
            get {
                return ResourceManager.GetString("SelectedGroupingFieldRemovedText", resourceCulture);
            }
        }
        
        public static string SelectedGroupingFieldRemovedTitle {
            get {
                return ResourceManager.GetString("SelectedGroupingFieldRemovedTitle", resourceCulture);
            }
        }
        
        public static string SelectedParentField {
            get {
                return ResourceManager.GetString("SelectedParentField", resourceCulture);
            }
        }
        
        public static string SelectedSortFieldRemovedText {
            get {
                return ResourceManager.GetString("SelectedSortFieldRemovedText", resourceCulture);
            }
        }
        
        public static string SelectedSortFieldRemovedTitle {
            get {
                return ResourceManager.GetString("SelectedSortFieldRemovedTitle", resourceCulture);
            }
        }
        
        public static string selectedText {
            get {
                return ResourceManager.GetString("selectedText", resourceCulture);
            }
        }
        
        public static string SelectionNotSuccessive {
            get {
                return ResourceManager.GetString("SelectionNotSuccessive", resourceCulture);
            }
        }
        
        public static string SelectOneItem {
            get {
                return ResourceManager.GetString("SelectOneItem", resourceCulture);
            }
        }
        
        public static string SelectUser {
            get {
                return ResourceManager.GetString("SelectUser", resourceCulture);
            }
        }
        
        public static string SelectView {
            get {
                return ResourceManager.GetString("SelectView", resourceCulture);
            }
        }
        
        public static string SelfTask {
            get {
                return ResourceManager.GetString("SelfTask", resourceCulture);
            }
        }
        
        public static string Send {
            get {
                return ResourceManager.GetString("Send", resourceCulture);
            }
        }
        
        public static string SendAndClose {
            get {
                return ResourceManager.GetString("SendAndClose", resourceCulture);
            }
        }
        
        public static string SendCopyTo {
            get {
                return ResourceManager.GetString("SendCopyTo", resourceCulture);
            }
        }
        
        public static string SendCopyToMe {
            get {
                return ResourceManager.GetString("SendCopyToMe", resourceCulture);
            }
        }
        
        public static string SendData {
            get {
                return ResourceManager.GetString("SendData", resourceCulture);
            }
        }
        
        public static string SendEmailsCopy {
            get {
                return ResourceManager.GetString("SendEmailsCopy", resourceCulture);
            }
        }
        
        public static string SendError {
            get {
                return ResourceManager.GetString("SendError", resourceCulture);
            }
        }
        
        public static string SendLogConfirmation {
            get {
                return ResourceManager.GetString("SendLogConfirmation", resourceCulture);
            }
        }
        
        public static string SendNewItemAction {
            get {
                return ResourceManager.GetString("SendNewItemAction", resourceCulture);
            }
        }
        
        public static string SendNewItemAction_ReturnToCreatorAction {
            get {
                return ResourceManager.GetString("SendNewItemAction_ReturnToCreatorAction", resourceCulture);
            }
        }
        
        public static string SendNow {
            get {
                return ResourceManager.GetString("SendNow", resourceCulture);
            }
        }
        
        public static string SendPassword {
            get {
                return ResourceManager.GetString("SendPassword", resourceCulture);
            }
        }
        
        public static string SendPrintPreviewAsAnAttachedFile {
            get {
                return ResourceManager.GetString("SendPrintPreviewAsAnAttachedFile", resourceCulture);
            }
        }
        
        public static string SendView {
            get {
                return ResourceManager.GetString("SendView", resourceCulture);
            }
        }
        
        public static string SendViewItemsCount {
            get {
                return ResourceManager.GetString("SendViewItemsCount", resourceCulture);
            }
        }
        
        public static string SentNowRequiredSubItems {
            get {
                return ResourceManager.GetString("SentNowRequiredSubItems", resourceCulture);
            }
        }
        
        public static string SeperatorTab {
            get {
                return ResourceManager.GetString("SeperatorTab", resourceCulture);
            }
        }
        
        public static string September {
            get {
                return ResourceManager.GetString("September", resourceCulture);
            }
        }
        
        public static string Series {
            get {
                return ResourceManager.GetString("Series", resourceCulture);
            }
        }
        
        public static string Server {
            get {
                return ResourceManager.GetString("Server", resourceCulture);
            }
        }
        
        public static string ServerVersion {
            get {
                return ResourceManager.GetString("ServerVersion", resourceCulture);
            }
        }
        
        public static string SetColorsFromLookupField {
            get {
                return ResourceManager.GetString("SetColorsFromLookupField", resourceCulture);
            }
        }
        
        public static string SetConditionalColor {
            get {
                return ResourceManager.GetString("SetConditionalColor", resourceCulture);
            }
        }
        
        public static string SetDashboardPosition {
            get {
                return ResourceManager.GetString("SetDashboardPosition", resourceCulture);
            }
        }
        
        public static string SetDefault {
            get {
                return ResourceManager.GetString("SetDefault", resourceCulture);
            }
        }
        
        public static string SetForAllValues {
            get {
                return ResourceManager.GetString("SetForAllValues", resourceCulture);
            }
        }
        
        public static string Settings {
            get {
                return ResourceManager.GetString("Settings", resourceCulture);
            }
        }
        
        public static string Sharpen {
            get {
                return ResourceManager.GetString("Sharpen", resourceCulture);
            }
        }
        
        public static string Show {
            get {
                return ResourceManager.GetString("Show", resourceCulture);
            }
        }
        
        public static string ShowArchived {
            get {
                return ResourceManager.GetString("ShowArchived", resourceCulture);
            }
        }
        
        public static string ShowCC {
            get {
                return ResourceManager.GetString("ShowCC", resourceCulture);
            }
        }
        
        public static string ShowCcAsTo {
            get {
                return ResourceManager.GetString("ShowCcAsTo", resourceCulture);
            }
        }
        
        public static string ShowClosed {
            get {
                return ResourceManager.GetString("ShowClosed", resourceCulture);
            }
        }
        
        public static string ShowDisabled {
            get {
                return ResourceManager.GetString("ShowDisabled", resourceCulture);
            }
        }
        
        public static string ShowEmailSentInUpdates {
            get {
                return ResourceManager.GetString("ShowEmailSentInUpdates", resourceCulture);
            }
        }
        
        public static string ShowLabels {
            get {
                return ResourceManager.GetString("ShowLabels", resourceCulture);
            }
        }
        
        public static string ShowLegend {
            get {
                return ResourceManager.GetString("ShowLegend", resourceCulture);
            }
        }
        
        public static string ShowSimilar {
            get {
                return ResourceManager.GetString("ShowSimilar", resourceCulture);
            }
        }
        
        public static string ShowTotalColumn {
            get {
                return ResourceManager.GetString("ShowTotalColumn", resourceCulture);
            }
        }
        
        public static string ShowUserFieldsOnEdit {
            get {
                return ResourceManager.GetString("ShowUserFieldsOnEdit", resourceCulture);
            }
        }
        
        public static string Signature {
            get {
                return ResourceManager.GetString("Signature", resourceCulture);
            }
        }
        
        public static string SingleValueError {
            get {
                return ResourceManager.GetString("SingleValueError", resourceCulture);
            }
        }
        
        public static string SixMonths {
            get {
                return ResourceManager.GetString("SixMonths", resourceCulture);
            }
        }
        
        public static string Size {
            get {
                return ResourceManager.GetString("Size", resourceCulture);
            }
        }
        
        public static string SizeLimit15 {
            get {
                return ResourceManager.GetString("SizeLimit15", resourceCulture);
            }
        }
        
        public static string SizeLimit250 {
            get {
                return ResourceManager.GetString("SizeLimit250", resourceCulture);
            }
        }
        
        public static string SLA {
            get {
                return ResourceManager.GetString("SLA", resourceCulture);
            }
        }
        
        public static string SlickAll {
            get {
                return ResourceManager.GetString("SlickAll", resourceCulture);
            }
        }
        
        public static string SlickAuto {
            get {
                return ResourceManager.GetString("SlickAuto", resourceCulture);
            }
        }
        
        public static string SlickOf {
            get {
                return ResourceManager.GetString("SlickOf", resourceCulture);
            }
        }
        
        public static string SlickRows {
            get {
                return ResourceManager.GetString("SlickRows", resourceCulture);
            }
        }
        
        public static string SlickShow {
            get {
                return ResourceManager.GetString("SlickShow", resourceCulture);
            }
        }
        
        public static string SlickShowingAll {
            get {
                return ResourceManager.GetString("SlickShowingAll", resourceCulture);
            }
        }
        
        public static string SlickShowingPage {
            get {
                return ResourceManager.GetString("SlickShowingPage", resourceCulture);
            }
        }
        
        public static string SolutionNameExists {
            get {
                return ResourceManager.GetString("SolutionNameExists", resourceCulture);
            }
        }
        
        public static string Solutions {
            get {
                return ResourceManager.GetString("Solutions", resourceCulture);
            }
        }
        
        public static string SolutionTypeWithSubTypesText {
            get {
                return ResourceManager.GetString("SolutionTypeWithSubTypesText", resourceCulture);
            }
        }
        
        public static string SolutionTypeWithSubTypesTitle {
            get {
                return ResourceManager.GetString("SolutionTypeWithSubTypesTitle", resourceCulture);
            }
        }
        
        public static string SolutionView {
            get {
                return ResourceManager.GetString("SolutionView", resourceCulture);
            }
        }
        
        public static string Sort {
            get {
                return ResourceManager.GetString("Sort", resourceCulture);
            }
        }
        
        public static string SortAlphabetically {
            get {
                return ResourceManager.GetString("SortAlphabetically", resourceCulture);
            }
        }
        
        public static string SortBy {
            get {
                return ResourceManager.GetString("SortBy", resourceCulture);
            }
        }
        
        public static string SortOrder {
            get {
                return ResourceManager.GetString("SortOrder", resourceCulture);
            }
        }
        
        public static string SourceUser {
            get {
                return ResourceManager.GetString("SourceUser", resourceCulture);
            }
        }
        
        public static string SourceUserEqualTargetUser {
            get {
                return ResourceManager.GetString("SourceUserEqualTargetUser", resourceCulture);
            }
        }
        
        public static string SpecificUsers {
            get {
                return ResourceManager.GetString("SpecificUsers", resourceCulture);
            }
        }
        
        public static string Spline {
            get {
                return ResourceManager.GetString("Spline", resourceCulture);
            }
        }
        
        public static string SplineSeries {
            get {
                return ResourceManager.GetString("SplineSeries", resourceCulture);
            }
        }
        
        public static string SplitByField {
            get {
                return ResourceManager.GetString("SplitByField", resourceCulture);
            }
        }
        
        public static string SplitToRecipients {
            get {
                return ResourceManager.GetString("SplitToRecipients", resourceCulture);
            }
        }
        
        public static string SplitToRecipientsError1 {
            get {
                return ResourceManager.GetString("SplitToRecipientsError1", resourceCulture);
            }
        }
        
        public static string SplitToRecipientsError2 {
            get {
                return ResourceManager.GetString("SplitToRecipientsError2", resourceCulture);
            }
        }
        
        public static string SplitToRecipientsError3 {
            get {
                return ResourceManager.GetString("SplitToRecipientsError3", resourceCulture);
            }
        }
        
        public static string SplitToRecipientsOneRecipient {
            get {
                return ResourceManager.GetString("SplitToRecipientsOneRecipient", resourceCulture);
            }
        }
        
        public static string SplitToRecipientsPrompt {
            get {
                return ResourceManager.GetString("SplitToRecipientsPrompt", resourceCulture);
            }
        }
        
        public static string SplitWithSingleValueError {
            get {
                return ResourceManager.GetString("SplitWithSingleValueError", resourceCulture);
            }
        }
        
        public static string Stacked100Bar {
            get {
                return ResourceManager.GetString("Stacked100Bar", resourceCulture);
            }
        }
        
        public static string Stacked100Column {
            get {
                return ResourceManager.GetString("Stacked100Column", resourceCulture);
            }
        }
        
        public static string StackedBar {
            get {
                return ResourceManager.GetString("StackedBar", resourceCulture);
            }
        }
        
        public static string StackedColumn {
            get {
                return ResourceManager.GetString("StackedColumn", resourceCulture);
            }
        }
        
        public static string Stages {
            get {
                return ResourceManager.GetString("Stages", resourceCulture);
            }
        }
        
        public static string StartDate {
            get {
                return ResourceManager.GetString("StartDate", resourceCulture);
            }
        }
        
        public static string StartIndex {
            get {
                return ResourceManager.GetString("StartIndex", resourceCulture);
            }
        }
        
        public static string StartIndexCharNumHigherThanCharNum {
            get {
                return ResourceManager.GetString("StartIndexCharNumHigherThanCharNum", resourceCulture);
            }
        }
        
        public static string StartingPointToParent {
            get {
                return ResourceManager.GetString("StartingPointToParent", resourceCulture);
            }
        }
        
        public static string StartWorkingOnItem {
            get {
                return ResourceManager.GetString("StartWorkingOnItem", resourceCulture);
            }
        }
        
        public static string Statistic {
            get {
                return ResourceManager.GetString("Statistic", resourceCulture);
            }
        }
        
        public static string StatisticOnView {
            get {
                return ResourceManager.GetString("StatisticOnView", resourceCulture);
            }
        }
        
        public static string Statistics {
            get {
                return ResourceManager.GetString("Statistics", resourceCulture);
            }
        }
        
        public static string StatisticsSettings {
            get {
                return ResourceManager.GetString("StatisticsSettings", resourceCulture);
            }
        }
        
        public static string StatisticType {
            get {
                return ResourceManager.GetString("StatisticType", resourceCulture);
            }
        }
        
        public static string StatisticTypes {
            get {
                return ResourceManager.GetString("StatisticTypes", resourceCulture);
            }
        }
        
        public static string Status {
            get {
                return ResourceManager.GetString("Status", resourceCulture);
            }
        }
        
        public static string StatusCanceled {
            get {
                return ResourceManager.GetString("StatusCanceled", resourceCulture);
            }
        }
        
        public static string StatusCancelled {
            get {
                return ResourceManager.GetString("StatusCancelled", resourceCulture);
            }
        }
        
        public static string StatusClose {
            get {
                return ResourceManager.GetString("StatusClose", resourceCulture);
            }
        }
        
        public static string StatusCloseToDueDate {
            get {
                return ResourceManager.GetString("StatusCloseToDueDate", resourceCulture);
            }
        }
        
        public static string StatusDate {
            get {
                return ResourceManager.GetString("StatusDate", resourceCulture);
            }
        }
        
        public static string StatusDraft {
            get {
                return ResourceManager.GetString("StatusDraft", resourceCulture);
            }
        }
        
        public static string StatusFrozen {
            get {
                return ResourceManager.GetString("StatusFrozen", resourceCulture);
            }
        }
        
        public static string StatusInProgress {
            get {
                return ResourceManager.GetString("StatusInProgress", resourceCulture);
            }
        }
        
        public static string StatusLate {
            get {
                return ResourceManager.GetString("StatusLate", resourceCulture);
            }
        }
        
        public static string StatusNew {
            get {
                return ResourceManager.GetString("StatusNew", resourceCulture);
            }
        }
        
        public static string StatusOnTime {
            get {
                return ResourceManager.GetString("StatusOnTime", resourceCulture);
            }
        }
        
        public static string StatusOther {
            get {
                return ResourceManager.GetString("StatusOther", resourceCulture);
            }
        }
        
        public static string StatusPendingApproval {
            get {
                return ResourceManager.GetString("StatusPendingApproval", resourceCulture);
            }
        }
        
        public static string StatusRejected {
            get {
                return ResourceManager.GetString("StatusRejected", resourceCulture);
            }
        }
        
        public static string StatusSent {
            get {
                return ResourceManager.GetString("StatusSent", resourceCulture);
            }
        }
        
        public static string Steps {
            get {
                return ResourceManager.GetString("Steps", resourceCulture);
            }
        }
        
        public static string SubDomains {
            get {
                return ResourceManager.GetString("SubDomains", resourceCulture);
            }
        }
        
        public static string SubItemDuplicate {
            get {
                return ResourceManager.GetString("SubItemDuplicate", resourceCulture);
            }
        }
        
        public static string SubItems {
            get {
                return ResourceManager.GetString("SubItems", resourceCulture);
            }
        }
        
        public static string SubItemsBeforeUpdates {
            get {
                return ResourceManager.GetString("SubItemsBeforeUpdates", resourceCulture);
            }
        }
        
        public static string SubItemsTable {
            get {
                return ResourceManager.GetString("SubItemsTable", resourceCulture);
            }
        }
        
        public static string SubItemType {
            get {
                return ResourceManager.GetString("SubItemType", resourceCulture);
            }
        }
        
        public static string Subject {
            get {
                return ResourceManager.GetString("Subject", resourceCulture);
            }
        }
        
        public static string SubjectFieldDefaultError {
            get {
                return ResourceManager.GetString("SubjectFieldDefaultError", resourceCulture);
            }
        }
        
        public static string Submit {
            get {
                return ResourceManager.GetString("Submit", resourceCulture);
            }
        }
        
        public static string SubTypeNameEmptyError {
            get {
                return ResourceManager.GetString("SubTypeNameEmptyError", resourceCulture);
            }
        }
        
        public static string SubTypes {
            get {
                return ResourceManager.GetString("SubTypes", resourceCulture);
            }
        }
        
        public static string SuccessfullyUpdated {
            get {
                return ResourceManager.GetString("SuccessfullyUpdated", resourceCulture);
            }
        }
        
        public static string Suffix {
            get {
                return ResourceManager.GetString("Suffix", resourceCulture);
            }
        }
        
        public static string Sum {
            get {
                return ResourceManager.GetString("Sum", resourceCulture);
            }
        }
        
        public static string Sun {
            get {
                return ResourceManager.GetString("Sun", resourceCulture);
            }
        }
        
        public static string Sunday {
            get {
                return ResourceManager.GetString("Sunday", resourceCulture);
            }
        }
        
        public static string SunFri {
            get {
                return ResourceManager.GetString("SunFri", resourceCulture);
            }
        }
        
        public static string SunThu {
            get {
                return ResourceManager.GetString("SunThu", resourceCulture);
            }
        }
        
        public static string SyncUsers {
            get {
                return ResourceManager.GetString("SyncUsers", resourceCulture);
            }
        }
        
        public static string SyncWithActiveDirectory {
            get {
                return ResourceManager.GetString("SyncWithActiveDirectory", resourceCulture);
            }
        }
        
        public static string SyncWithActiveDirectoryWithManagers {
            get {
                return ResourceManager.GetString("SyncWithActiveDirectoryWithManagers", resourceCulture);
            }
        }
        
        public static string SYS_ATTACH_ADDED {
            get {
                return ResourceManager.GetString("SYS_ATTACH_ADDED", resourceCulture);
            }
        }
        
        public static string SYS_ATTACH_DELETED {
            get {
                return ResourceManager.GetString("SYS_ATTACH_DELETED", resourceCulture);
            }
        }
        
        public static string SYS_FORWARD {
            get {
                return ResourceManager.GetString("SYS_FORWARD", resourceCulture);
            }
        }
        
        public static string SYS_FROM {
            get {
                return ResourceManager.GetString("SYS_FROM", resourceCulture);
            }
        }
        
        public static string SYS_ITEM_STARTED {
            get {
                return ResourceManager.GetString("SYS_ITEM_STARTED", resourceCulture);
            }
        }
        
        public static string SYS_REJECT {
            get {
                return ResourceManager.GetString("SYS_REJECT", resourceCulture);
            }
        }
        
        public static string SYS_REOPEN {
            get {
                return ResourceManager.GetString("SYS_REOPEN", resourceCulture);
            }
        }
        
        public static string SYS_STATUS_DONE {
            get {
                return ResourceManager.GetString("SYS_STATUS_DONE", resourceCulture);
            }
        }
        
        public static string SYS_TASK_ADD_TO_PARENT_FOR_PARENT {
            get {
                return ResourceManager.GetString("SYS_TASK_ADD_TO_PARENT_FOR_PARENT", resourceCulture);
            }
        }
        
        public static string SYS_TASK_CANCELED {
            get {
                return ResourceManager.GetString("SYS_TASK_CANCELED", resourceCulture);
            }
        }
        
        public static string SYS_TASK_FROZEN {
            get {
                return ResourceManager.GetString("SYS_TASK_FROZEN", resourceCulture);
            }
        }
        
        public static string SYS_TASK_MAIL {
            get {
                return ResourceManager.GetString("SYS_TASK_MAIL", resourceCulture);
            }
        }
        
        public static string SYS_TASK_MAIL_CC {
            get {
                return ResourceManager.GetString("SYS_TASK_MAIL_CC", resourceCulture);
            }
        }
        
        public static string SYS_TASK_REMOVED_FROM_PARENT_FOR_PARENT {
            get {
                return ResourceManager.GetString("SYS_TASK_REMOVED_FROM_PARENT_FOR_PARENT", resourceCulture);
            }
        }
        
        public static string SYS_TASK_REMOVED_FROM_PARENT_FOR_SUB {
            get {
                return ResourceManager.GetString("SYS_TASK_REMOVED_FROM_PARENT_FOR_SUB", resourceCulture);
            }
        }
        
        public static string SYS_TO {
            get {
                return ResourceManager.GetString("SYS_TO", resourceCulture);
            }
        }
        
        public static string System {
            get {
                return ResourceManager.GetString("System", resourceCulture);
            }
        }
        
        public static string SystemAnalysisReport {
            get {
                return ResourceManager.GetString("SystemAnalysisReport", resourceCulture);
            }
        }
        
        public static string SystemFields {
            get {
                return ResourceManager.GetString("SystemFields", resourceCulture);
            }
        }
        
        public static string SystemLogs {
            get {
                return ResourceManager.GetString("SystemLogs", resourceCulture);
            }
        }
        
        public static string SystemSettings {
            get {
                return ResourceManager.GetString("SystemSettings", resourceCulture);
            }
        }
        
        public static string Table {
            get {
                return ResourceManager.GetString("Table", resourceCulture);
            }
        }
        
        public static string TableNameEmptyError {
            get {
                return ResourceManager.GetString("TableNameEmptyError", resourceCulture);
            }
        }
        
        public static string Tables {
            get {
                return ResourceManager.GetString("Tables", resourceCulture);
            }
        }
        
        public static string TableType {
            get {
                return ResourceManager.GetString("TableType", resourceCulture);
            }
        }
        
        public static string TableTypes {
            get {
                return ResourceManager.GetString("TableTypes", resourceCulture);
            }
        }
        
        public static string TakeAttachmentNameFrom {
            get {
                return ResourceManager.GetString("TakeAttachmentNameFrom", resourceCulture);
            }
        }
        
        public static string TargetUser {
            get {
                return ResourceManager.GetString("TargetUser", resourceCulture);
            }
        }
        
        public static string Task {
            get {
                return ResourceManager.GetString("Task", resourceCulture);
            }
        }
        
        public static string TaskAll {
            get {
                return ResourceManager.GetString("TaskAll", resourceCulture);
            }
        }
        
        public static string TaskFrom {
            get {
                return ResourceManager.GetString("TaskFrom", resourceCulture);
            }
        }
        
        public static string TaskFromMe {
            get {
                return ResourceManager.GetString("TaskFromMe", resourceCulture);
            }
        }
        
        public static string TaskInitiator {
            get {
                return ResourceManager.GetString("TaskInitiator", resourceCulture);
            }
        }
        
        public static string TaskNoPermissionCancel {
            get {
                return ResourceManager.GetString("TaskNoPermissionCancel", resourceCulture);
            }
        }
        
        public static string Tasks {
            get {
                return ResourceManager.GetString("Tasks", resourceCulture);
            }
        }
        
        public static string TasksCreated {
            get {
                return ResourceManager.GetString("TasksCreated", resourceCulture);
            }
        }
        
        public static string TasksCreatedAsDelegate {
            get {
                return ResourceManager.GetString("TasksCreatedAsDelegate", resourceCulture);
            }
        }
        
        public static string TasksRecieved {
            get {
                return ResourceManager.GetString("TasksRecieved", resourceCulture);
            }
        }
        
        public static string TaskToMe {
            get {
                return ResourceManager.GetString("TaskToMe", resourceCulture);
            }
        }
        
        public static string TaskType {
            get {
                return ResourceManager.GetString("TaskType", resourceCulture);
            }
        }
        
        public static string TaskTypes {
            get {
                return ResourceManager.GetString("TaskTypes", resourceCulture);
            }
        }
        
        public static string Team {
            get {
                return ResourceManager.GetString("Team", resourceCulture);
            }
        }
        
        public static string Template {
            get {
                return ResourceManager.GetString("Template", resourceCulture);
            }
        }
        
        public static string TemplateCustomTabs {
            get {
                return ResourceManager.GetString("TemplateCustomTabs", resourceCulture);
            }
        }
        
        public static string TemplateDefaultAttachmentsPrompt {
            get {
                return ResourceManager.GetString("TemplateDefaultAttachmentsPrompt", resourceCulture);
            }
        }
        
        public static string TemplateFields {
            get {
                return ResourceManager.GetString("TemplateFields", resourceCulture);
            }
        }
        
        public static string TemplateID {
            get {
                return ResourceManager.GetString("TemplateID", resourceCulture);
            }
        }
    }
}
