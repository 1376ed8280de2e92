namespace SelraNia.Server.Common.Resources {
    public partial class Strings {
        
        public static string IsInfluencing {
            get {
                return ResourceManager.GetString("IsInfluencing", resourceCulture);
            }
        }
        
        public static string IsKey {
            get {
                return ResourceManager.GetString("IsKey", resourceCulture);
            }
        }
        
        public static string IsKeyValidField {
            get {
                return ResourceManager.GetString("IsKeyValidField", resourceCulture);
            }
        }
        
        public static string IsNaN {
            get {
                return ResourceManager.GetString("IsNaN", resourceCulture);
            }
        }
        
        public static string IsNotEmpty {
            get {
                return ResourceManager.GetString("IsNotEmpty", resourceCulture);
            }
        }
        
        public static string IsNT {
            get {
                return ResourceManager.GetString("IsNT", resourceCulture);
            }
        }
        
        public static string IsNumerator {
            get {
                return ResourceManager.GetString("IsNumerator", resourceCulture);
            }
        }
        
        public static string IsParent {
            get {
                return ResourceManager.GetString("IsParent", resourceCulture);
            }
        }
        
        public static string IsParentItem {
            get {
                return ResourceManager.GetString("IsParentItem", resourceCulture);
            }
        }
        
        public static string IsPublic {
            get {
                return ResourceManager.GetString("IsPublic", resourceCulture);
            }
        }
        
        public static string IsRecurrent {
            get {
                return ResourceManager.GetString("IsRecurrent", resourceCulture);
            }
        }
        
        public static string IsTreeView {
            get {
                return ResourceManager.GetString("IsTreeView", resourceCulture);
            }
        }
        
        public static string IsValid {
            get {
                return ResourceManager.GetString("IsValid", resourceCulture);
            }
        }
        
        public static string IsWeb {
            get {
                return ResourceManager.GetString("IsWeb", resourceCulture);
            }
        }
        
        public static string ItemIsDuplicate {
            get {
                return ResourceManager.GetString("ItemIsDuplicate", resourceCulture);
            }
        }
        
        public static string Items {
            get {
                return ResourceManager.GetString("Items", resourceCulture);
            }
        }
        
        public static string ItemsCount {
            get {
                return ResourceManager.GetString("ItemsCount", resourceCulture);
            }
        }
        
        public static string ItemsInfo {
            get {
                return ResourceManager.GetString("ItemsInfo", resourceCulture);
            }
        }
        
        public static string ItemsQueue {
            get {
                return ResourceManager.GetString("ItemsQueue", resourceCulture);
            }
        }
        
        public static string ItemsStatusClose {
            get {
                return ResourceManager.GetString("ItemsStatusClose", resourceCulture);
            }
        }
        
        public static string ItemsStatusCloseToDueDate {
            get {
                return ResourceManager.GetString("ItemsStatusCloseToDueDate", resourceCulture);
            }
        }
        
        public static string ItemsStatusLate {
            get {
                return ResourceManager.GetString("ItemsStatusLate", resourceCulture);
            }
        }
        
        public static string ItemsStatusOnTime {
            get {
                return ResourceManager.GetString("ItemsStatusOnTime", resourceCulture);
            }
        }
        
        public static string ItemsTable {
            get {
                return ResourceManager.GetString("ItemsTable", resourceCulture);
            }
        }
        
        public static string ItemStatus {
            get {
                return ResourceManager.GetString("ItemStatus", resourceCulture);
            }
        }
        
        public static string ItemsType {
            get {
                return ResourceManager.GetString("ItemsType", resourceCulture);
            }
        }
        
        public static string ItemsViewCount {
            get {
                return ResourceManager.GetString("ItemsViewCount", resourceCulture);
            }
        }
        
        public static string ItemUpdate {
            get {
                return ResourceManager.GetString("ItemUpdate", resourceCulture);
            }
        }
        
        public static string January {
            get {
                return ResourceManager.GetString("January", resourceCulture);
            }
        }
        
        public static string Jobs {
            get {
                return ResourceManager.GetString("Jobs", resourceCulture);
            }
        }
        
        public static string JobsSet {
            get {
                return ResourceManager.GetString("JobsSet", resourceCulture);
            }
        }
        
        public static string JobTitle {
            get {
                return ResourceManager.GetString("JobTitle", resourceCulture);
            }
        }
        
        public static string JobTitle_short {
            get {
                return ResourceManager.GetString("JobTitle_short", resourceCulture);
            }
        }
        
        public static string July {
            get {
                return ResourceManager.GetString("July", resourceCulture);
            }
        }
        
        public static string June {
            get {
                return ResourceManager.GetString("June", resourceCulture);
            }
        }
        
        public static string Keep {
            get {
                return ResourceManager.GetString("Keep", resourceCulture);
            }
        }
        
        public static string KeepCopy {
            get {
                return ResourceManager.GetString("KeepCopy", resourceCulture);
            }
        }
        
        public static string Key {
            get {
                return ResourceManager.GetString("Key", resourceCulture);
            }
        }
        
        public static string KeyFieldsData {
            get {
                return ResourceManager.GetString("KeyFieldsData", resourceCulture);
            }
        }
        
        public static string LabelName {
            get {
                return ResourceManager.GetString("LabelName", resourceCulture);
            }
        }
        
        public static string Labels {
            get {
                return ResourceManager.GetString("Labels", resourceCulture);
            }
        }
        
        public static string LabelsTheLangOnly {
            get {
                return ResourceManager.GetString("LabelsTheLangOnly", resourceCulture);
            }
        }
        
        public static string LableCC {
            get {
                return ResourceManager.GetString("LableCC", resourceCulture);
            }
        }
        
        public static string LableInitiator {
            get {
                return ResourceManager.GetString("LableInitiator", resourceCulture);
            }
        }
        
        public static string LableTo {
            get {
                return ResourceManager.GetString("LableTo", resourceCulture);
            }
        }
        
        public static string Landscape {
            get {
                return ResourceManager.GetString("Landscape", resourceCulture);
            }
        }
        
        public static string Language {
            get {
                return ResourceManager.GetString("Language", resourceCulture);
            }
        }
        
        public static string Last {
            get {
                return ResourceManager.GetString("Last", resourceCulture);
            }
        }
        
        public static string LastActivities {
            get {
                return ResourceManager.GetString("LastActivities", resourceCulture);
            }
        }
        
        public static string LastFailedLoginAttempts {
            get {
                return ResourceManager.GetString("LastFailedLoginAttempts", resourceCulture);
            }
        }
        
        public static string LastLoginTime {
            get {
                return ResourceManager.GetString("LastLoginTime", resourceCulture);
            }
        }
        
        public static string LastSavedDate {
            get {
                return ResourceManager.GetString("LastSavedDate", resourceCulture);
            }
        }
        
        public static string LastUpdateDate {
            get {
                return ResourceManager.GetString("LastUpdateDate", resourceCulture);
            }
        }
        
        public static string LastXDays {
            get {
                return ResourceManager.GetString("LastXDays", resourceCulture);
            }
        }
        
        public static string Late {
            get {
                return ResourceManager.GetString("Late", resourceCulture);
            }
        }
        
        public static string LateHighInProgress {
            get {
                return ResourceManager.GetString("LateHighInProgress", resourceCulture);
            }
        }
        
        public static string LateHighNew {
            get {
                return ResourceManager.GetString("LateHighNew", resourceCulture);
            }
        }
        
        public static string LateItems {
            get {
                return ResourceManager.GetString("LateItems", resourceCulture);
            }
        }
        
        public static string LateLowInProgress {
            get {
                return ResourceManager.GetString("LateLowInProgress", resourceCulture);
            }
        }
        
        public static string LateLowNew {
            get {
                return ResourceManager.GetString("LateLowNew", resourceCulture);
            }
        }
        
        public static string LateMeduimInProgress {
            get {
                return ResourceManager.GetString("LateMeduimInProgress", resourceCulture);
            }
        }
        
        public static string LateMeduimNew {
            get {
                return ResourceManager.GetString("LateMeduimNew", resourceCulture);
            }
        }
        
        public static string Later {
            get {
                return ResourceManager.GetString("Later", resourceCulture);
            }
        }
        
        public static string LateTime {
            get {
                return ResourceManager.GetString("LateTime", resourceCulture);
            }
        }
        
        public static string Lead {
            get {
                return ResourceManager.GetString("Lead", resourceCulture);
            }
        }
        
        public static string Led {
            get {
                return ResourceManager.GetString("Led", resourceCulture);
            }
        }
        
        public static string Left {
            get {
                return ResourceManager.GetString("Left", resourceCulture);
            }
        }
        
        public static string LeftAlign {
            get {
                return ResourceManager.GetString("LeftAlign", resourceCulture);
            }
        }
        
        public static string LeftTable {
            get {
                return ResourceManager.GetString("LeftTable", resourceCulture);
            }
        }
        
        public static string Lenguage {
            get {
                return ResourceManager.GetString("Lenguage", resourceCulture);
            }
        }
        
        public static string License {
            get {
                return ResourceManager.GetString("License", resourceCulture);
            }
        }
        
        public static string License_api {
            get {
                return ResourceManager.GetString("License_api", resourceCulture);
            }
        }
        
        public static string License_dashboard {
            get {
                return ResourceManager.GetString("License_dashboard", resourceCulture);
            }
        }
        
        public static string License_excel {
            get {
                return ResourceManager.GetString("License_excel", resourceCulture);
            }
        }
        
        public static string License_external_forms {
            get {
                return ResourceManager.GetString("License_external_forms", resourceCulture);
            }
        }
        
        public static string License_external_process_bridge {
            get {
                return ResourceManager.GetString("License_external_process_bridge", resourceCulture);
            }
        }
        
        public static string License_internal_process_bridge {
            get {
                return ResourceManager.GetString("License_internal_process_bridge", resourceCulture);
            }
        }
        
        public static string License_reporting {
            get {
                return ResourceManager.GetString("License_reporting", resourceCulture);
            }
        }
        
        public static string License_rule_engine {
            get {
                return ResourceManager.GetString("License_rule_engine", resourceCulture);
            }
        }
        
        public static string License_solutions_count {
            get {
                return ResourceManager.GetString("License_solutions_count", resourceCulture);
            }
        }
        
        public static string License_statistics {
            get {
                return ResourceManager.GetString("License_statistics", resourceCulture);
            }
        }
        
        public static string LicenseLessThenExisting {
            get {
                return ResourceManager.GetString("LicenseLessThenExisting", resourceCulture);
            }
        }
        
        public static string LicenseMainSameDomainAsSubDomain {
            get {
                return ResourceManager.GetString("LicenseMainSameDomainAsSubDomain", resourceCulture);
            }
        }
        
        public static string LicenseNotValid {
            get {
                return ResourceManager.GetString("LicenseNotValid", resourceCulture);
            }
        }
        
        public static string LicenseNotValidDomain {
            get {
                return ResourceManager.GetString("LicenseNotValidDomain", resourceCulture);
            }
        }
        
        public static string LicenseNotValidEmailDomainDuplicated {
            get {
                return ResourceManager.GetString("LicenseNotValidEmailDomainDuplicated", resourceCulture);
            }
        }
        
        public static string LicensePeriodNotValid {
            get {
                return ResourceManager.GetString("LicensePeriodNotValid", resourceCulture);
            }
        }
        
        public static string LicenseSubDomainSameAsMainDomain {
            get {
                return ResourceManager.GetString("LicenseSubDomainSameAsMainDomain", resourceCulture);
            }
        }
        
        public static string LifeCycle {
            get {
                return ResourceManager.GetString("LifeCycle", resourceCulture);
            }
        }
        
        public static string LimitComments {
            get {
                return ResourceManager.GetString("LimitComments", resourceCulture);
            }
        }
        
        public static string LimitUpdates {
            get {
                return ResourceManager.GetString("LimitUpdates", resourceCulture);
            }
        }
        
        public static string LinearProgress {
            get {
                return ResourceManager.GetString("LinearProgress", resourceCulture);
            }
        }
        
        public static string LineType {
            get {
                return ResourceManager.GetString("LineType", resourceCulture);
            }
        }
        
        public static string LinkField {
            get {
                return ResourceManager.GetString("LinkField", resourceCulture);
            }
        }
        
        public static string LinkToDashboard {
            get {
                return ResourceManager.GetString("LinkToDashboard", resourceCulture);
            }
        }
        
        public static string ListNameExists {
            get {
                return ResourceManager.GetString("ListNameExists", resourceCulture);
            }
        }
        
        public static string Lists {
            get {
                return ResourceManager.GetString("Lists", resourceCulture);
            }
        }
        
        public static string LoadDefaults {
            get {
                return ResourceManager.GetString("LoadDefaults", resourceCulture);
            }
        }
        
        public static string LoadDraftItemMsg {
            get {
                return ResourceManager.GetString("LoadDraftItemMsg", resourceCulture);
            }
        }
        
        public static string LoadFromWord {
            get {
                return ResourceManager.GetString("LoadFromWord", resourceCulture);
            }
        }
        
        public static string LoadingItem {
            get {
                return ResourceManager.GetString("LoadingItem", resourceCulture);
            }
        }
        
        public static string LocalLinkError {
            get {
                return ResourceManager.GetString("LocalLinkError", resourceCulture);
            }
        }
        
        public static string Lock {
            get {
                return ResourceManager.GetString("Lock", resourceCulture);
            }
        }
        
        public static string LockAttachment {
            get {
                return ResourceManager.GetString("LockAttachment", resourceCulture);
            }
        }
        
        public static string LockDate {
            get {
                return ResourceManager.GetString("LockDate", resourceCulture);
            }
        }
        
        public static string LockDefaultAttempt {
            get {
                return ResourceManager.GetString("LockDefaultAttempt", resourceCulture);
            }
        }
        
        public static string LockedBy {
            get {
                return ResourceManager.GetString("LockedBy", resourceCulture);
            }
        }
        
        public static string LockedItemText {
            get {
                return ResourceManager.GetString("LockedItemText", resourceCulture);
            }
        }
        
        public static string LockedItemTitle {
            get {
                return ResourceManager.GetString("LockedItemTitle", resourceCulture);
            }
        }
        
        public static string LockItemAtStatus {
            get {
                return ResourceManager.GetString("LockItemAtStatus", resourceCulture);
            }
        }
        
        public static string LockYesNo {
            get {
                return ResourceManager.GetString("LockYesNo", resourceCulture);
            }
        }
        
        public static string LoggedOutIdleTime {
            get {
                return ResourceManager.GetString("LoggedOutIdleTime", resourceCulture);
            }
        }
        
        public static string Login {
            get {
                return ResourceManager.GetString("Login", resourceCulture);
            }
        }
        
        public static string LoginName {
            get {
                return ResourceManager.GetString("LoginName", resourceCulture);
            }
        }
        
        public static string Logout {
            get {
                return ResourceManager.GetString("Logout", resourceCulture);
            }
        }
        
        public static string Logs {
            get {
                return ResourceManager.GetString("Logs", resourceCulture);
            }
        }
        
        public static string LogsDirect {
            get {
                return ResourceManager.GetString("LogsDirect", resourceCulture);
            }
        }
        
        public static string LogsEmail {
            get {
                return ResourceManager.GetString("LogsEmail", resourceCulture);
            }
        }
        
        public static string Lookup {
            get {
                return ResourceManager.GetString("Lookup", resourceCulture);
            }
        }
        
        public static string LookupField {
            get {
                return ResourceManager.GetString("LookupField", resourceCulture);
            }
        }
        
        public static string LookupKeyValue {
            get {
                return ResourceManager.GetString("LookupKeyValue", resourceCulture);
            }
        }
        
        public static string LookupValuesEdit {
            get {
                return ResourceManager.GetString("LookupValuesEdit", resourceCulture);
            }
        }
        
        public static string Low {
            get {
                return ResourceManager.GetString("Low", resourceCulture);
            }
        }
        
        public static string Lower {
            get {
                return ResourceManager.GetString("Lower", resourceCulture);
            }
        }
        
        public static string LowerScreen {
            get {
                return ResourceManager.GetString("LowerScreen", resourceCulture);
            }
        }
        
        public static string lt {
            get {
                return ResourceManager.GetString("lt", resourceCulture);
            }
        }
        
        public static string Main {
            get {
                return ResourceManager.GetString("Main", resourceCulture);
            }
        }
        
        public static string MainField {
            get {
                return ResourceManager.GetString("MainField", resourceCulture);
            }
        }
        
        public static string MainItem {
            get {
                return ResourceManager.GetString("MainItem", resourceCulture);
            }
        }
        
        public static string MainScreen {
            get {
                return ResourceManager.GetString("MainScreen", resourceCulture);
            }
        }
        
        public static string ManageCrossViewReports {
            get {
                return ResourceManager.GetString("ManageCrossViewReports", resourceCulture);
            }
        }
        
        public static string ManageLabels {
            get {
                return ResourceManager.GetString("ManageLabels", resourceCulture);
            }
        }
        
        public static string ManageLists {
            get {
                return ResourceManager.GetString("ManageLists", resourceCulture);
            }
        }
        
        public static string Management {
            get {
                return ResourceManager.GetString("Management", resourceCulture);
            }
        }
        
        public static string ManagementDelegatesReport {
            get {
                return ResourceManager.GetString("ManagementDelegatesReport", resourceCulture);
            }
        }
        
        public static string ManagementMembers {
            get {
                return ResourceManager.GetString("ManagementMembers", resourceCulture);
            }
        }
        
        public static string ManageNotifications {
            get {
                return ResourceManager.GetString("ManageNotifications", resourceCulture);
            }
        }
        
        public static string Manager {
            get {
                return ResourceManager.GetString("Manager", resourceCulture);
            }
        }
        
        public static string ManagerEmail {
            get {
                return ResourceManager.GetString("ManagerEmail", resourceCulture);
            }
        }
        
        public static string ManageReminders {
            get {
                return ResourceManager.GetString("ManageReminders", resourceCulture);
            }
        }
        
        public static string ManagerJobTitle {
            get {
                return ResourceManager.GetString("ManagerJobTitle", resourceCulture);
            }
        }
        
        public static string ManagerName {
            get {
                return ResourceManager.GetString("ManagerName", resourceCulture);
            }
        }
        
        public static string ManagerOf {
            get {
                return ResourceManager.GetString("ManagerOf", resourceCulture);
            }
        }
        
        public static string Managers {
            get {
                return ResourceManager.GetString("Managers", resourceCulture);
            }
        }
        
        public static string ManagersDashboardExceedsMaxGridEntriesDetails {
            get {
                return ResourceManager.GetString("ManagersDashboardExceedsMaxGridEntriesDetails", resourceCulture);
            }
        }
        
        public static string ManagersDashboardExceedsMaxGridEntriesHeader {
            get {
                return ResourceManager.GetString("ManagersDashboardExceedsMaxGridEntriesHeader", resourceCulture);
            }
        }
        
        public static string ManagersDashboardTasksOnlyText {
            get {
                return ResourceManager.GetString("ManagersDashboardTasksOnlyText", resourceCulture);
            }
        }
        
        public static string ManagersDashboardTasksOnlyTitle {
            get {
                return ResourceManager.GetString("ManagersDashboardTasksOnlyTitle", resourceCulture);
            }
        }
        
        public static string ManagersOf {
            get {
                return ResourceManager.GetString("ManagersOf", resourceCulture);
            }
        }
        
        public static string ManageScheduledItems {
            get {
                return ResourceManager.GetString("ManageScheduledItems", resourceCulture);
            }
        }
        
        public static string ManageSolution {
            get {
                return ResourceManager.GetString("ManageSolution", resourceCulture);
            }
        }
        
        public static string ManageSolutions {
            get {
                return ResourceManager.GetString("ManageSolutions", resourceCulture);
            }
        }
        
        public static string ManageStage {
            get {
                return ResourceManager.GetString("ManageStage", resourceCulture);
            }
        }
        
        public static string ManageTasks {
            get {
                return ResourceManager.GetString("ManageTasks", resourceCulture);
            }
        }
        
        public static string ManageTitles {
            get {
                return ResourceManager.GetString("ManageTitles", resourceCulture);
            }
        }
        
        public static string ManageTypes {
            get {
                return ResourceManager.GetString("ManageTypes", resourceCulture);
            }
        }
        
        public static string ManualCalculation {
            get {
                return ResourceManager.GetString("ManualCalculation", resourceCulture);
            }
        }
        
        public static string ManualChanges {
            get {
                return ResourceManager.GetString("ManualChanges", resourceCulture);
            }
        }
        
        public static string March {
            get {
                return ResourceManager.GetString("March", resourceCulture);
            }
        }
        
        public static string MarkAsRead {
            get {
                return ResourceManager.GetString("MarkAsRead", resourceCulture);
            }
        }
        
        public static string MarkAsUnRead {
            get {
                return ResourceManager.GetString("MarkAsUnRead", resourceCulture);
            }
        }
        
        public static string MatrixBlocks {
            get {
                return ResourceManager.GetString("MatrixBlocks", resourceCulture);
            }
        }
        
        public static string Max {
            get {
                return ResourceManager.GetString("Max", resourceCulture);
            }
        }
        
        public static string MaxCharacters {
            get {
                return ResourceManager.GetString("MaxCharacters", resourceCulture);
            }
        }
        
        public static string MaxFields {
            get {
                return ResourceManager.GetString("MaxFields", resourceCulture);
            }
        }
        
        public static string MaxNumberOfPanes {
            get {
                return ResourceManager.GetString("MaxNumberOfPanes", resourceCulture);
            }
        }
        
        public static string MaxNumberOfRequestsExceeded {
            get {
                return ResourceManager.GetString("MaxNumberOfRequestsExceeded", resourceCulture);
            }
        }
        
        public static string MaxPageNumberExceeded {
            get {
                return ResourceManager.GetString("MaxPageNumberExceeded", resourceCulture);
            }
        }
        
        public static string May {
            get {
                return ResourceManager.GetString("May", resourceCulture);
            }
        }
        
        public static string Me {
            get {
                return ResourceManager.GetString("Me", resourceCulture);
            }
        }
        
        public static string Meduim {
            get {
                return ResourceManager.GetString("Meduim", resourceCulture);
            }
        }
        
        public static string Meeting {
            get {
                return ResourceManager.GetString("Meeting", resourceCulture);
            }
        }
        
        public static string Meetings {
            get {
                return ResourceManager.GetString("Meetings", resourceCulture);
            }
        }
        
        public static string MeetingsPublished {
            get {
                return ResourceManager.GetString("MeetingsPublished", resourceCulture);
            }
        }
        
        public static string MeetingsPublishedAsDelegate {
            get {
                return ResourceManager.GetString("MeetingsPublishedAsDelegate", resourceCulture);
            }
        }
        
        public static string MeetingsRecieved {
            get {
                return ResourceManager.GetString("MeetingsRecieved", resourceCulture);
            }
        }
        
        public static string MeetingTypes {
            get {
                return ResourceManager.GetString("MeetingTypes", resourceCulture);
            }
        }
        
        public static string MemberID {
            get {
                return ResourceManager.GetString("MemberID", resourceCulture);
            }
        }
        
        public static string MemberName {
            get {
                return ResourceManager.GetString("MemberName", resourceCulture);
            }
        }
        
        public static string Menu {
            get {
                return ResourceManager.GetString("Menu", resourceCulture);
            }
        }
        
        public static string Min {
            get {
                return ResourceManager.GetString("Min", resourceCulture);
            }
        }
        
        public static string MissingFieldValuesText {
            get {
                return ResourceManager.GetString("MissingFieldValuesText", resourceCulture);
            }
        }
        
        public static string MissingFieldValuesTitle {
            get {
                return ResourceManager.GetString("MissingFieldValuesTitle", resourceCulture);
            }
        }
        
        public static string MissingTO {
            get {
                return ResourceManager.GetString("MissingTO", resourceCulture);
            }
        }
        
        public static string MM {
            get {
                return ResourceManager.GetString("MM", resourceCulture);
            }
        }
        
        public static string mm2 {
            get {
                return ResourceManager.GetString("mm2", resourceCulture);
            }
        }
        
        public static string MMMM {
            get {
                return ResourceManager.GetString("MMMM", resourceCulture);
            }
        }
        
        public static string ModifiedOn {
            get {
                return ResourceManager.GetString("ModifiedOn", resourceCulture);
            }
        }
        
        public static string Mon {
            get {
                return ResourceManager.GetString("Mon", resourceCulture);
            }
        }
        
        public static string Monday {
            get {
                return ResourceManager.GetString("Monday", resourceCulture);
            }
        }
        
        public static string MonFri {
            get {
                return ResourceManager.GetString("MonFri", resourceCulture);
            }
        }
        
        public static string MonitorAttendance {
            get {
                return ResourceManager.GetString("MonitorAttendance", resourceCulture);
            }
        }
        
        public static string MonitoredUsersStatus {
            get {
                return ResourceManager.GetString("MonitoredUsersStatus", resourceCulture);
            }
        }
        
        public static string MonitorPrincipals {
            get {
                return ResourceManager.GetString("MonitorPrincipals", resourceCulture);
            }
        }
        
        public static string Month {
            get {
                return ResourceManager.GetString("Month", resourceCulture);
            }
        }
        
        public static string Monthly {
            get {
                return ResourceManager.GetString("Monthly", resourceCulture);
            }
        }
        
        public static string MonthOrMonths {
            get {
                return ResourceManager.GetString("MonthOrMonths", resourceCulture);
            }
        }
        
        public static string Months {
            get {
                return ResourceManager.GetString("Months", resourceCulture);
            }
        }
        
        public static string MoreLess {
            get {
                return ResourceManager.GetString("MoreLess", resourceCulture);
            }
        }
        
        public static string MoreThenOne {
            get {
                return ResourceManager.GetString("MoreThenOne", resourceCulture);
            }
        }
        
        public static string moss {
            get {
                return ResourceManager.GetString("moss", resourceCulture);
            }
        }
        
        public static string MoveAttachmentsFromMailToTask {
            get {
                return ResourceManager.GetString("MoveAttachmentsFromMailToTask", resourceCulture);
            }
        }
        
        public static string MoveComments {
            get {
                return ResourceManager.GetString("MoveComments", resourceCulture);
            }
        }
        
        public static string MoveDelegates {
            get {
                return ResourceManager.GetString("MoveDelegates", resourceCulture);
            }
        }
        
        public static string MoveReminders {
            get {
                return ResourceManager.GetString("MoveReminders", resourceCulture);
            }
        }
        
        public static string MoveSelectedField {
            get {
                return ResourceManager.GetString("MoveSelectedField", resourceCulture);
            }
        }
        
        public static string MoveSelectedItem {
            get {
                return ResourceManager.GetString("MoveSelectedItem", resourceCulture);
            }
        }
        
        public static string MoveSelectedItemMsg {
            get {
                return ResourceManager.GetString("MoveSelectedItemMsg", resourceCulture);
            }
        }
        
        public static string MoveToActionBox {
            get {
                return ResourceManager.GetString("MoveToActionBox", resourceCulture);
            }
        }
        
        public static string MultiDashboard {
            get {
                return ResourceManager.GetString("MultiDashboard", resourceCulture);
            }
        }
        
        public static string MultiLookup {
            get {
                return ResourceManager.GetString("MultiLookup", resourceCulture);
            }
        }
        
        public static string MustBeANumber {
            get {
                return ResourceManager.GetString("MustBeANumber", resourceCulture);
            }
        }
        
        public static string MustBeBiggerThan {
            get {
                return ResourceManager.GetString("MustBeBiggerThan", resourceCulture);
            }
        }
        
        public static string MustBeLowerThan {
            get {
                return ResourceManager.GetString("MustBeLowerThan", resourceCulture);
            }
        }
        
        public static string MustComment {
            get {
                return ResourceManager.GetString("MustComment", resourceCulture);
            }
        }
        
        public static string MyDelegates {
            get {
                return ResourceManager.GetString("MyDelegates", resourceCulture);
            }
        }
        
        public static string MyManagers {
            get {
                return ResourceManager.GetString("MyManagers", resourceCulture);
            }
        }
        
        public static string Name {
            get {
                return ResourceManager.GetString("Name", resourceCulture);
            }
        }
        
        public static string NetworkError {
            get {
                return ResourceManager.GetString("NetworkError", resourceCulture);
            }
        }
        
        public static string New {
            get {
                return ResourceManager.GetString("New", resourceCulture);
            }
        }
        
        public static string NewDecisions {
            get {
                return ResourceManager.GetString("NewDecisions", resourceCulture);
            }
        }
        
        public static string NewDoc {
            get {
                return ResourceManager.GetString("NewDoc", resourceCulture);
            }
        }
        
        public static string NewFile {
            get {
                return ResourceManager.GetString("NewFile", resourceCulture);
            }
        }
        
        public static string NewItem {
            get {
                return ResourceManager.GetString("NewItem", resourceCulture);
            }
        }
        
        public static string NewLabel {
            get {
                return ResourceManager.GetString("NewLabel", resourceCulture);
            }
        }
        
        public static string NewLink {
            get {
                return ResourceManager.GetString("NewLink", resourceCulture);
            }
        }
        
        public static string NewListOfValues {
            get {
                return ResourceManager.GetString("NewListOfValues", resourceCulture);
            }
        }
        
        public static string NewRegularUsers {
            get {
                return ResourceManager.GetString("NewRegularUsers", resourceCulture);
            }
        }
        
        public static string NewReminder {
            get {
                return ResourceManager.GetString("NewReminder", resourceCulture);
            }
        }
        
        public static string NewSubItemPlaceholder {
            get {
                return ResourceManager.GetString("NewSubItemPlaceholder", resourceCulture);
            }
        }
        
        public static string NewTasks {
            get {
                return ResourceManager.GetString("NewTasks", resourceCulture);
            }
        }
        
        public static string Next {
            get {
                return ResourceManager.GetString("Next", resourceCulture);
            }
        }
        
        public static string NextPage {
            get {
                return ResourceManager.GetString("NextPage", resourceCulture);
            }
        }
        
        public static string NextXDays {
            get {
                return ResourceManager.GetString("NextXDays", resourceCulture);
            }
        }
        
        public static string No {
            get {
                return ResourceManager.GetString("No", resourceCulture);
            }
        }
        
        public static string NoAttachmentPreview {
            get {
                return ResourceManager.GetString("NoAttachmentPreview", resourceCulture);
            }
        }
        
        public static string NoAttachments {
            get {
                return ResourceManager.GetString("NoAttachments", resourceCulture);
            }
        }
        
        public static string NoCC {
            get {
                return ResourceManager.GetString("NoCC", resourceCulture);
            }
        }
        
        public static string NoCondition {
            get {
                return ResourceManager.GetString("NoCondition", resourceCulture);
            }
        }
        
        public static string NoConditions {
            get {
                return ResourceManager.GetString("NoConditions", resourceCulture);
            }
        }
        
        public static string NoDashboardLicense {
            get {
                return ResourceManager.GetString("NoDashboardLicense", resourceCulture);
            }
        }
        
        public static string NoDataInView {
            get {
                return ResourceManager.GetString("NoDataInView", resourceCulture);
            }
        }
        
        public static string NoDefaultSelected {
            get {
                return ResourceManager.GetString("NoDefaultSelected", resourceCulture);
            }
        }
        
        public static string NoDescription {
            get {
                return ResourceManager.GetString("NoDescription", resourceCulture);
            }
        }
        
        public static string NoDueDate {
            get {
                return ResourceManager.GetString("NoDueDate", resourceCulture);
            }
        }
        
        public static string NoEmail {
            get {
                return ResourceManager.GetString("NoEmail", resourceCulture);
            }
        }
        
        public static string NoEndDate {
            get {
                return ResourceManager.GetString("NoEndDate", resourceCulture);
            }
        }
        
        public static string NoExportFieldsSelected {
            get {
                return ResourceManager.GetString("NoExportFieldsSelected", resourceCulture);
            }
        }
        
        public static string NoExportPathSelected {
            get {
                return ResourceManager.GetString("NoExportPathSelected", resourceCulture);
            }
        }
        
        public static string NoGrouping {
            get {
                return ResourceManager.GetString("NoGrouping", resourceCulture);
            }
        }
        
        public static string NoGroups {
            get {
                return ResourceManager.GetString("NoGroups", resourceCulture);
            }
        }
        
        public static string NoItemPermissions {
            get {
                return ResourceManager.GetString("NoItemPermissions", resourceCulture);
            }
        }
        
        public static string NoItemPermissionsSelectUser {
            get {
                return ResourceManager.GetString("NoItemPermissionsSelectUser", resourceCulture);
            }
        }
        
        public static string NoItems {
            get {
                return ResourceManager.GetString("NoItems", resourceCulture);
            }
        }
        
        public static string NoItemsInView {
            get {
                return ResourceManager.GetString("NoItemsInView", resourceCulture);
            }
        }
        
        public static string NoItemsToExport {
            get {
                return ResourceManager.GetString("NoItemsToExport", resourceCulture);
            }
        }
        
        public static string NoLicenseToAddSolutions {
            get {
                return ResourceManager.GetString("NoLicenseToAddSolutions", resourceCulture);
            }
        }
        
        public static string NoManagersLicense {
            get {
                return ResourceManager.GetString("NoManagersLicense", resourceCulture);
            }
        }
    }
}
