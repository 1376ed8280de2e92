namespace SelraNia.Server.Common.Resources {
    public partial class Strings {
        
        public static string NoMatchesFound {
            get {
                return ResourceManager.GetString("NoMatchesFound", resourceCulture);
            }
        }
        
        public static string NoMatchingValue {
            get {
                return ResourceManager.GetString("NoMatchingValue", resourceCulture);
            }
        }
        
        public static string NoMoreExternalLicense {
            get {
                return ResourceManager.GetString("NoMoreExternalLicense", resourceCulture);
            }
        }
        
        public static string NonDispatcherSubItemsText {
            get {
                return ResourceManager.GetString("NonDispatcherSubItemsText", resourceCulture);
            }
        }
        
        public static string NonDispatcherSubItemsTitle {
            get {
                return ResourceManager.GetString("NonDispatcherSubItemsTitle", resourceCulture);
            }
        }
        
        public static string None {
            get {
                return ResourceManager.GetString("None", resourceCulture);
            }
        }
        
        public static string NoneValuesEnforcement {
            get {
                return ResourceManager.GetString("NoneValuesEnforcement", resourceCulture);
            }
        }
        
        public static string NonGroupSubTypeText {
            get {
                return ResourceManager.GetString("NonGroupSubTypeText", resourceCulture);
            }
        }
        
        public static string NonGroupSubTypeTitle {
            get {
                return ResourceManager.GetString("NonGroupSubTypeTitle", resourceCulture);
            }
        }
        
        public static string NonPublicViewOnPublicStatistic {
            get {
                return ResourceManager.GetString("NonPublicViewOnPublicStatistic", resourceCulture);
            }
        }
        
        public static string NoOptions {
            get {
                return ResourceManager.GetString("NoOptions", resourceCulture);
            }
        }
        
        public static string NoOptionsSelected {
            get {
                return ResourceManager.GetString("NoOptionsSelected", resourceCulture);
            }
        }
        
        public static string NoParentItems {
            get {
                return ResourceManager.GetString("NoParentItems", resourceCulture);
            }
        }
        
        public static string NoPermissions {
            get {
                return ResourceManager.GetString("NoPermissions", resourceCulture);
            }
        }
        
        public static string NoPermissionsTemplate {
            get {
                return ResourceManager.GetString("NoPermissionsTemplate", resourceCulture);
            }
        }
        
        public static string NoPermissionsToEditView {
            get {
                return ResourceManager.GetString("NoPermissionsToEditView", resourceCulture);
            }
        }
        
        public static string NoPermissionsToUnlockAttachment {
            get {
                return ResourceManager.GetString("NoPermissionsToUnlockAttachment", resourceCulture);
            }
        }
        
        public static string NoPermissionToEditItem {
            get {
                return ResourceManager.GetString("NoPermissionToEditItem", resourceCulture);
            }
        }
        
        public static string NoPermissionToPerformActionsOnItem {
            get {
                return ResourceManager.GetString("NoPermissionToPerformActionsOnItem", resourceCulture);
            }
        }
        
        public static string NoPermissionUser {
            get {
                return ResourceManager.GetString("NoPermissionUser", resourceCulture);
            }
        }
        
        public static string NoPermissionValueChange {
            get {
                return ResourceManager.GetString("NoPermissionValueChange", resourceCulture);
            }
        }
        
        public static string NoReportingLicense {
            get {
                return ResourceManager.GetString("NoReportingLicense", resourceCulture);
            }
        }
        
        public static string NoResults {
            get {
                return ResourceManager.GetString("NoResults", resourceCulture);
            }
        }
        
        public static string Normal {
            get {
                return ResourceManager.GetString("Normal", resourceCulture);
            }
        }
        
        public static string NoSiteLicense {
            get {
                return ResourceManager.GetString("NoSiteLicense", resourceCulture);
            }
        }
        
        public static string NoSiteLicenseSolutions {
            get {
                return ResourceManager.GetString("NoSiteLicenseSolutions", resourceCulture);
            }
        }
        
        public static string NoSolution {
            get {
                return ResourceManager.GetString("NoSolution", resourceCulture);
            }
        }
        
        public static string NoSort {
            get {
                return ResourceManager.GetString("NoSort", resourceCulture);
            }
        }
        
        public static string NoStatisticLicense {
            get {
                return ResourceManager.GetString("NoStatisticLicense", resourceCulture);
            }
        }
        
        public static string NoSubItems {
            get {
                return ResourceManager.GetString("NoSubItems", resourceCulture);
            }
        }
        
        public static string Not {
            get {
                return ResourceManager.GetString("Not", resourceCulture);
            }
        }
        
        public static string NotAllAttachmentPagesViewedText {
            get {
                return ResourceManager.GetString("NotAllAttachmentPagesViewedText", resourceCulture);
            }
        }
        
        public static string NotAllAttachmentPagesViewedTitle {
            get {
                return ResourceManager.GetString("NotAllAttachmentPagesViewedTitle", resourceCulture);
            }
        }
        
        public static string Note {
            get {
                return ResourceManager.GetString("Note", resourceCulture);
            }
        }
        
        public static string NoTemplates {
            get {
                return ResourceManager.GetString("NoTemplates", resourceCulture);
            }
        }
        
        public static string NotEnableActiveAutomaticInsertTooTestDocumentTogether {
            get {
                return ResourceManager.GetString("NotEnableActiveAutomaticInsertTooTestDocumentTogether", resourceCulture);
            }
        }
        
        public static string Notification {
            get {
                return ResourceManager.GetString("Notification", resourceCulture);
            }
        }
        
        public static string Notifications {
            get {
                return ResourceManager.GetString("Notifications", resourceCulture);
            }
        }
        
        public static string NotificationType {
            get {
                return ResourceManager.GetString("NotificationType", resourceCulture);
            }
        }
        
        public static string NotifyOnlyUsers {
            get {
                return ResourceManager.GetString("NotifyOnlyUsers", resourceCulture);
            }
        }
        
        public static string NoTilesSelected {
            get {
                return ResourceManager.GetString("NoTilesSelected", resourceCulture);
            }
        }
        
        public static string NotLoggedIn {
            get {
                return ResourceManager.GetString("NotLoggedIn", resourceCulture);
            }
        }
        
        public static string NotOnline {
            get {
                return ResourceManager.GetString("NotOnline", resourceCulture);
            }
        }
        
        public static string NotSaved {
            get {
                return ResourceManager.GetString("NotSaved", resourceCulture);
            }
        }
        
        public static string NoType {
            get {
                return ResourceManager.GetString("NoType", resourceCulture);
            }
        }
        
        public static string NoUserLicense {
            get {
                return ResourceManager.GetString("NoUserLicense", resourceCulture);
            }
        }
        
        public static string NoUsersSelected {
            get {
                return ResourceManager.GetString("NoUsersSelected", resourceCulture);
            }
        }
        
        public static string November {
            get {
                return ResourceManager.GetString("November", resourceCulture);
            }
        }
        
        public static string NoViewsDefined {
            get {
                return ResourceManager.GetString("NoViewsDefined", resourceCulture);
            }
        }
        
        public static string NT {
            get {
                return ResourceManager.GetString("NT", resourceCulture);
            }
        }
        
        public static string NumberOfButtons {
            get {
                return ResourceManager.GetString("NumberOfButtons", resourceCulture);
            }
        }
        
        public static string NumberOfChars {
            get {
                return ResourceManager.GetString("NumberOfChars", resourceCulture);
            }
        }
        
        public static string NumberOfItems {
            get {
                return ResourceManager.GetString("NumberOfItems", resourceCulture);
            }
        }
        
        public static string NumberRows {
            get {
                return ResourceManager.GetString("NumberRows", resourceCulture);
            }
        }
        
        public static string NumeratorOptions {
            get {
                return ResourceManager.GetString("NumeratorOptions", resourceCulture);
            }
        }
        
        public static string Numeric {
            get {
                return ResourceManager.GetString("Numeric", resourceCulture);
            }
        }
        
        public static string Occurrences {
            get {
                return ResourceManager.GetString("Occurrences", resourceCulture);
            }
        }
        
        public static string October {
            get {
                return ResourceManager.GetString("October", resourceCulture);
            }
        }
        
        public static string Office {
            get {
                return ResourceManager.GetString("Office", resourceCulture);
            }
        }
        
        public static string Offline {
            get {
                return ResourceManager.GetString("Offline", resourceCulture);
            }
        }
        
        public static string Ok {
            get {
                return ResourceManager.GetString("Ok", resourceCulture);
            }
        }
        
        public static string OldValue {
            get {
                return ResourceManager.GetString("OldValue", resourceCulture);
            }
        }
        
        public static string oldValueActivity {
            get {
                return ResourceManager.GetString("oldValueActivity", resourceCulture);
            }
        }
        
        public static string OneFileUploadedSuccessfully {
            get {
                return ResourceManager.GetString("OneFileUploadedSuccessfully", resourceCulture);
            }
        }
        
        public static string Online {
            get {
                return ResourceManager.GetString("Online", resourceCulture);
            }
        }
        
        public static string OnlyOneIsInfluencing {
            get {
                return ResourceManager.GetString("OnlyOneIsInfluencing", resourceCulture);
            }
        }
        
        public static string OnlyWordSupported {
            get {
                return ResourceManager.GetString("OnlyWordSupported", resourceCulture);
            }
        }
        
        public static string OnTimeHigh {
            get {
                return ResourceManager.GetString("OnTimeHigh", resourceCulture);
            }
        }
        
        public static string OnTimeItems {
            get {
                return ResourceManager.GetString("OnTimeItems", resourceCulture);
            }
        }
        
        public static string OnTimeLow {
            get {
                return ResourceManager.GetString("OnTimeLow", resourceCulture);
            }
        }
        
        public static string OnTimeMeduim {
            get {
                return ResourceManager.GetString("OnTimeMeduim", resourceCulture);
            }
        }
        
        public static string Open {
            get {
                return ResourceManager.GetString("Open", resourceCulture);
            }
        }
        
        public static string OpenInEditMode {
            get {
                return ResourceManager.GetString("OpenInEditMode", resourceCulture);
            }
        }
        
        public static string OpenIPC {
            get {
                return ResourceManager.GetString("OpenIPC", resourceCulture);
            }
        }
        
        public static string OpenItem {
            get {
                return ResourceManager.GetString("OpenItem", resourceCulture);
            }
        }
        
        public static string OpenItemOnClikcColumns {
            get {
                return ResourceManager.GetString("OpenItemOnClikcColumns", resourceCulture);
            }
        }
        
        public static string OpenItems {
            get {
                return ResourceManager.GetString("OpenItems", resourceCulture);
            }
        }
        
        public static string OpenTasks {
            get {
                return ResourceManager.GetString("OpenTasks", resourceCulture);
            }
        }
        
        public static string OpenTitlesInEditMode {
            get {
                return ResourceManager.GetString("OpenTitlesInEditMode", resourceCulture);
            }
        }
        
        public static string Options {
            get {
                return ResourceManager.GetString("Options", resourceCulture);
            }
        }
        
        public static string Or {
            get {
                return ResourceManager.GetString("Or", resourceCulture);
            }
        }
        
        public static string OriginalDueDate {
            get {
                return ResourceManager.GetString("OriginalDueDate", resourceCulture);
            }
        }
        
        public static string OrMoreCharacter {
            get {
                return ResourceManager.GetString("OrMoreCharacter", resourceCulture);
            }
        }
        
        public static string OrSelect {
            get {
                return ResourceManager.GetString("OrSelect", resourceCulture);
            }
        }
        
        public static string Other {
            get {
                return ResourceManager.GetString("Other", resourceCulture);
            }
        }
        
        public static string OtherActions {
            get {
                return ResourceManager.GetString("OtherActions", resourceCulture);
            }
        }
        
        public static string OtherChanges {
            get {
                return ResourceManager.GetString("OtherChanges", resourceCulture);
            }
        }
        
        public static string OtherNamesExist {
            get {
                return ResourceManager.GetString("OtherNamesExist", resourceCulture);
            }
        }
        
        public static string OtherSubDomains {
            get {
                return ResourceManager.GetString("OtherSubDomains", resourceCulture);
            }
        }
        
        public static string OuickDocument {
            get {
                return ResourceManager.GetString("OuickDocument", resourceCulture);
            }
        }
        
        public static string Output {
            get {
                return ResourceManager.GetString("Output", resourceCulture);
            }
        }
        
        public static string Overwrite {
            get {
                return ResourceManager.GetString("Overwrite", resourceCulture);
            }
        }
        
        public static string OverwriteExistingUsers {
            get {
                return ResourceManager.GetString("OverwriteExistingUsers", resourceCulture);
            }
        }
        
        public static string PageOrientation {
            get {
                return ResourceManager.GetString("PageOrientation", resourceCulture);
            }
        }
        
        public static string Panes {
            get {
                return ResourceManager.GetString("Panes", resourceCulture);
            }
        }
        
        public static string PaneType {
            get {
                return ResourceManager.GetString("PaneType", resourceCulture);
            }
        }
        
        public static string ParentField {
            get {
                return ResourceManager.GetString("ParentField", resourceCulture);
            }
        }
        
        public static string ParentFieldOption {
            get {
                return ResourceManager.GetString("ParentFieldOption", resourceCulture);
            }
        }
        
        public static string ParentFolderName {
            get {
                return ResourceManager.GetString("ParentFolderName", resourceCulture);
            }
        }
        
        public static string ParentItem {
            get {
                return ResourceManager.GetString("ParentItem", resourceCulture);
            }
        }
        
        public static string ParentItemField {
            get {
                return ResourceManager.GetString("ParentItemField", resourceCulture);
            }
        }
        
        public static string ParentItemIsNotDispatchItemText {
            get {
                return ResourceManager.GetString("ParentItemIsNotDispatchItemText", resourceCulture);
            }
        }
        
        public static string ParentItemIsNotDispatchItemTitle {
            get {
                return ResourceManager.GetString("ParentItemIsNotDispatchItemTitle", resourceCulture);
            }
        }
        
        public static string ParentItems {
            get {
                return ResourceManager.GetString("ParentItems", resourceCulture);
            }
        }
        
        public static string ParentLabel {
            get {
                return ResourceManager.GetString("ParentLabel", resourceCulture);
            }
        }
        
        public static string ParentScreen {
            get {
                return ResourceManager.GetString("ParentScreen", resourceCulture);
            }
        }
        
        public static string ParentTable {
            get {
                return ResourceManager.GetString("ParentTable", resourceCulture);
            }
        }
        
        public static string Password {
            get {
                return ResourceManager.GetString("Password", resourceCulture);
            }
        }
        
        public static string Percentage {
            get {
                return ResourceManager.GetString("Percentage", resourceCulture);
            }
        }
        
        public static string PercentageView {
            get {
                return ResourceManager.GetString("PercentageView", resourceCulture);
            }
        }
        
        public static string PerformingDelegate {
            get {
                return ResourceManager.GetString("PerformingDelegate", resourceCulture);
            }
        }
        
        public static string Period {
            get {
                return ResourceManager.GetString("Period", resourceCulture);
            }
        }
        
        public static string Permission {
            get {
                return ResourceManager.GetString("Permission", resourceCulture);
            }
        }
        
        public static string Permissions {
            get {
                return ResourceManager.GetString("Permissions", resourceCulture);
            }
        }
        
        public static string Personal {
            get {
                return ResourceManager.GetString("Personal", resourceCulture);
            }
        }
        
        public static string PersonalReport {
            get {
                return ResourceManager.GetString("PersonalReport", resourceCulture);
            }
        }
        
        public static string Pie {
            get {
                return ResourceManager.GetString("Pie", resourceCulture);
            }
        }
        
        public static string PleaseEnter {
            get {
                return ResourceManager.GetString("PleaseEnter", resourceCulture);
            }
        }
        
        public static string Portrait {
            get {
                return ResourceManager.GetString("Portrait", resourceCulture);
            }
        }
        
        public static string PrecedentText {
            get {
                return ResourceManager.GetString("PrecedentText", resourceCulture);
            }
        }
        
        public static string Prefix {
            get {
                return ResourceManager.GetString("Prefix", resourceCulture);
            }
        }
        
        public static string Prev {
            get {
                return ResourceManager.GetString("Prev", resourceCulture);
            }
        }
        
        public static string Preview {
            get {
                return ResourceManager.GetString("Preview", resourceCulture);
            }
        }
        
        public static string PreviousStatusDuration {
            get {
                return ResourceManager.GetString("PreviousStatusDuration", resourceCulture);
            }
        }
        
        public static string PrevPage {
            get {
                return ResourceManager.GetString("PrevPage", resourceCulture);
            }
        }
        
        public static string PrevValue {
            get {
                return ResourceManager.GetString("PrevValue", resourceCulture);
            }
        }
        
        public static string PrincipalEmail {
            get {
                return ResourceManager.GetString("PrincipalEmail", resourceCulture);
            }
        }
        
        public static string PrincipalID {
            get {
                return ResourceManager.GetString("PrincipalID", resourceCulture);
            }
        }
        
        public static string PrincipalName {
            get {
                return ResourceManager.GetString("PrincipalName", resourceCulture);
            }
        }
        
        public static string Print {
            get {
                return ResourceManager.GetString("Print", resourceCulture);
            }
        }
        
        public static string PrintingPages {
            get {
                return ResourceManager.GetString("PrintingPages", resourceCulture);
            }
        }
        
        public static string PrintPreview {
            get {
                return ResourceManager.GetString("PrintPreview", resourceCulture);
            }
        }
        
        public static string PrintPreviewExport {
            get {
                return ResourceManager.GetString("PrintPreviewExport", resourceCulture);
            }
        }
        
        public static string Priority {
            get {
                return ResourceManager.GetString("Priority", resourceCulture);
            }
        }
        
        public static string Priority1 {
            get {
                return ResourceManager.GetString("Priority1", resourceCulture);
            }
        }
        
        public static string Priority2 {
            get {
                return ResourceManager.GetString("Priority2", resourceCulture);
            }
        }
        
        public static string Priority3 {
            get {
                return ResourceManager.GetString("Priority3", resourceCulture);
            }
        }
        
        public static string PriorityChange {
            get {
                return ResourceManager.GetString("PriorityChange", resourceCulture);
            }
        }
        
        public static string PriorityConfirm {
            get {
                return ResourceManager.GetString("PriorityConfirm", resourceCulture);
            }
        }
        
        public static string Private {
            get {
                return ResourceManager.GetString("Private", resourceCulture);
            }
        }
        
        public static string PrivateSettings {
            get {
                return ResourceManager.GetString("PrivateSettings", resourceCulture);
            }
        }
        
        public static string PrivateStatistics {
            get {
                return ResourceManager.GetString("PrivateStatistics", resourceCulture);
            }
        }
        
        public static string PrivateViews {
            get {
                return ResourceManager.GetString("PrivateViews", resourceCulture);
            }
        }
        
        public static string ProblemWithSplitToRecipients {
            get {
                return ResourceManager.GetString("ProblemWithSplitToRecipients", resourceCulture);
            }
        }
        
        public static string ProcessManager {
            get {
                return ResourceManager.GetString("ProcessManager", resourceCulture);
            }
        }
        
        public static string ProcessManagers {
            get {
                return ResourceManager.GetString("ProcessManagers", resourceCulture);
            }
        }
        
        public static string ProducingReport {
            get {
                return ResourceManager.GetString("ProducingReport", resourceCulture);
            }
        }
        
        public static string Projects {
            get {
                return ResourceManager.GetString("Projects", resourceCulture);
            }
        }
        
        public static string PromptCopyToDescriptionPrefix {
            get {
                return ResourceManager.GetString("PromptCopyToDescriptionPrefix", resourceCulture);
            }
        }
        
        public static string PromptCopyToDescriptionSuffix {
            get {
                return ResourceManager.GetString("PromptCopyToDescriptionSuffix", resourceCulture);
            }
        }
        
        public static string PromptCreateRetroactiveItem {
            get {
                return ResourceManager.GetString("PromptCreateRetroactiveItem", resourceCulture);
            }
        }
        
        public static string PropertyType {
            get {
                return ResourceManager.GetString("PropertyType", resourceCulture);
            }
        }
        
        public static string PublicStatistic {
            get {
                return ResourceManager.GetString("PublicStatistic", resourceCulture);
            }
        }
        
        public static string PublicStatisticBasedOnView {
            get {
                return ResourceManager.GetString("PublicStatisticBasedOnView", resourceCulture);
            }
        }
        
        public static string PublicStatisticOnNonPublicView {
            get {
                return ResourceManager.GetString("PublicStatisticOnNonPublicView", resourceCulture);
            }
        }
        
        public static string PublicStatistics {
            get {
                return ResourceManager.GetString("PublicStatistics", resourceCulture);
            }
        }
        
        public static string PublicType {
            get {
                return ResourceManager.GetString("PublicType", resourceCulture);
            }
        }
        
        public static string PublicView {
            get {
                return ResourceManager.GetString("PublicView", resourceCulture);
            }
        }
        
        public static string PublicViews {
            get {
                return ResourceManager.GetString("PublicViews", resourceCulture);
            }
        }
        
        public static string Publish {
            get {
                return ResourceManager.GetString("Publish", resourceCulture);
            }
        }
        
        public static string Published {
            get {
                return ResourceManager.GetString("Published", resourceCulture);
            }
        }
        
        public static string PublishedDate {
            get {
                return ResourceManager.GetString("PublishedDate", resourceCulture);
            }
        }
        
        public static string Publishing {
            get {
                return ResourceManager.GetString("Publishing", resourceCulture);
            }
        }
        
        public static string Quarter {
            get {
                return ResourceManager.GetString("Quarter", resourceCulture);
            }
        }
        
        public static string Quarterly {
            get {
                return ResourceManager.GetString("Quarterly", resourceCulture);
            }
        }
        
        public static string QucikDocSubTypeTitle {
            get {
                return ResourceManager.GetString("QucikDocSubTypeTitle", resourceCulture);
            }
        }
        
        public static string Questionnaire {
            get {
                return ResourceManager.GetString("Questionnaire", resourceCulture);
            }
        }
        
        public static string QuickSearchInView {
            get {
                return ResourceManager.GetString("QuickSearchInView", resourceCulture);
            }
        }
        
        public static string RangeOfRecurrence {
            get {
                return ResourceManager.GetString("RangeOfRecurrence", resourceCulture);
            }
        }
        
        public static string ReceivedItem {
            get {
                return ResourceManager.GetString("ReceivedItem", resourceCulture);
            }
        }
        
        public static string Recipients {
            get {
                return ResourceManager.GetString("Recipients", resourceCulture);
            }
        }
        
        public static string RecipientsManagers {
            get {
                return ResourceManager.GetString("RecipientsManagers", resourceCulture);
            }
        }
        
        public static string RecipientStatusChange {
            get {
                return ResourceManager.GetString("RecipientStatusChange", resourceCulture);
            }
        }
        
        public static string RecurrencePattern {
            get {
                return ResourceManager.GetString("RecurrencePattern", resourceCulture);
            }
        }
        
        public static string RecurrenceStartDateInThePast {
            get {
                return ResourceManager.GetString("RecurrenceStartDateInThePast", resourceCulture);
            }
        }
        
        public static string RecurrenceSubTypeID {
            get {
                return ResourceManager.GetString("RecurrenceSubTypeID", resourceCulture);
            }
        }
        
        public static string RecurrentTasks {
            get {
                return ResourceManager.GetString("RecurrentTasks", resourceCulture);
            }
        }
        
        public static string RedFieldsAreRequired {
            get {
                return ResourceManager.GetString("RedFieldsAreRequired", resourceCulture);
            }
        }
        
        public static string ReduceParentItems {
            get {
                return ResourceManager.GetString("ReduceParentItems", resourceCulture);
            }
        }
        
        public static string RedValueFrom {
            get {
                return ResourceManager.GetString("RedValueFrom", resourceCulture);
            }
        }
        
        public static string Refresh {
            get {
                return ResourceManager.GetString("Refresh", resourceCulture);
            }
        }
        
        public static string RefreshDescription {
            get {
                return ResourceManager.GetString("RefreshDescription", resourceCulture);
            }
        }
        
        public static string RefreshUsers {
            get {
                return ResourceManager.GetString("RefreshUsers", resourceCulture);
            }
        }
        
        public static string Regular {
            get {
                return ResourceManager.GetString("Regular", resourceCulture);
            }
        }
        
        public static string Relation {
            get {
                return ResourceManager.GetString("Relation", resourceCulture);
            }
        }
        
        public static string Reminder {
            get {
                return ResourceManager.GetString("Reminder", resourceCulture);
            }
        }
        
        public static string ReminderAll {
            get {
                return ResourceManager.GetString("ReminderAll", resourceCulture);
            }
        }
        
        public static string ReminderDateBeforeToday {
            get {
                return ResourceManager.GetString("ReminderDateBeforeToday", resourceCulture);
            }
        }
        
        public static string ReminderMe {
            get {
                return ResourceManager.GetString("ReminderMe", resourceCulture);
            }
        }
        
        public static string ReminderRecipients {
            get {
                return ResourceManager.GetString("ReminderRecipients", resourceCulture);
            }
        }
        
        public static string Reminders {
            get {
                return ResourceManager.GetString("Reminders", resourceCulture);
            }
        }
        
        public static string RemindersFromMe {
            get {
                return ResourceManager.GetString("RemindersFromMe", resourceCulture);
            }
        }
        
        public static string RemindersToMe {
            get {
                return ResourceManager.GetString("RemindersToMe", resourceCulture);
            }
        }
        
        public static string ReminderSuffix {
            get {
                return ResourceManager.GetString("ReminderSuffix", resourceCulture);
            }
        }
        
        public static string RemindMe {
            get {
                return ResourceManager.GetString("RemindMe", resourceCulture);
            }
        }
        
        public static string Remove {
            get {
                return ResourceManager.GetString("Remove", resourceCulture);
            }
        }
        
        public static string RemoveCondition {
            get {
                return ResourceManager.GetString("RemoveCondition", resourceCulture);
            }
        }
        
        public static string RemoveConditionGroup {
            get {
                return ResourceManager.GetString("RemoveConditionGroup", resourceCulture);
            }
        }
        
        public static string RemoveLicense {
            get {
                return ResourceManager.GetString("RemoveLicense", resourceCulture);
            }
        }
        
        public static string RemoveSubType {
            get {
                return ResourceManager.GetString("RemoveSubType", resourceCulture);
            }
        }
        
        public static string RemoveTable {
            get {
                return ResourceManager.GetString("RemoveTable", resourceCulture);
            }
        }
        
        public static string RemoveUsersAccordingly {
            get {
                return ResourceManager.GetString("RemoveUsersAccordingly", resourceCulture);
            }
        }
        
        public static string RenameGroup {
            get {
                return ResourceManager.GetString("RenameGroup", resourceCulture);
            }
        }
        
        public static string RenameView {
            get {
                return ResourceManager.GetString("RenameView", resourceCulture);
            }
        }
        
        public static string Reopen {
            get {
                return ResourceManager.GetString("Reopen", resourceCulture);
            }
        }
        
        public static string ReopenAction {
            get {
                return ResourceManager.GetString("ReopenAction", resourceCulture);
            }
        }
        
        public static string ReopenByInitiator {
            get {
                return ResourceManager.GetString("ReopenByInitiator", resourceCulture);
            }
        }
        
        public static string ReopenDispatchItem {
            get {
                return ResourceManager.GetString("ReopenDispatchItem", resourceCulture);
            }
        }
        
        public static string ReopenDispatchItemAction {
            get {
                return ResourceManager.GetString("ReopenDispatchItemAction", resourceCulture);
            }
        }
        
        public static string ReopenFor {
            get {
                return ResourceManager.GetString("ReopenFor", resourceCulture);
            }
        }
        
        public static string ReopenItem {
            get {
                return ResourceManager.GetString("ReopenItem", resourceCulture);
            }
        }
        
        public static string ReopenLinearProgress {
            get {
                return ResourceManager.GetString("ReopenLinearProgress", resourceCulture);
            }
        }
        
        public static string Replace {
            get {
                return ResourceManager.GetString("Replace", resourceCulture);
            }
        }
        
        public static string ReportCCRecipients {
            get {
                return ResourceManager.GetString("ReportCCRecipients", resourceCulture);
            }
        }
        
        public static string ReportDelegates {
            get {
                return ResourceManager.GetString("ReportDelegates", resourceCulture);
            }
        }
        
        public static string ReportFieldNotInViewFields {
            get {
                return ResourceManager.GetString("ReportFieldNotInViewFields", resourceCulture);
            }
        }
        
        public static string Reporting {
            get {
                return ResourceManager.GetString("Reporting", resourceCulture);
            }
        }
        
        public static string Reports {
            get {
                return ResourceManager.GetString("Reports", resourceCulture);
            }
        }
        
        public static string ReportScheduling {
            get {
                return ResourceManager.GetString("ReportScheduling", resourceCulture);
            }
        }
        
        public static string ReportTasksRecipients {
            get {
                return ResourceManager.GetString("ReportTasksRecipients", resourceCulture);
            }
        }
        
        public static string ReportTime {
            get {
                return ResourceManager.GetString("ReportTime", resourceCulture);
            }
        }
        
        public static string ReportType {
            get {
                return ResourceManager.GetString("ReportType", resourceCulture);
            }
        }
        
        public static string ReportTypeOutlook {
            get {
                return ResourceManager.GetString("ReportTypeOutlook", resourceCulture);
            }
        }
        
        public static string ReportTypeView {
            get {
                return ResourceManager.GetString("ReportTypeView", resourceCulture);
            }
        }
        
        public static string RequestDoneEmailWillBeSent {
            get {
                return ResourceManager.GetString("RequestDoneEmailWillBeSent", resourceCulture);
            }
        }
        
        public static string RequirdAttachmentsQuantitfyForField {
            get {
                return ResourceManager.GetString("RequirdAttachmentsQuantitfyForField", resourceCulture);
            }
        }
        
        public static string RequirdAttachmentsQuantitfyForFieldAtLeast {
            get {
                return ResourceManager.GetString("RequirdAttachmentsQuantitfyForFieldAtLeast", resourceCulture);
            }
        }
        
        public static string RequirdAttachmentsQuantitfyForFieldLess {
            get {
                return ResourceManager.GetString("RequirdAttachmentsQuantitfyForFieldLess", resourceCulture);
            }
        }
        
        public static string Required {
            get {
                return ResourceManager.GetString("Required", resourceCulture);
            }
        }
        
        public static string RequiredFields {
            get {
                return ResourceManager.GetString("RequiredFields", resourceCulture);
            }
        }
        
        public static string RequiredQuantity {
            get {
                return ResourceManager.GetString("RequiredQuantity", resourceCulture);
            }
        }
        
        public static string RequireResponseOnComplete {
            get {
                return ResourceManager.GetString("RequireResponseOnComplete", resourceCulture);
            }
        }
        
        public static string Reset {
            get {
                return ResourceManager.GetString("Reset", resourceCulture);
            }
        }
        
        public static string ResetButton {
            get {
                return ResourceManager.GetString("ResetButton", resourceCulture);
            }
        }
        
        public static string ResetCondition {
            get {
                return ResourceManager.GetString("ResetCondition", resourceCulture);
            }
        }
        
        public static string Resolution {
            get {
                return ResourceManager.GetString("Resolution", resourceCulture);
            }
        }
        
        public static string Respond {
            get {
                return ResourceManager.GetString("Respond", resourceCulture);
            }
        }
        
        public static string RespondDone {
            get {
                return ResourceManager.GetString("RespondDone", resourceCulture);
            }
        }
        
        public static string ResponseField {
            get {
                return ResourceManager.GetString("ResponseField", resourceCulture);
            }
        }
        
        public static string ResponseFields {
            get {
                return ResourceManager.GetString("ResponseFields", resourceCulture);
            }
        }
        
        public static string ResponsesCopiedSuccessfully {
            get {
                return ResourceManager.GetString("ResponsesCopiedSuccessfully", resourceCulture);
            }
        }
        
        public static string Responsible {
            get {
                return ResourceManager.GetString("Responsible", resourceCulture);
            }
        }
        
        public static string Restore {
            get {
                return ResourceManager.GetString("Restore", resourceCulture);
            }
        }
        
        public static string RestoreDefault {
            get {
                return ResourceManager.GetString("RestoreDefault", resourceCulture);
            }
        }
        
        public static string ReturnedToDispatcher {
            get {
                return ResourceManager.GetString("ReturnedToDispatcher", resourceCulture);
            }
        }
        
        public static string ReturnEvery {
            get {
                return ResourceManager.GetString("ReturnEvery", resourceCulture);
            }
        }
        
        public static string ReturnItemToCreator {
            get {
                return ResourceManager.GetString("ReturnItemToCreator", resourceCulture);
            }
        }
        
        public static string ReturnToCreatorAction {
            get {
                return ResourceManager.GetString("ReturnToCreatorAction", resourceCulture);
            }
        }
        
        public static string RichText {
            get {
                return ResourceManager.GetString("RichText", resourceCulture);
            }
        }
        
        public static string Right {
            get {
                return ResourceManager.GetString("Right", resourceCulture);
            }
        }
        
        public static string RightAlign {
            get {
                return ResourceManager.GetString("RightAlign", resourceCulture);
            }
        }
    }
}
