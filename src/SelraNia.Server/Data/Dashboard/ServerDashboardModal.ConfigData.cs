/*
 * Builds the per-principal client configuration and the dashboard data payloads for the server
 * dashboard modal. GetConfig collects license maps for the principal and its delegates through
 * GetLicenseDic, reads many server settings and lookups, and packs them into one MainConfig.
 * GetConfigJSON serializes that config and turns a missing dashboard license into a minimal
 * config. GetSelectedFromUrl reads the Selected request parameter, as plain JSON or in an encoded
 * form, and the GetData wrappers render MainData as RSS or as JSON, trimming large item lists.
 */
using SelraNia.Common.ExitPoints;
using SelraNia.Common.ExitPoints.Fields;
using SelraNia.Common.Types;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Server.JsExitPoints;
using SelraNia.Server.Utilities;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Base;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Entities.Views;
using SelraNia.Shared.Web.Common.Helpers;
using Microsoft.AspNet.SignalR.Client;
using Microsoft.AspNet.SignalR.Client.Hubs;
using NPoco;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using LogLog = SelraNia.Common.Logging.Log;
using RSSItemsHelper = SelraNia.Server.Data.Dashboard.BusinessLogic.RSSItemsHelper;

namespace SelraNia.Server.Data.Dashboard
{
	public partial class ServerDashboardModal : BaseModal
	{
		#region Init

		/// <summary>
		/// Throws LicenseException when the principal has no dashboard license. Settings come from
		/// SettingsModal with the given defaults, so an unset key falls back silently. The finished
		/// config holds the same principal object that was passed in.
		/// </summary>
		public MainConfig GetConfig(PrincipalItem principal, List<JsExitPointsType> jsExitPoints = null)
		{
			#region Populate

			// The files modal is initialized on a separate thread that is started but never
			// joined, so the config is built and returned without waiting for that initialization.
			if (!FilesModal.IsInitialized)
			{
				System.Threading.Thread thread = new System.Threading.Thread(InitFilesModal);
				thread.Start();
			}

			// When the caller passes null, all JavaScript exit points are loaded here.
			if (jsExitPoints == null)
			{
				JavaScriptExitPoints jsPoints = new JavaScriptExitPoints();
				jsExitPoints = jsPoints.GetAll();
			}

			// Each license map has one entry for the principal and one for each delegate, so the
			// client can check any identity it acts as.
			Dictionary<long, bool> isLicensedByPrincipalID = GetLicenseDic(principal, DashboardModal.Modal.IsLicenseDashboard);

			Dictionary<long, bool> isBITeamExplorerByPrincipalID = GetLicenseDic(principal, DashboardModal.Modal.IsLicenseStatistics);

			// Boundary Check License for Dashboard
			if (!isLicensedByPrincipalID.ContainsKey(principal.PrincipalID) || !isLicensedByPrincipalID[principal.PrincipalID])
			{
				// Thrown when the principal's own entry is missing or false, even if a delegate is
				// licensed; GetConfigJSON catches this exact exception type.
				throw new System.ComponentModel.LicenseException(GetType(), (object)this, "You do not have any License");
			}

			int minCharsUserSearch = MinCharsUserSearch();
			bool allownonTypeItems = AllowNonTypeItems();
			bool allowSplitItem = AllowSplitItem();
			bool refreshOnEdit = IsRefreshOnEdit();

			Dictionary<long, bool> isLicensedManagersByPrincipalID = GetLicenseDic(principal, DashboardModal.Modal.IsManagersDashBoard);

			int dashboardMaxEntries = GetDashboardMaxEntries();
			int viewMaxFields = GetViewMaxFields();

			string dispatcherTypeID = DispatcherTypeID();

			int maxItemsQueueSize = MaxItemsQueueSize();
			bool limitTeamItemRecipientsToTeamMembers = LimitTeamItemRecipientsToTeamMembers();

			AttachmentPageOrientationEnum atthPageOrientation = AttachmentPageOrientation();
			// Reporting also requires the principal's IsReportingAllowed flag, which GetLicenseDic
			// ANDs with the license result.
			Dictionary<long, bool> isLicensedReportingByPrincipalID = GetLicenseDic(principal, DashboardModal.Modal.IsLicenseReporting, p => p.IsReportingAllowed);
			int subjectMaxChars = GetSubjectMaxChars();
			string helpUrl = HelpUrl();
			bool displayEmptyStatusBars = DisplayEmptyStatusBars();
			Dictionary<long, List<ModuleTypeEnum>> supportedDashboardTypes = GetSupportedModulesTypes(principal);
			bool allowChangeFromUser = GetAllowChangeFromUser();

			int logOutPeriod = AutoLogOutPeriod();
			bool isADAuth = IsADAuth();
			bool isAdfsAuth = IsAdfsAuth();
			var loginDomains = new List<IDNameItem>();
			// The key suffix depends only on the exact value "he-IL": that gives
			// WelcomeMessage_heb, and any other language, including null, gives
			// WelcomeMessage_eng.
			string welcomeMessage = SettingsModal.Modal.GetServerSettings("WelcomeMessage_" + (principal.Lang == "he-IL" ? "heb" : "eng"), "");
			string userSearchDelimiter = SettingsModal.Modal.GetServerSettings("UserSearchDelimiter", ";");
			bool addPrintPreviewToMailBody = SettingsModal.Modal.GetServerSettings("AddPrintPreviewToMailBody", false);
			bool showUserPickerInEdit = SettingsModal.Modal.GetServerSettings("ShowUserPickerInEdit", true);
			bool hasCreatorAdminRight = SettingsModal.Modal.GetServerSettings("HasCreatorAdminRight", true);
			int docPublishRequestInterval = SettingsModal.Modal.GetServerSettings("DocPublishRequestInterval", 2);
			bool asyncMode = SettingsModal.Modal.GetServerSettings("AsyncMode", false);
			bool monitorUserActivity = SettingsModal.Modal.GetServerSettings("MonitorUserActivity", false);
			bool allowDownloadAttachments = SettingsModal.Modal.GetServerSettings("AllowDownloadAttachments", false);
			bool isMonitoredPrincipal = IsMonitoredPrincipal(principal.PrincipalID);
			Assembly assembly = Assembly.GetExecutingAssembly();
            FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(assembly.Location);
			string linkAttachmentPrefix = SettingsModal.Modal.GetServerSettings("LinkAttachmentPrefix", "");
			List<string> langs = GetLanguages();
			bool isLicenseExternalForms = SelraNia.Server.AdminConsole.AdminModal.LicenseLogic.IsLicenseExternalForms(principal.PrincipalID);
			List<long> dispatcherTrackedTemplates = DispatcherTrackedTemplates();
			long futureRecipientsFieldID = SettingsModal.Modal.GetServerSettings("FutureRecipientsFieldID", -1L);
			long organizationalUnitFieldID = SettingsModal.Modal.GetServerSettings("OrganizationalUnitFieldID", -1L);
			bool allowInfluentialFields = SettingsModal.Modal.GetServerSettings("AllowInfluentialFields", true);
			// Login domains are only queried under AD authentication; otherwise the config carries
			// an empty list, not null.
			if (isADAuth)
			{
				loginDomains = GetLoginDomains();
			}
			string userPropertiesField = SettingsModal.Modal.GetServerSettings("UserPropertiesField", "");
			List<string> ADFields = new List<string>();
			// Entries are separated by ';' and only the part before the first ':' is kept. For
			// example, "a:x;b:y;c" yields ["a", "b"], because entries without a colon are skipped.
			if (userPropertiesField != "")
			{
				string[] userPropertiesFields = userPropertiesField.Split(';');
				for (int i = 0; i < userPropertiesFields.Length; i++)
				{
					if (userPropertiesFields[i].Contains(':'))
						ADFields.Add(userPropertiesFields[i].Substring(0, userPropertiesFields[i].IndexOf(':')));
				}
			}
			bool hideDecisionTracking = SettingsModal.Modal.GetServerSettings("HideDecisionTracking", false);

			MainConfig config = new MainConfig()
			{
				IsLicenseDashboard = isLicensedByPrincipalID,
				IsLicenseStatistics = isBITeamExplorerByPrincipalID,
				IsLicenseReporting = isLicensedReportingByPrincipalID,
				IsRefreshOnEdit = refreshOnEdit,
				IsManagersDashBoard = isLicensedManagersByPrincipalID,
				DashboardMaxEntries = dashboardMaxEntries,
				DispatcherTypeID = dispatcherTypeID,
				ViewMaxFields = viewMaxFields,
				GroupFieldID = GroupFieldID(),
				FutureRecipientsFieldID = futureRecipientsFieldID,
				OrganizationalUnitFieldID = organizationalUnitFieldID,
				DepartmentFieldID = DepartmentFieldID(),
				NextFireTimeFieldID = NextFireTimeFieldID(),
				RecurrenceFieldID = RecurrenceFieldID(),
				RecurrenceTimeFieldID = RecurrenceTimeFieldID(),
				RecurrenceIntervalFieldID = RecurrenceIntervalFieldID(),
				RecurrenceDateFieldID = RecurrenceDateFieldID(),
				UseDateTime = UseDateTime(),
				AllowNonTypeItems = allownonTypeItems,
				AllowSplitItem = allowSplitItem,
				Principal = principal,
				MaxItemsQueueSize = maxItemsQueueSize,
				GroupMembers = GroupMembers(),
				Labels = GetLabels(),
				HelpUrl = helpUrl,
				SupportedDashboardTypes = supportedDashboardTypes,
				AutoRefreshTime = AutoRefreshTime(),
				LimitTeamItemRecipientsToTeamMembers = limitTeamItemRecipientsToTeamMembers,
				Modules = supportedDashboardTypes,
				AttachmentPageOrientation = atthPageOrientation,
				HasCustomerInfluencingTables = InfluencingModal.Modal.HasCustomerInfluencingTables(),
				SubjectMaxChars = subjectMaxChars,
				DisplayEmptyStatusBars = displayEmptyStatusBars,
				ExitPoints = ExitPointsManager.Instance.LoadModules<IFieldsEvents>().ToList().ConvertAll(i => i.Name),
				AllowChangeFromUser = allowChangeFromUser,
				EditExistingSubTypes = EditExistingSubTypes(),
				MinCharsUserSearch = minCharsUserSearch,
				EncodeDashboardUrl = SettingsModal.Modal.GetServerSettings("EncodeDashboardUrl", true),
				Folders = SelraNia.Common.Config.GlobalSettings.Logic.FolderLogic.GetUserFolders(principal.PrincipalID, false),
				TopDisplayedActivities = TopDisplayedActivities(),
				JsExitPoints = jsExitPoints,
				HideSearchBoxInSubMenus = SettingsModal.Modal.GetServerSettings("HideSearchBoxInSubMenus", false),
				AllowToChangeLangInDocs = SettingsModal.Modal.GetServerSettings("AllowToChangeLangInDocs", false),
				RamdorIntegration = SettingsModal.Modal.GetServerSettings("RamdorIntegration", false),
				IsADAuth = isADAuth,
				IsAdfsAuth = isAdfsAuth,
				LoginDomains = loginDomains,
				AutoLogOutPeriod = logOutPeriod,
				DisableOnValues = GetDisableOnValues(),
				WelcomeMessage = welcomeMessage,
				Employees = GetEmployees(principal.PrincipalID, true),
				UserSearchDelimiter = userSearchDelimiter,
				AddPrintPreviewToMailBody = addPrintPreviewToMailBody,
				ShowUserPickerInEdit = showUserPickerInEdit,
				HasCreatorAdminRight = hasCreatorAdminRight,
				Version = fvi.FileVersion,
				DocPublishRequestInterval = docPublishRequestInterval,
				AsyncMode = asyncMode,
				LinkAttachmentPrefix = linkAttachmentPrefix,
				Languages = langs,
				IsLicenseExternalForms = isLicenseExternalForms,
				MonitorUserActivity = monitorUserActivity,
				AllowDownloadAttachments = allowDownloadAttachments,
				IsMonitoredPrincipal = isMonitoredPrincipal,
				DispatcherTrackedTemplates = dispatcherTrackedTemplates,
				ShowTemplateChangeOnCopySubItems = IsLorvatec(),
				ADFields = ADFields,
				HideDecisionTracking = hideDecisionTracking,
				AllowInfluentialFields = allowInfluentialFields
			};

			// A negative PrincipalID gets the system language instead of its own, and the config's
			// language-dependent data is then refreshed from it.
			if (principal.PrincipalID < 0)
			{
				config.Principal.Lang = PrincipalInfo.GetSystemLang();

				config.UpdateLangFromPrincipal();
			}
			return config;

			#endregion
		}

		/// <summary>
		/// Returns each distinct non-null Interface value stored on principals, in whatever order
		/// the database gives.
		/// </summary>
		private List<string> GetLanguages()
		{
			string sql = @"
SELECT DISTINCT Interface FROM ABPrincipals WHERE Interface IS NOT NULL

";
			Database db = GetDB();
			List<string> langs = db.Fetch<string>(sql);

			return langs;
		}

		/// <summary>
		/// Builds a principal-ID-to-bool map: first the principal itself, then each delegate in
		/// DelegatesOf. Any failure is logged with the failing ID and rethrown, so one bad delegate
		/// fails the whole call. Because entries are written through the indexer, a repeated ID
		/// keeps the last result. A delegate with the principal's own ID also replaces the
		/// principal's entry.
		/// </summary>
		private Dictionary<long, bool> GetLicenseDic(PrincipalItem principal, Func<long, bool> isLicenseFunc, Func<PrincipalItem, bool> additionalCheckFunc = null)
		{
			var isLicensedByPrincipalID = new Dictionary<long, bool>();

			try
			{
				bool isLicense = isLicenseFunc(principal.PrincipalID);

				if (additionalCheckFunc != null)
				{
					// The extra check runs only when the license function returned true, because
					// && short-circuits.
					isLicense = isLicense && additionalCheckFunc(principal);
				}

				isLicensedByPrincipalID[principal.PrincipalID] = isLicense;
			}
			catch (Exception ex)
			{
				Log.Error("GetLicenseDic failed for principal: " + principal.PrincipalID, ex);
				throw ex;
			}

			foreach (var delegateOfPrincipal in principal.DelegatesOf)
			{
				try
				{
					bool isLicense = isLicenseFunc(delegateOfPrincipal.ID);

					if (additionalCheckFunc != null)
					{
						// For delegates, the full PrincipalItem has to be loaded before the extra
						// check can run. This lookup happens only when an extra check is supplied.
						PrincipalItem principalItem = GetPrincipal(delegateOfPrincipal.ID, false, false);

						isLicense = isLicense && additionalCheckFunc(principalItem);
					}

					isLicensedByPrincipalID[delegateOfPrincipal.ID] = isLicense;
				}
				catch (Exception ex)
				{
					Log.Error("GetLicenseDic failed for delegate: " + delegateOfPrincipal.ID, ex);
					throw ex;
				}
			}

			return isLicensedByPrincipalID;
		}

		/// <summary>
		/// Returns the config as JSON. Without a dashboard license it returns an otherwise empty
		/// MainConfig whose principal has only an ID and the system language.
		/// </summary>
		public string GetConfigJSON(PrincipalItem principal, List<JsExitPointsType> jsExitPoints = null)
		{
			MainConfig mainConfig;

			try
			{
				mainConfig = GetConfig(principal, jsExitPoints);
				// The client config keeps only delegates whose type is not User. This filter runs
				// after GetConfig, so the license maps still contain entries for User delegates.
				mainConfig.Principal.DelegatesOf = principal.DelegatesOf.Where(d => d.PrincipalType != UserTypesEnum.User).ToList();
			}
			catch (System.ComponentModel.LicenseException ex)
			{
				Log.Error("Failed getting config: No License for dashboard", ex);
				mainConfig = new MainConfig();
				mainConfig.Principal = new PrincipalItem() { PrincipalID = (principal != null) ? principal.PrincipalID : -1, Lang = PrincipalInfo.GetSystemLang() };
			}

			string configJson = JSONHelper.ToJSONReadOnly(mainConfig);

			return configJson;
		}

		/// <summary>
		/// Returns null when the parameter is missing, blank or fails to decode or parse; parse
		/// failures are only logged as a warning.
		/// </summary>
		public Selected GetSelectedFromUrl()
		{
			Selected selected = null;

			string selectedStr = HttpContextUtils.GetParameterFromContextParams<string>("Selected", "");
			if (!string.IsNullOrWhiteSpace(selectedStr))
			{
				try
				{
					// Text that starts with "{" is treated as plain JSON. Anything else goes
					// through the reverse of the encoding below: character shift, de-interleave,
					// then Base64 and UTF-8.
					if (selectedStr.IndexOf("{") != 0)
					{
						string decodedSelectStr = "";
						for (int i = 0; i < selectedStr.Length; i++)
						{
							int code = selectedStr[i];
							// Each character code is lowered by 2, so for example 'C' (67) becomes
							// 'A' (65).
							code -= 2;

							decodedSelectStr += ((char)code).ToString();
						}
						selectedStr = decodedSelectStr;
						// Only the length of the GUID matters here: 32 hex characters once the
						// hyphens are removed, giving a 64-character interleaved prefix.
						string guid = Guid.NewGuid().ToString().Replace("-", "");
						string decodeStr = "";
						// Within the first 64 characters only even positions are kept, so
						// positions 0, 2, 4, … up to 62 survive. The odd positions are filler.
						for (int i = 0; i < guid.Length * 2; i += 2)
						{
							if (i < selectedStr.Length)
								decodeStr += selectedStr[i];
						}
						// Characters after position 64 are appended unchanged. A decoded string
						// shorter than 64 contributes only its even positions.
						if (selectedStr.Length >= guid.Length * 2)
							decodeStr += selectedStr.Substring(guid.Length * 2);

						// Invalid Base64 throws here and is handled by the catch, which leaves
						// selected null.
						var bt = System.Convert.FromBase64String(decodeStr);
						selectedStr = System.Text.Encoding.UTF8.GetString(bt);
					}
					selected = JSONHelper.ToObjectOrNull<Selected>(selectedStr);
			}
				catch (Exception ex)
				{
					Log.Warn("Error in GetSelectedFromUrl selectedStr:" + selectedStr, ex);
				}
			}

			return selected;
		}


		/// <summary>
		/// Fetches the dashboard data and renders its items as RSS, using the principal's root URL
		/// as the base for the links.
		/// </summary>
		public string GetDataRSS(long principalID, Selected selected, bool refresh = false)
		{
			string selectedString = (selected != null) ? selected.ToString() : " Selected (NULL) ";
			Log.Debug("Entering GetDataRSS parameters are: PrincipalID: " + principalID + "," + selectedString + " Refresh: " + refresh.ToString());

			MainData mainData = GetData(principalID, selected, refresh);

			string httpRoot = DashboardModal.Modal.GetUrlByPrincipalID(principalID);

			string itemData = RSSItemsHelper.ToRss(httpRoot, mainData.Items, principalID, selected);

            // The full response is logged only when the LogServerResponse flag is on, because it
            // can be large.
            if (SelraNia.Server.Common.StaticFields.StaticFields.DashboardStaticFields.LogServerResponse)
            {
                Log.Debug("Exiting GetData Default RSS: " + itemData);
            }

            return itemData;
		}

		/// <summary>
		/// Serializes the dashboard data to JSON. If the item count exceeds MaxCountGridItems and
		/// ModuleKey is not 2, the Items array in that JSON is replaced by a lighter item form.
		/// </summary>
		public string GetDataJSON(long principalID, Selected selected, bool refresh = false, bool getItems = true, bool hideDashboard = false)
		{
			string selectedString = (selected != null) ? selected.ToString() : " Selected (NULL) ";
			Log.Debug("Entering GetDataJSON parameters are: PrincipalID: " + principalID + "," + selectedString + " Refresh: " + refresh.ToString());

			MainData mainData = GetData(principalID, selected, refresh, getItems,hideDashboard);

			string itemData = JSONHelper.ToJSONReadOnly(mainData);

			int maxCountGridItems = SettingsModal.Modal.GetServerSettings("MaxCountGridItems", 200);

			// With the default limit of 200, a result of 250 items is converted and a result of
			// 200 is left as is.
			if ((mainData.Items.Count > maxCountGridItems) && (mainData.Selected.ModuleKey != 2))
			{
				ViewItem viewItem = DashboardModal.Modal.GetView(mainData.Selected.DelegateID, mainData.Selected.ViewID);

				// The second argument is true only when a positive StatisticID is selected. The
				// view is passed so the light items can be built against its definition.
				List<LightItem> lightItems = ConvertToLightItem(mainData.Items, mainData.Selected.StatisticID > 0, viewItem);
				// The splice works on the JSON text: it replaces everything from the "[" after
				// "Items": up to ",\"LockedItems\":". This depends on the serializer writing
				// LockedItems directly after Items.
				int startIndex = itemData.IndexOf("[", itemData.IndexOf("\"Items\":"));
				int endIndex = itemData.IndexOf(",\"LockedItems\":");
				itemData = itemData.Substring(0, startIndex) + JSONHelper.ToJSONReadOnlyNoNulls(lightItems) + itemData.Substring(endIndex);
			}

            if (SelraNia.Server.Common.StaticFields.StaticFields.DashboardStaticFields.LogServerResponse)
            {
                Log.Debug("Exiting GetData Default Json: " + itemData);
            }

            return itemData;
		}
		#endregion
	}
}
