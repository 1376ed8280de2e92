/*
 * A configuration carrier of flags, limits, field IDs, labels, languages, license maps and the
 * current principal, all held as settable properties with no validation. Its only behaviour is
 * UpdateLangFromPrincipal, which reads Principal and Languages and so has to run after both are
 * assigned. It rewrites Lang on the PrincipalItem object itself, so every other reference to that
 * object sees the new language.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.Views
{
	public class MainConfig
	{
		/// <summary>
		/// With no constructor, every list and dictionary here stays null until it is assigned, so
		/// readers must check, as UpdateLangFromPrincipal does for Languages.
		/// </summary>
		public List<string> ADFields { get; set; }
		public bool AddPrintPreviewToMailBody { get; set; }
		public bool AllowChangeFromUser { get; set; }
		public bool AllowDownloadAttachments { get; set; }
		public bool AllowInfluentialFields { get; set; }
		public bool AllowNonTypeItems { get; set; }
		public bool AllowSplitItem { get; set; }
		public bool AllowToChangeLangInDocs { get; set; }
		public bool AsyncMode { get; set; }
		public SelraNia.Common.Types.AttachmentPageOrientationEnum AttachmentPageOrientation { get; set; }
		public int AutoLogOutPeriod { get; set; }
		public int AutoRefreshTime { get; set; }
		public int DashboardMaxEntries { get; set; }
		public long DepartmentFieldID { get; set; }
		public List<DisableOnValues> DisableOnValues { get; set; }
		public List<long> DispatcherTrackedTemplates { get; set; }
		public string DispatcherTypeID { get; set; }
		public bool DisplayEmptyStatusBars { get; set; }
		public int DocPublishRequestInterval { get; set; }
		public bool EditExistingSubTypes { get; set; }
		public List<EmployeeItem> Employees { get; set; }
		public bool EncodeDashboardUrl { get; set; }
		public List<string> ExitPoints { get; set; }
		public List<SelraNia.Common.Entities.FolderItem> Folders { get; set; }
		public long FutureRecipientsFieldID { get; set; }
		public long GroupFieldID { get; set; }
		public List<GroupMember> GroupMembers { get; set; }
		public bool HasCreatorAdminRight { get; set; }
		public bool HasCustomerInfluencingTables { get; set; }
		public string HelpUrl { get; set; }
		public bool HideDecisionTracking { get; set; }
		public bool HideSearchBoxInSubMenus { get; set; }
		public bool IsADAuth { get; set; }
		public bool IsAdfsAuth { get; set; }
		/// <summary>
		/// These flags are kept per long key; the Dictionary indexer throws on a missing key, so
		/// look them up with TryGetValue or ContainsKey.
		/// </summary>
		public Dictionary<long, bool> IsLicenseDashboard { get; set; }
		public bool IsLicenseExternalForms { get; set; }
		public Dictionary<long, bool> IsLicenseReporting { get; set; }
		public Dictionary<long, bool> IsLicenseStatistics { get; set; }
		public Dictionary<long, bool> IsManagersDashBoard { get; set; }
		public bool IsMonitoredPrincipal { get; set; }
		public bool IsRefreshOnEdit { get; set; }
		public List<JsExitPointsType> JsExitPoints { get; set; }
		public Dictionary<string,string> Labels { get; set; }
		public List<string> Languages { get; set; }
		public bool LimitTeamItemRecipientsToTeamMembers { get; set; }
		public string LinkAttachmentPrefix { get; set; }
		public List<IDNameItem> LoginDomains { get; set; }
		public int MaxItemsQueueSize { get; set; }
		public int MinCharsUserSearch { get; set; }
		public Dictionary<long,List<Enums.ModuleTypeEnum>> Modules { get; set; }
		public bool MonitorUserActivity { get; set; }
		public long NextFireTimeFieldID { get; set; }
		public long OrganizationalUnitFieldID { get; set; }
		public PrincipalItem Principal { get; set; }
		public bool RamdorIntegration { get; set; }
		public long RecurrenceDateFieldID { get; set; }
		public long RecurrenceFieldID { get; set; }
		public long RecurrenceIntervalFieldID { get; set; }
		public long RecurrenceTimeFieldID { get; set; }
		public bool ShowTemplateChangeOnCopySubItems { get; set; }
		public bool ShowUserPickerInEdit { get; set; }
		public int SubjectMaxChars { get; set; }
		public Dictionary<long,List<Enums.ModuleTypeEnum>> SupportedDashboardTypes { get; set; }
		public int TopDisplayedActivities { get; set; }
		public bool UseDateTime { get; set; }
		public string UserSearchDelimiter { get; set; }
		public string Version { get; set; }
		public int ViewMaxFields { get; set; }
		public string WelcomeMessage { get; set; }

		// The principal's language must be one of the languages the server offers; otherwise the first of them is used.
		public void UpdateLangFromPrincipal()
		{
			// With no principal or an empty language list there is neither a language to check nor
			// a fallback, and Languages[0] would throw on an empty list, so nothing changes.
			if (Principal == null || Languages == null || Languages.Count == 0)
			{
				return;
			}
			// The match ignores case, so a Lang of "EN" counts as offered when Languages holds
			// "en", and it is kept exactly as written.
			if (string.IsNullOrEmpty(Principal.Lang) || !Languages.Exists(l => string.Equals(l, Principal.Lang, StringComparison.OrdinalIgnoreCase)))
			{
				// Example: with Languages ["he", "en"] and Lang "fr" or empty, Lang becomes "he".
				Principal.Lang = Languages[0];
			}
		}
	}
}
