namespace SelraNia.Server.Common.Resources
{
    using System;
    
    public partial class Strings {
        
        /// <summary>
        ///   Looks up a localized string similar to Choose user.
        /// </summary>
        public static string ChooseUserText {
            get {
                return ResourceManager.GetString("ChooseUserText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Choose User.
        /// </summary>
        public static string ChooseUserTitle {
            get {
                return ResourceManager.GetString("ChooseUserTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Circular Connection Detection.
        /// </summary>
        public static string CircularConnectionDashboard {
            get {
                return ResourceManager.GetString("CircularConnectionDashboard", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Circular Manager-Employee Relations.
        /// </summary>
        public static string CircularManagerEmployeeRelations {
            get {
                return ResourceManager.GetString("CircularManagerEmployeeRelations", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Clear.
        /// </summary>
        public static string Clear {
            get {
                return ResourceManager.GetString("Clear", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Client Version.
        /// </summary>
        public static string ClientVersion {
            get {
                return ResourceManager.GetString("ClientVersion", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Close.
        /// </summary>
        public static string Close {
            get {
                return ResourceManager.GetString("Close", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Close for All Recipients.
        /// </summary>
        public static string CloseAll {
            get {
                return ResourceManager.GetString("CloseAll", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Close New.
        /// </summary>
        public static string CloseHigh {
            get {
                return ResourceManager.GetString("CloseHigh", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Close.
        /// </summary>
        public static string CloseItem {
            get {
                return ResourceManager.GetString("CloseItem", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Close Items.
        /// </summary>
        public static string CloseItems {
            get {
                return ResourceManager.GetString("CloseItems", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Close in Progress.
        /// </summary>
        public static string CloseLow {
            get {
                return ResourceManager.GetString("CloseLow", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Close Reminders.
        /// </summary>
        public static string CloseMeduim {
            get {
                return ResourceManager.GetString("CloseMeduim", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Close for Multiple Recipients.
        /// </summary>
        public static string CloseToAllRecipients {
            get {
                return ResourceManager.GetString("CloseToAllRecipients", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Collapse.
        /// </summary>
        public static string CollapseGrid {
            get {
                return ResourceManager.GetString("CollapseGrid", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Color.
        /// </summary>
        public static string Color {
            get {
                return ResourceManager.GetString("Color", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Color.
        /// </summary>
        public static string Colors {
            get {
                return ResourceManager.GetString("Colors", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Column.
        /// </summary>
        public static string Column {
            get {
                return ResourceManager.GetString("Column", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Column 3D.
        /// </summary>
        public static string Column3D {
            get {
                return ResourceManager.GetString("Column3D", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Comment.
        /// </summary>
        public static string Comment {
            get {
                return ResourceManager.GetString("Comment", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {0} Comment.
        /// </summary>
        public static string CommentForField {
            get {
                return ResourceManager.GetString("CommentForField", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Comment has been updated with suggestions by the Generative AI tool.
        /// </summary>
        public static string CommentHasBeenUpdate {
            get {
                return ResourceManager.GetString("CommentHasBeenUpdate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Comments.
        /// </summary>
        public static string Comments {
            get {
                return ResourceManager.GetString("Comments", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Complete.
        /// </summary>
        public static string Complete {
            get {
                return ResourceManager.GetString("Complete", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Complete.
        /// </summary>
        public static string CompleteAction {
            get {
                return ResourceManager.GetString("CompleteAction", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Completed tasks are archived.
        /// </summary>
        public static string CompleteAndArchive {
            get {
                return ResourceManager.GetString("CompleteAndArchive", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Complete and Archive.
        /// </summary>
        public static string CompleteAndArchiveAction {
            get {
                return ResourceManager.GetString("CompleteAndArchiveAction", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Done.
        /// </summary>
        public static string CompleteDone {
            get {
                return ResourceManager.GetString("CompleteDone", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Completed Tasks.
        /// </summary>
        public static string CompletedTasks {
            get {
                return ResourceManager.GetString("CompletedTasks", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Complete Action.
        /// </summary>
        public static string CompleteItem {
            get {
                return ResourceManager.GetString("CompleteItem", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Completing of the action will also complete the parent action - Continue?.
        /// </summary>
        public static string CompletingParentItem {
            get {
                return ResourceManager.GetString("CompletingParentItem", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Condition.
        /// </summary>
        public static string Condition {
            get {
                return ResourceManager.GetString("Condition", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Conditional Color.
        /// </summary>
        public static string ConditionalColor {
            get {
                return ResourceManager.GetString("ConditionalColor", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to This template is connected to an existing Workflow Setup; therefore, progress calculations will be performed in Linear work mode..
        /// </summary>
        public static string ConfirmLinearProgress {
            get {
                return ResourceManager.GetString("ConfirmLinearProgress", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The connected workflow already has a subworkflow in the chapter you selected.
        /// </summary>
        public static string ConnectedExistingSubTypeExist {
            get {
                return ResourceManager.GetString("ConnectedExistingSubTypeExist", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Connect to Chapter.
        /// </summary>
        public static string ConnectToChapter {
            get {
                return ResourceManager.GetString("ConnectToChapter", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Connect to Parent Action/s.
        /// </summary>
        public static string ConnectToParentItems {
            get {
                return ResourceManager.GetString("ConnectToParentItems", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Contains.
        /// </summary>
        public static string Contains {
            get {
                return ResourceManager.GetString("Contains", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Continuous.
        /// </summary>
        public static string Continuous {
            get {
                return ResourceManager.GetString("Continuous", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Copy.
        /// </summary>
        public static string Copy {
            get {
                return ResourceManager.GetString("Copy", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Copy attachments.
        /// </summary>
        public static string CopyAttachments {
            get {
                return ResourceManager.GetString("CopyAttachments", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Copy attachments to sub-item.
        /// </summary>
        public static string CopyAttachmentsToSubItem {
            get {
                return ResourceManager.GetString("CopyAttachmentsToSubItem", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Copy Actions.
        /// </summary>
        public static string CopyItems {
            get {
                return ResourceManager.GetString("CopyItems", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Copy Actions and Sub-Actions.
        /// </summary>
        public static string CopyItemsAndSubItems {
            get {
                return ResourceManager.GetString("CopyItemsAndSubItems", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Inherit parent action subject.
        /// </summary>
        public static string CopyParentSubject {
            get {
                return ResourceManager.GetString("CopyParentSubject", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to You do not have permission to change the creator.
        /// </summary>
        public static string CouldNotChangeCreator {
            get {
                return ResourceManager.GetString("CouldNotChangeCreator", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Prefix.
        /// </summary>
        public static string CounterPrefix {
            get {
                return ResourceManager.GetString("CounterPrefix", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Suffix.
        /// </summary>
        public static string CounterSuffix {
            get {
                return ResourceManager.GetString("CounterSuffix", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Created by.
        /// </summary>
        public static string CreatedBy {
            get {
                return ResourceManager.GetString("CreatedBy", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Created By (Delegate).
        /// </summary>
        public static string CreatedByDelegate {
            get {
                return ResourceManager.GetString("CreatedByDelegate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Created on.
        /// </summary>
        public static string CreatedOn {
            get {
                return ResourceManager.GetString("CreatedOn", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Create Folder.
        /// </summary>
        public static string CreateFolder {
            get {
                return ResourceManager.GetString("CreateFolder", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Create Screen.
        /// </summary>
        public static string CreateScreen {
            get {
                return ResourceManager.GetString("CreateScreen", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Create Sub-Action.
        /// </summary>
        public static string CreateSubItem {
            get {
                return ResourceManager.GetString("CreateSubItem", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Creation date.
        /// </summary>
        public static string Creation {
            get {
                return ResourceManager.GetString("Creation", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Creator.
        /// </summary>
        public static string Creator {
            get {
                return ResourceManager.GetString("Creator", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Creator.
        /// </summary>
        public static string CreatorField {
            get {
                return ResourceManager.GetString("CreatorField", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Cross-View Dashboard.
        /// </summary>
        public static string CrossViewReport {
            get {
                return ResourceManager.GetString("CrossViewReport", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Current status duration.
        /// </summary>
        public static string CurrentStatusDuration {
            get {
                return ResourceManager.GetString("CurrentStatusDuration", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Current User.
        /// </summary>
        public static string CurrentUser {
            get {
                return ResourceManager.GetString("CurrentUser", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Current Value.
        /// </summary>
        public static string CurrentValue {
            get {
                return ResourceManager.GetString("CurrentValue", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Custom.
        /// </summary>
        public static string Custom {
            get {
                return ResourceManager.GetString("Custom", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Custom Fields.
        /// </summary>
        public static string CustomFields {
            get {
                return ResourceManager.GetString("CustomFields", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Darken.
        /// </summary>
        public static string Darken {
            get {
                return ResourceManager.GetString("Darken", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Dashboard.
        /// </summary>
        public static string Dashboard {
            get {
                return ResourceManager.GetString("Dashboard", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Dashboards.
        /// </summary>
        public static string Dashboards {
            get {
                return ResourceManager.GetString("Dashboards", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Dashboard {0} cannot be deleted because it is related to a screen. To delete the dashboard, first remove the dashboard from the screen..
        /// </summary>
        public static string DashboardScreenRelation1 {
            get {
                return ResourceManager.GetString("DashboardScreenRelation1", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Dashboard &apos;{0}&apos; cannot be deleted because it contains tiles that are related to reports linked to screens. To delete the dashboard, first open the screens containing the tiles and delete the report tiles..
        /// </summary>
        public static string DashboardScreenRelation2 {
            get {
                return ResourceManager.GetString("DashboardScreenRelation2", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Data.
        /// </summary>
        public static string Data {
            get {
                return ResourceManager.GetString("Data", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Date.
        /// </summary>
        public static string Date {
            get {
                return ResourceManager.GetString("Date", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Date and Time.
        /// </summary>
        public static string DateAndTime {
            get {
                return ResourceManager.GetString("DateAndTime", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Date/Time field.
        /// </summary>
        public static string DateField {
            get {
                return ResourceManager.GetString("DateField", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Format.
        /// </summary>
        public static string DateFormat {
            get {
                return ResourceManager.GetString("DateFormat", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Date From.
        /// </summary>
        public static string DateFrom {
            get {
                return ResourceManager.GetString("DateFrom", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Date Range.
        /// </summary>
        public static string DateRange {
            get {
                return ResourceManager.GetString("DateRange", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Dates.
        /// </summary>
        public static string Dates {
            get {
                return ResourceManager.GetString("Dates", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Date To.
        /// </summary>
        public static string DateTo {
            get {
                return ResourceManager.GetString("DateTo", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Day.
        /// </summary>
        public static string Day {
            get {
                return ResourceManager.GetString("Day", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Friday.
        /// </summary>
        public static string DayFriday {
            get {
                return ResourceManager.GetString("DayFriday", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Monday.
        /// </summary>
        public static string DayMonday {
            get {
                return ResourceManager.GetString("DayMonday", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Days.
        /// </summary>
        public static string Days {
            get {
                return ResourceManager.GetString("Days", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Saturday.
        /// </summary>
        public static string DaySaturday {
            get {
                return ResourceManager.GetString("DaySaturday", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Sunday.
        /// </summary>
        public static string DaySunday {
            get {
                return ResourceManager.GetString("DaySunday", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Thursday.
        /// </summary>
        public static string DayThursday {
            get {
                return ResourceManager.GetString("DayThursday", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Tuesday.
        /// </summary>
        public static string DayTuesday {
            get {
                return ResourceManager.GetString("DayTuesday", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Wednesday.
        /// </summary>
        public static string DayWednesday {
            get {
                return ResourceManager.GetString("DayWednesday", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to dd.
        /// </summary>
        public static string dd {
            get {
                return ResourceManager.GetString("dd", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to dddd.
        /// </summary>
        public static string dddd {
            get {
                return ResourceManager.GetString("dddd", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to December.
        /// </summary>
        public static string December {
            get {
                return ResourceManager.GetString("December", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Decision.
        /// </summary>
        public static string Decision {
            get {
                return ResourceManager.GetString("Decision", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Decisions.
        /// </summary>
        public static string Decisions {
            get {
                return ResourceManager.GetString("Decisions", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Decision Type.
        /// </summary>
        public static string DecisionType {
            get {
                return ResourceManager.GetString("DecisionType", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Decline.
        /// </summary>
        public static string Decline {
            get {
                return ResourceManager.GetString("Decline", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Decline.
        /// </summary>
        public static string DeclineAction {
            get {
                return ResourceManager.GetString("DeclineAction", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Decline Action.
        /// </summary>
        public static string DeclineItem {
            get {
                return ResourceManager.GetString("DeclineItem", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Open Actions From:.
        /// </summary>
        public static string DefaltView {
            get {
                return ResourceManager.GetString("DefaltView", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Default.
        /// </summary>
        public static string Default {
            get {
                return ResourceManager.GetString("Default", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Lock Before Closing.
        /// </summary>
        public static string DefaultLockAttempt {
            get {
                return ResourceManager.GetString("DefaultLockAttempt", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Hello,
        ///&lt;br /&gt;
        ///&lt;br /&gt;
        ///The &lt;{2}&gt; action from &lt;{3}&gt; was completed, and the action appears below:
        ///&lt;br /&gt;
        ///&lt;br /&gt;
        ///Type: &lt;{1}&gt;
        ///&lt;br /&gt;
        ///Action No: &lt;{0}&gt;
        ///&lt;br /&gt;
        ///Click the following &lt;a href=&quot;{4}&quot;&gt; link &lt;/a&gt; to view the action.
        ///&lt;br /&gt;
        ///&lt;br /&gt;
        ///Kind regards,
        ///&lt;br /&gt;
        ///&lt;br /&gt;
        ///.
        /// </summary>
        public static string DefaultSolutionText {
            get {
                return ResourceManager.GetString("DefaultSolutionText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Action Completed - &lt;{2}&gt;.
        /// </summary>
        public static string DefaultSolutionTitle {
            get {
                return ResourceManager.GetString("DefaultSolutionTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Default Recipient.
        /// </summary>
        public static string DefaultSubItemsRecipient {
            get {
                return ResourceManager.GetString("DefaultSubItemsRecipient", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Default Notification.
        /// </summary>
        public static string DefaultTemplateNotification {
            get {
                return ResourceManager.GetString("DefaultTemplateNotification", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Default Print Preview.
        /// </summary>
        public static string DefaultTemplatePrintPreview {
            get {
                return ResourceManager.GetString("DefaultTemplatePrintPreview", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Select default value.
        /// </summary>
        public static string DefaultValueInMultiDashboard {
            get {
                return ResourceManager.GetString("DefaultValueInMultiDashboard", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Default Values.
        /// </summary>
        public static string DefaultValues {
            get {
                return ResourceManager.GetString("DefaultValues", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Default View.
        /// </summary>
        public static string DefaultViewStatistic {
            get {
                return ResourceManager.GetString("DefaultViewStatistic", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Delayed.
        /// </summary>
        public static string Delayed {
            get {
                return ResourceManager.GetString("Delayed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Delegate.
        /// </summary>
        public static string Delegate {
            get {
                return ResourceManager.GetString("Delegate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Department.
        /// </summary>
        public static string DelegateDepartment {
            get {
                return ResourceManager.GetString("DelegateDepartment", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Email.
        /// </summary>
        public static string DelegateEmail {
            get {
                return ResourceManager.GetString("DelegateEmail", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Name.
        /// </summary>
        public static string DelegateName {
            get {
                return ResourceManager.GetString("DelegateName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Role.
        /// </summary>
        public static string DelegateRole {
            get {
                return ResourceManager.GetString("DelegateRole", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Delegates.
        /// </summary>
        public static string Delegates {
            get {
                return ResourceManager.GetString("Delegates", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Delegates on Behalf of Team Members.
        /// </summary>
        public static string DelegatesManagementMembers {
            get {
                return ResourceManager.GetString("DelegatesManagementMembers", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Manager&apos;s Delegates username.
        /// </summary>
        public static string DelegatesOf {
            get {
                return ResourceManager.GetString("DelegatesOf", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Domains.
        /// </summary>
        public static string DelegateSubDomains {
            get {
                return ResourceManager.GetString("DelegateSubDomains", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Delegate the Completion.
        /// </summary>
        public static string DelegateTheCompletion {
            get {
                return ResourceManager.GetString("DelegateTheCompletion", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Delete.
        /// </summary>
        public static string Delete {
            get {
                return ResourceManager.GetString("Delete", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Delete Attachment.
        /// </summary>
        public static string DeleteAttachment {
            get {
                return ResourceManager.GetString("DeleteAttachment", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to this attachment will be deleted from all linked actions.
        /// </summary>
        public static string DeleteAttachmentConfirmation {
            get {
                return ResourceManager.GetString("DeleteAttachmentConfirmation", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Are you sure you want to delete this entry?.
        /// </summary>
        public static string DeleteConfirmation {
            get {
                return ResourceManager.GetString("DeleteConfirmation", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unable to delete an external draft.
        /// </summary>
        public static string DeleteExternalDraftItemError {
            get {
                return ResourceManager.GetString("DeleteExternalDraftItemError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Delete Action.
        /// </summary>
        public static string DeleteItem {
            get {
                return ResourceManager.GetString("DeleteItem", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to This action will delete all actions accessible in this view, according to your permissions. This action cannot be undone.
        ///&lt;br /&gt;
        ///Are you sure that you want to continue?.
        /// </summary>
        public static string DeleteItemPrompt {
            get {
                return ResourceManager.GetString("DeleteItemPrompt", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Remove Designation.
        /// </summary>
        public static string DeleteLabel {
            get {
                return ResourceManager.GetString("DeleteLabel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Are you sure you to delete this designation?.
        /// </summary>
        public static string DeleteLabelConfirmation {
            get {
                return ResourceManager.GetString("DeleteLabelConfirmation", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to This attachment is locked and cannot be deleted..
        /// </summary>
        public static string DeleteLockedAttachment {
            get {
                return ResourceManager.GetString("DeleteLockedAttachment", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Delete Range.
        /// </summary>
        public static string DeleteRange {
            get {
                return ResourceManager.GetString("DeleteRange", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Are you sure this range will be removed?.
        /// </summary>
        public static string DeleteRangeMsg {
            get {
                return ResourceManager.GetString("DeleteRangeMsg", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Delete Statistic - &lt;{0}&gt;.
        /// </summary>
        public static string DeleteStatistic {
            get {
                return ResourceManager.GetString("DeleteStatistic", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Are you sure you want to delete the &lt;{0}&gt; table?.
        /// </summary>
        public static string DeleteStatisticConfirmation {
            get {
                return ResourceManager.GetString("DeleteStatisticConfirmation", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Are you sure you want to delete the &lt;{0}&gt; child from the &lt;{1}&gt; action?.
        /// </summary>
        public static string DeleteSubItemConfirmation {
            get {
                return ResourceManager.GetString("DeleteSubItemConfirmation", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Delete View.
        /// </summary>
        public static string DeleteView {
            get {
                return ResourceManager.GetString("DeleteView", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Are you sure you want to delete &lt;{0}&gt; from View list?.
        /// </summary>
        public static string DeleteViewConfirmation {
            get {
                return ResourceManager.GetString("DeleteViewConfirmation", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Department.
        /// </summary>
        public static string Department {
            get {
                return ResourceManager.GetString("Department", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Descending.
        /// </summary>
        public static string Descending {
            get {
                return ResourceManager.GetString("Descending", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Description.
        /// </summary>
        public static string Description {
            get {
                return ResourceManager.GetString("Description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Comment.
        /// </summary>
        public static string DescriptionText {
            get {
                return ResourceManager.GetString("DescriptionText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Design.
        /// </summary>
        public static string Design {
            get {
                return ResourceManager.GetString("Design", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Disconnect Connected Action.
        /// </summary>
        public static string DetachItem {
            get {
                return ResourceManager.GetString("DetachItem", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to This action will disconnect all actions accessible in this view, according to your permissions. This action cannot be undone..
        /// </summary>
        public static string DetachItemPrompt {
            get {
                return ResourceManager.GetString("DetachItemPrompt", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Details.
        /// </summary>
        public static string Details {
            get {
                return ResourceManager.GetString("Details", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Difference.
        /// </summary>
        public static string Difference {
            get {
                return ResourceManager.GetString("Difference", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to differs from value in field X in graph.
        /// </summary>
        public static string DiffersFromValueXField {
            get {
                return ResourceManager.GetString("DiffersFromValueXField", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to differs from value in field Y in graph.
        /// </summary>
        public static string DiffersFromValueYField {
            get {
                return ResourceManager.GetString("DiffersFromValueYField", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Digits After the Decimal Point.
        /// </summary>
        public static string DigitsAfterDecimalPoint {
            get {
                return ResourceManager.GetString("DigitsAfterDecimalPoint", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Direction.
        /// </summary>
        public static string Direction {
            get {
                return ResourceManager.GetString("Direction", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Disable User Group.
        /// </summary>
        public static string DisableGroup {
            get {
                return ResourceManager.GetString("DisableGroup", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Are you sure that you want to disable this user group?.
        /// </summary>
        public static string DisableGroupConfirmation {
            get {
                return ResourceManager.GetString("DisableGroupConfirmation", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Disable sub-action notifications.
        /// </summary>
        public static string DisableSubItemsNotifications {
            get {
                return ResourceManager.GetString("DisableSubItemsNotifications", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Disconnect Action.
        /// </summary>
        public static string DisconnectionItem {
            get {
                return ResourceManager.GetString("DisconnectionItem", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Dispatcher.
        /// </summary>
        public static string Dispatcher {
            get {
                return ResourceManager.GetString("Dispatcher", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Dispatcher document view.
        /// </summary>
        public static string DispatcherDocView {
            get {
                return ResourceManager.GetString("DispatcherDocView", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to This document requires immediate action and is available on your Dispatcher..
        /// </summary>
        public static string DispatcherFixedActionText {
            get {
                return ResourceManager.GetString("DispatcherFixedActionText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Requires Action.
        /// </summary>
        public static string DispatcherFixedActionTitle {
            get {
                return ResourceManager.GetString("DispatcherFixedActionTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Display.
        /// </summary>
        public static string Display {
            get {
                return ResourceManager.GetString("Display", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Display Format.
        /// </summary>
        public static string DisplayFormat {
            get {
                return ResourceManager.GetString("DisplayFormat", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Display last update date.
        /// </summary>
        public static string DisplayLastUpdateDate {
            get {
                return ResourceManager.GetString("DisplayLastUpdateDate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Display Text.
        /// </summary>
        public static string DisplayText {
            get {
                return ResourceManager.GetString("DisplayText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Document Number.
        /// </summary>
        public static string DocID {
            get {
                return ResourceManager.GetString("DocID", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Document Numbers.
        /// </summary>
        public static string DocIDs {
            get {
                return ResourceManager.GetString("DocIDs", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Sub-actions have different values in the &lt;{0}&gt; field in the field of the parent action or in other sub-actions. Do you want to continue?.
        /// </summary>
        public static string DocParentFieldDiffernetInSubItemsPrefix {
            get {
                return ResourceManager.GetString("DocParentFieldDiffernetInSubItemsPrefix", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Please ensure the rest of the items are updated..
        /// </summary>
        public static string DocParentFieldDiffernetInSubItemsSuffix {
            get {
                return ResourceManager.GetString("DocParentFieldDiffernetInSubItemsSuffix", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Action Definitions.
        /// </summary>
        public static string DocSettings {
            get {
                return ResourceManager.GetString("DocSettings", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Table ID.
        /// </summary>
        public static string DocsTable {
            get {
                return ResourceManager.GetString("DocsTable", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Action Type.
        /// </summary>
        public static string DocType {
            get {
                return ResourceManager.GetString("DocType", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Document number fields cannot be used with a sub-action..
        /// </summary>
        public static string DocumentNumeratorFieldsParentItemError {
            get {
                return ResourceManager.GetString("DocumentNumeratorFieldsParentItemError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Domain.
        /// </summary>
        public static string Domain {
            get {
                return ResourceManager.GetString("Domain", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Domains.
        /// </summary>
        public static string Domains {
            get {
                return ResourceManager.GetString("Domains", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Done.
        /// </summary>
        public static string Done {
            get {
                return ResourceManager.GetString("Done", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Do Not Save.
        /// </summary>
        public static string DoNotSave {
            get {
                return ResourceManager.GetString("DoNotSave", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Do you want to use the template.
        /// </summary>
        public static string DotBasedDocText {
            get {
                return ResourceManager.GetString("DotBasedDocText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to You can choose amongst the existing documents.
        /// </summary>
        public static string DotBasedDocTitle {
            get {
                return ResourceManager.GetString("DotBasedDocTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to You are opening a template for editing. Please note that your changes will not appear on the original template.
        ///Are you sure you want to continue?.
        /// </summary>
        public static string DotBasedTemplateText {
            get {
                return ResourceManager.GetString("DotBasedTemplateText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Open Template.
        /// </summary>
        public static string DotBasedTemplateTitle {
            get {
                return ResourceManager.GetString("DotBasedTemplateTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Dotted.
        /// </summary>
        public static string Dotted {
            get {
                return ResourceManager.GetString("Dotted", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Doughnut.
        /// </summary>
        public static string Doughnut {
            get {
                return ResourceManager.GetString("Doughnut", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Down.
        /// </summary>
        public static string Down {
            get {
                return ResourceManager.GetString("Down", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Download.
        /// </summary>
        public static string Download {
            get {
                return ResourceManager.GetString("Download", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Download Attachments.
        /// </summary>
        public static string DownloadAttachments {
            get {
                return ResourceManager.GetString("DownloadAttachments", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Download File.
        /// </summary>
        public static string DownloadFile {
            get {
                return ResourceManager.GetString("DownloadFile", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unable to download files from the action view. The actual listing might be too large. Please first use the search function to filter the data in the view..
        /// </summary>
        public static string DownloadFilesError {
            get {
                return ResourceManager.GetString("DownloadFilesError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Downloading logs.
        /// </summary>
        public static string DownloadingLogs {
            get {
                return ResourceManager.GetString("DownloadingLogs", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Download as PDF.
        /// </summary>
        public static string DownloadPDF {
            get {
                return ResourceManager.GetString("DownloadPDF", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Download as Word.
        /// </summary>
        public static string DownloadWord {
            get {
                return ResourceManager.GetString("DownloadWord", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Download Excel Files.
        /// </summary>
        public static string DownloadXFiles {
            get {
                return ResourceManager.GetString("DownloadXFiles", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Drafts.
        /// </summary>
        public static string Drafts {
            get {
                return ResourceManager.GetString("Drafts", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Drag or import files here.
        /// </summary>
        public static string DragOrImport {
            get {
                return ResourceManager.GetString("DragOrImport", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Drop new files here.
        /// </summary>
        public static string DropHereNewFiles {
            get {
                return ResourceManager.GetString("DropHereNewFiles", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Due date.
        /// </summary>
        public static string DueDate {
            get {
                return ResourceManager.GetString("DueDate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Invalid &apos;Due Date&apos; .
        ///Please correct the date before creating the action..
        /// </summary>
        public static string DueDateBeforeStartDate {
            get {
                return ResourceManager.GetString("DueDateBeforeStartDate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Due date according to the template definition.
        /// </summary>
        public static string DueTheTemplateRules {
            get {
                return ResourceManager.GetString("DueTheTemplateRules", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Duplicate.
        /// </summary>
        public static string Duplicate {
            get {
                return ResourceManager.GetString("Duplicate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Duplicate Workflow Preset.
        /// </summary>
        public static string DuplicateActionType {
            get {
                return ResourceManager.GetString("DuplicateActionType", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Duplicated.
        /// </summary>
        public static string Duplicated {
            get {
                return ResourceManager.GetString("Duplicated", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Duplicate Dashboard.
        /// </summary>
        public static string DuplicateDashboard {
            get {
                return ResourceManager.GetString("DuplicateDashboard", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Duplicated table name.
        /// </summary>
        public static string DuplicatedTableName {
            get {
                return ResourceManager.GetString("DuplicatedTableName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to This ID already exists. Please choose a different ID for the action type..
        /// </summary>
        public static string DuplicatedType {
            get {
                return ResourceManager.GetString("DuplicatedType", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Duplicate Information.
        /// </summary>
        public static string DuplicateInformation {
            get {
                return ResourceManager.GetString("DuplicateInformation", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Duplicate Action.
        /// </summary>
        public static string DuplicateItem {
            get {
                return ResourceManager.GetString("DuplicateItem", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Duplicate Actions.
        /// </summary>
        public static string DuplicateItems {
            get {
                return ResourceManager.GetString("DuplicateItems", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to You do not have permissions with the defined template. Press OK to continue, or press Cancel to select another template..
        /// </summary>
        public static string DuplicateNoPermissionTemplate {
            get {
                return ResourceManager.GetString("DuplicateNoPermissionTemplate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Duplicate Statistics - &lt;{0}&gt;.
        /// </summary>
        public static string DuplicateStatistic {
            get {
                return ResourceManager.GetString("DuplicateStatistic", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Duplicate Sub-Actions.
        /// </summary>
        public static string DuplicateSubItems {
            get {
                return ResourceManager.GetString("DuplicateSubItems", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Duplicated User.
        /// </summary>
        public static string DuplicateUser {
            get {
                return ResourceManager.GetString("DuplicateUser", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Duplicate View.
        /// </summary>
        public static string DuplicateView {
            get {
                return ResourceManager.GetString("DuplicateView", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to You are about to create a copy of all the actions and sub-actions in this view, according to accessibility permission, that are in the requested date range.
        /// </summary>
        public static string DuplicateViewItemsAndSubItemsConfirmation {
            get {
                return ResourceManager.GetString("DuplicateViewItemsAndSubItemsConfirmation", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to You are about to create a copy of all the actions in this view, according to accessibility permission, that are in the requested date range.
        /// </summary>
        public static string DuplicateViewItemsConfirmation {
            get {
                return ResourceManager.GetString("DuplicateViewItemsConfirmation", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to In case there are more than 100 actions in the view the operation might take longer.
        /// </summary>
        public static string DuplicateViewItemsDescription {
            get {
                return ResourceManager.GetString("DuplicateViewItemsDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to duplicate_.
        /// </summary>
        public static string DuplicateViewItemsSubject {
            get {
                return ResourceManager.GetString("DuplicateViewItemsSubject", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Duration.
        /// </summary>
        public static string Duration {
            get {
                return ResourceManager.GetString("Duration", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Days.
        /// </summary>
        public static string Duration_Days {
            get {
                return ResourceManager.GetString("Duration_Days", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Edit.
        /// </summary>
        public static string Edit {
            get {
                return ResourceManager.GetString("Edit", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Editable Fields.
        /// </summary>
        public static string EditableFields {
            get {
                return ResourceManager.GetString("EditableFields", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Edit Comment.
        /// </summary>
        public static string EditComment {
            get {
                return ResourceManager.GetString("EditComment", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Edit Dashboard.
        /// </summary>
        public static string EditDashboard {
            get {
                return ResourceManager.GetString("EditDashboard", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Edit External Form.
        /// </summary>
        public static string EditExternalForm {
            get {
                return ResourceManager.GetString("EditExternalForm", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Edit Group.
        /// </summary>
        public static string EditGroup {
            get {
                return ResourceManager.GetString("EditGroup", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Edit Group Field.
        /// </summary>
        public static string EditGroupField {
            get {
                return ResourceManager.GetString("EditGroupField", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to User Group Management.
        /// </summary>
        public static string EditGroups {
            get {
                return ResourceManager.GetString("EditGroups", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Edit Influencing Field.
        /// </summary>
        public static string EditInfluencingField {
            get {
                return ResourceManager.GetString("EditInfluencingField", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Edit Comments.
        /// </summary>
        public static string EditingComments {
            get {
                return ResourceManager.GetString("EditingComments", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Edit Designation.
        /// </summary>
        public static string EditLabel {
            get {
                return ResourceManager.GetString("EditLabel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Editor.
        /// </summary>
        public static string Editor {
            get {
                return ResourceManager.GetString("Editor", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Edit Range.
        /// </summary>
        public static string EditRange {
            get {
                return ResourceManager.GetString("EditRange", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Edit Statistics.
        /// </summary>
        public static string EditReports {
            get {
                return ResourceManager.GetString("EditReports", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Edit Screen.
        /// </summary>
        public static string EditScreen {
            get {
                return ResourceManager.GetString("EditScreen", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Edit Tiles.
        /// </summary>
        public static string EditTiles {
            get {
                return ResourceManager.GetString("EditTiles", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Edit Types.
        /// </summary>
        public static string EditTypes {
            get {
                return ResourceManager.GetString("EditTypes", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Edit URL.
        /// </summary>
        public static string EditUrl {
            get {
                return ResourceManager.GetString("EditUrl", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Edit User.
        /// </summary>
        public static string EditUser {
            get {
                return ResourceManager.GetString("EditUser", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Edit Views.
        /// </summary>
        public static string EditViews {
            get {
                return ResourceManager.GetString("EditViews", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Add views to the user.
        /// </summary>
        public static string EditViewsToUsersText {
            get {
                return ResourceManager.GetString("EditViewsToUsersText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Edit views to users.
        /// </summary>
        public static string EditViewsToUsersTitle {
            get {
                return ResourceManager.GetString("EditViewsToUsersTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Effect.
        /// </summary>
        public static string Effect {
            get {
                return ResourceManager.GetString("Effect", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Elaborate.
        /// </summary>
        public static string Elaborate {
            get {
                return ResourceManager.GetString("Elaborate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Email.
        /// </summary>
        public static string Email {
            get {
                return ResourceManager.GetString("Email", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Email Domains.
        /// </summary>
        public static string EmailDomains {
            get {
                return ResourceManager.GetString("EmailDomains", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Send Notification.
        /// </summary>
        public static string EmailNotification {
            get {
                return ResourceManager.GetString("EmailNotification", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Notification.
        /// </summary>
        public static string EmailNotificationSubject {
            get {
                return ResourceManager.GetString("EmailNotificationSubject", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Emails.
        /// </summary>
        public static string Emails {
            get {
                return ResourceManager.GetString("Emails", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Email sent successfully.
        /// </summary>
        public static string EmailSent {
            get {
                return ResourceManager.GetString("EmailSent", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Email Subject.
        /// </summary>
        public static string EmailSubject {
            get {
                return ResourceManager.GetString("EmailSubject", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Email.
        /// </summary>
        public static string EmployeeEmail {
            get {
                return ResourceManager.GetString("EmployeeEmail", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Job Title.
        /// </summary>
        public static string EmployeeJobTitle {
            get {
                return ResourceManager.GetString("EmployeeJobTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Name.
        /// </summary>
        public static string EmployeeName {
            get {
                return ResourceManager.GetString("EmployeeName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Employees.
        /// </summary>
        public static string Employees {
            get {
                return ResourceManager.GetString("Employees", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Empty.
        /// </summary>
        public static string Empty {
            get {
                return ResourceManager.GetString("Empty", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Empty Columns.
        /// </summary>
        public static string EmptyColumns {
            get {
                return ResourceManager.GetString("EmptyColumns", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Enter Comment.
        /// </summary>
        public static string EmptyComment {
            get {
                return ResourceManager.GetString("EmptyComment", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Not Available.
        /// </summary>
        public static string EmptyDecisionsView {
            get {
                return ResourceManager.GetString("EmptyDecisionsView", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Empty Document.
        /// </summary>
        public static string EmptyDoc {
            get {
                return ResourceManager.GetString("EmptyDoc", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to This Action Cannot be Sent Via Email. This action will be closed due to internal error. The user is logged..
        /// </summary>
        public static string EmptyEmail {
            get {
                return ResourceManager.GetString("EmptyEmail", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Empty.
        /// </summary>
        public static string EmptyInfluencingField {
            get {
                return ResourceManager.GetString("EmptyInfluencingField", resourceCulture);
            }
        }
    }
}
