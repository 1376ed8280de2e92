using SelraNia.Common;
using SelraNia.Common.Types;
using System;
using System.Collections.Generic;
using SelraNia.Shared.Web.Common.Entities.Base;
using SelraNia.Server.Common.StaticFields;
using static SelraNia.Server.AdminConsole.AdminModal;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Enums;
using System.Linq;
using SelraNia.Shared.Web.Common.Entities.Templates;
using SelraNia.Server.Common.ConfigSections;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Shared.Web.Common.Helpers;
using System.Web.Configuration;
using System.Data.SqlClient;
using SelraNia.Common.Logging;

namespace SelraNia.Server.Data.Dashboard
{
    public partial class ServerDashboardModal : BaseModal
    {
        /// <summary>
        /// This field hides the Log type inside the class, which is why the constructor names the
        /// type by its full namespace.
        /// </summary>
        private Log.InnerLog Log;

        #region Constants
        private const string MON_FRI = "Mon-Fri";
        private const string SUN_THU = "Sun-Thu";
        private const string SUN_FRI = "Sun-Fri";
        #endregion

        #region Properties
        /// <summary>
        /// SetUrls runs first so the static URLs are filled before the current principal's one is
        /// picked.
        /// </summary>
        public string Url
        {
            get
            {
                SetUrls();
                PrincipalItem principal = GetPrincipal();
                return GetUrlByPrincipalID(principal.PrincipalID);
            }
        }



        /// <summary>
        /// Dictionary of different 'Popup' GetTable functions
        /// </summary>
        public Dictionary<string, GetTableDelegate> TableDelegateDic = new Dictionary<string, GetTableDelegate>();

        /// <summary>
        /// Dictionary of different 'Popup' GetItemsForGetTable functions
        /// </summary>
        public Dictionary<string, GetItemsForTableDelegate> GetItemsForTableDelegateDic = new Dictionary<string, GetItemsForTableDelegate>();

        private object GetAllViewsLock = new object();
        private string viewsCacheKey = "GetAllViews_";
        private string performingDelegatesViewsCacheKey = "GetAllPerfomringDeleagteViews_";

        private string SolutionsCacheKey = "GetAllSolutions";
        #endregion 

        /// <summary>
        /// TableTypeEnum and StatisticTypeEnum names share one dictionary key space. Users and
        /// Custom exist in both enums, so the statistic entries use the indexer; Add would throw on
        /// the existing key.
        /// </summary>
        public ServerDashboardModal()
        {
            Log = SelraNia.Common.Logging.Log.ServerLog;
            #region TableDelegateDic
            lock (TableDelegateDic)
            {
                if (TableDelegateDic.Count == 0)
                {
                    TableDelegateDic.Add(TableTypeEnum.Users.ToString(), GetItemsByUsersTables);
                    TableDelegateDic.Add(TableTypeEnum.Docs.ToString(), GetItemsByDocsTables);
                    TableDelegateDic.Add(TableTypeEnum.Templates.ToString(), GetItemsByTemplateTables);
                    TableDelegateDic.Add(TableTypeEnum.Custom.ToString(), GetItemsByCustomFieldTables);

                    TableDelegateDic[StatisticTypeEnum.Users.ToString()] = GetItemsByUsersTables;
                    TableDelegateDic.Add(StatisticTypeEnum.Items.ToString(), GetItemsByItemsTables);
                    TableDelegateDic[StatisticTypeEnum.Custom.ToString()] = GetItemsByCustomFieldTables;
                    // Template completions reuse the docs table builder, and template statistics
                    // reuse the template table builder.
                    TableDelegateDic.Add(StatisticTypeEnum.TemplateCompletions.ToString(), GetItemsByDocsTables);
                    TableDelegateDic.Add(StatisticTypeEnum.TemplateStatistics.ToString(), GetItemsByTemplateTables);
                }
            }
            #endregion

            #region GetItemsForTableDelegateDic
            lock (GetItemsForTableDelegateDic)
            {
                if (GetItemsForTableDelegateDic.Count == 0)
                {
                    GetItemsForTableDelegateDic.Add(TableTypeEnum.Custom.ToString(), GetItemsForTableByCustomFieldTables);
                    // Indexer again because TableTypeEnum already added the Custom key. Items and
                    // TemplateCompletions share the docs item loader.
                    GetItemsForTableDelegateDic[StatisticTypeEnum.Custom.ToString()] = GetItemsForTableByCustomFieldTables;
                    GetItemsForTableDelegateDic.Add(StatisticTypeEnum.Items.ToString(), GetItemsForTableDocsTables);
                    GetItemsForTableDelegateDic.Add(TableTypeEnum.Docs.ToString(), GetItemsForTableDocsTables);
                    GetItemsForTableDelegateDic.Add(StatisticTypeEnum.TemplateCompletions.ToString(), GetItemsForTableDocsTables);
                }
            }
            #endregion
            // Each construction rewrites the shared static SQL timeout from DefaultCommandTimeout,
            // default 600.
            SelraNia.Server.Common.StaticFields.StaticFields.ServerStaticFields.SQLTimeout = SettingsModal.Modal.GetServerSettings("DefaultCommandTimeout", 600);

        }

        /// <summary>
        /// Returns an unopened connection; the caller owns opening and disposing it.
        /// </summary>
        private SqlConnection GetConn()
        {
            SelraNia.Common.Config.Databases databases = new SelraNia.Common.Config.Databases();
            System.Data.SqlClient.SqlConnection conn = new System.Data.SqlClient.SqlConnection(databases.SelraNia);
            return conn;
        }

        /// <summary>
        /// Returns the Url for the given principalID (user)
        /// </summary>
        /// <param name="principalID"></param>
        /// <returns></returns>
        public string GetUrlByPrincipalID(long principalID)
        {
            SetUrls();

            PrincipalItem principal = GetPrincipal(principalID);
            // NT principals get the URL built from WebUrl, all others the one built from
            // WebUrlCustom.
            if (principal.IsNT)
            {
                return SelraNia.Server.Common.StaticFields.StaticFields.DashboardStaticFields.Url;
            }
            return SelraNia.Server.Common.StaticFields.StaticFields.DashboardStaticFields.UrlCustom;
        }

        /// <summary>
        /// Checks if excel is licensed to the given user (by user domain)
        /// </summary>
        /// <param name="principalID">ActionLogic user</param>
        /// <returns>True if excel is licensed for user</returns>
        public bool IsLicenseExcel(long principalID)
        {
            PrincipalItem principal = GetPrincipal(principalID);
            // A principal with SubDomainID -1 is counted under the license's own subdomain; the
            // fetched principal object itself is updated.
            if (principal.SubDomainID == -1)
            {
                principal.SubDomainID = LicenseLogic.License.SubDomainID;
            }
            if (!SelraNia.Server.Common.StaticFields.StaticFields.DashboardStaticFields.IsLicenseExcelOK.ContainsKey(principal.SubDomainID))
            {
                SelraNia.Server.Common.StaticFields.StaticFields.DashboardStaticFields.IsLicenseExcelOK.Add(principal.SubDomainID, LicenseLogic.IsAddinOK(LicenseSettingsEnum.excel.ToString().ToLower(), principal.SubDomainID));
                if (!SelraNia.Server.Common.StaticFields.StaticFields.DashboardStaticFields.IsLicenseExcelOK[principal.SubDomainID])
                {
                    Log.Error("Excel license is not valid for user " + principalID + "!!!");
                }
            }
            return SelraNia.Server.Common.StaticFields.StaticFields.DashboardStaticFields.IsLicenseExcelOK[principal.SubDomainID];
        }

        /// <summary>
        /// Checks if dashboard is licensed to the given user (by user domain)
        /// </summary>
        /// <param name="principalID">ActionLogic user</param>
        /// <returns>True if dashboard is licensed for user</returns>
        public bool IsLicenseDashboard(long principalID)
        {
            // Negative IDs return false without a principal lookup or cache entry.
            if (principalID < 0)
            {
                return false;
            }
            PrincipalItem principal = GetPrincipal(principalID);
            if (principal.SubDomainID == -1)
            {
                principal.SubDomainID = LicenseLogic.License.SubDomainID;
            }
            if (!SelraNia.Server.Common.StaticFields.StaticFields.DashboardStaticFields.IsLicenseDashboardOK.ContainsKey(principal.SubDomainID))
            {
                SelraNia.Server.Common.StaticFields.StaticFields.DashboardStaticFields.IsLicenseDashboardOK[principal.SubDomainID] = LicenseLogic.IsAddinOK(LicenseSettingsEnum.dashboard.ToString().ToLower(), principal.SubDomainID);
                if (!SelraNia.Server.Common.StaticFields.StaticFields.DashboardStaticFields.IsLicenseDashboardOK[principal.SubDomainID])
                {
                    Log.Error("DashBoard license is not valid for user " + principalID + "!!!");
                }
            }
            return SelraNia.Server.Common.StaticFields.StaticFields.DashboardStaticFields.IsLicenseDashboardOK[principal.SubDomainID];
        }

        /// <summary>
        /// Checks if dashboard statistics is licensed to the given user (by user domain)
        /// </summary>
        /// <param name="principalID">ActionLogic user</param>
        /// <returns>True if dashboard statistics is licensed for user</returns>
        public bool IsLicenseStatistics(long principalID)
        {
            PrincipalItem principal = GetPrincipal(principalID);
            if (principal.SubDomainID == -1)
            {
                principal.SubDomainID = LicenseLogic.License.SubDomainID;
            }
            if (!SelraNia.Server.Common.StaticFields.StaticFields.DashboardStaticFields.IsLicenseStatisticsOK.ContainsKey(principal.SubDomainID))
            {
                SelraNia.Server.Common.StaticFields.StaticFields.DashboardStaticFields.IsLicenseStatisticsOK[principal.SubDomainID] = LicenseLogic.IsAddinOK(LicenseSettingsEnum.statistics.ToString().ToLower(), principal.SubDomainID);
                if (!SelraNia.Server.Common.StaticFields.StaticFields.DashboardStaticFields.IsLicenseStatisticsOK[principal.SubDomainID])
                {
                    Log.Error("Statistics license is not valid for user " + principalID + "!!!");
                }
            }
            return SelraNia.Server.Common.StaticFields.StaticFields.DashboardStaticFields.IsLicenseStatisticsOK[principal.SubDomainID];
        }

        /// <summary>
        /// Checks if reporting is licensed to the given user (by user domain)
        /// </summary>
        /// <param name="principalID">ActionLogic user</param>
        /// <returns>True if reporting is licensed for user</returns>
        public bool IsLicenseReporting(long principalID)
        {
            PrincipalItem principal = GetPrincipal(principalID);
            if (principal.SubDomainID == -1)
            {
                principal.SubDomainID = LicenseLogic.License.SubDomainID;
            }
            if (!SelraNia.Server.Common.StaticFields.StaticFields.DashboardStaticFields.IsLicenseReportingOK.ContainsKey(principal.SubDomainID))
            {
                SelraNia.Server.Common.StaticFields.StaticFields.DashboardStaticFields.IsLicenseReportingOK[principal.SubDomainID] = LicenseLogic.IsAddinOK(LicenseSettingsEnum.reporting.ToString().ToLower(), principal.SubDomainID);
                if (!SelraNia.Server.Common.StaticFields.StaticFields.DashboardStaticFields.IsLicenseReportingOK[principal.SubDomainID])
                {
                    Log.Error("Reporting license is not valid for user " + principalID + "!!!");
                }
            }
            return SelraNia.Server.Common.StaticFields.StaticFields.DashboardStaticFields.IsLicenseReportingOK[principal.SubDomainID];
        }

        /// <summary>
        /// Checks if ManagersDashBoard is OK: licensed and enabled for user (by user domain)
        /// </summary>
        /// <param name="principalID">ActionLogic user</param>
        /// <returns>True if dashboard statistics is licensed and enabled for user</returns>
        public bool IsManagersDashBoard(long principalID)
        {
            PrincipalItem principal = GetPrincipal(principalID);
            if (principal.SubDomainID == -1)
            {
                principal.SubDomainID = LicenseLogic.License.SubDomainID;
            }

            bool retVal = false;
            bool isManagersDB = SettingsModal.Modal.GetServerSettings<bool>("ManagersDashBoard", false);
            // This uses the statistics license, not a separate managers license.
            retVal = isManagersDB && LicenseLogic.IsAddinOK(LicenseSettingsEnum.statistics.ToString().ToLower(), principal.SubDomainID);
            Log.Debug("isManagersDashBoard value is: " + isManagersDB.ToString());
            return retVal;
        }

        /// <summary>
        /// Checks if RuleEngine is licensed to the given user (by user domain)
        /// </summary>
        /// <param name="principalID">ActionLogic user</param>
        /// <returns>True if RuleEngine is licensed for user</returns>
        public bool IsLicenseRuleEngine(long principalID)
        {
            bool retVal = false;
            try
            {
                PrincipalItem principal = GetPrincipal(principalID);
                if (principal.SubDomainID == -1)
                {
                    principal.SubDomainID = LicenseLogic.License.SubDomainID;
                }
                // Uses the tasks license. Any failure, including the principal lookup, yields
                // false and is logged rather than thrown.
                retVal = LicenseLogic.IsAddinOK(LicenseSettingsEnum.tasks.ToString().ToLower(), principal.SubDomainID);
            }
            catch (Exception ex)
            {
                Log.Error("IsLicenseRuleEngine failed getting principal " + principalID, ex);
            }
            return retVal;
        }

        /// <summary>
        /// Retrieves GroupFieldID
        /// </summary>
        /// <returns>GroupFieldID</returns>
        public long GroupFieldID()
        {
            return SelraNia.Server.Logic.GridLogic.Modal.GroupFieldID();
        }

        public long DepartmentFieldID()
        {
            //DepartmentFieldID
            return SettingsModal.Modal.GetServerSettings<long>("DepartmentFieldID", 0);
        }

        public long NextFireTimeFieldID()
        {
            //NextFireTimeFieldID
            return SettingsModal.Modal.GetServerSettings<long>("NextFireTimeFieldID", 0);
        }

        public long RecurrenceFieldID()
        {
            //RecurrenceFieldID. Default is -1: utilize pre 9.1 release rules regarding the Recurrence fields used
            return SettingsModal.Modal.GetServerSettings<long>("RecurrenceFieldID", -1);
        }

        public long RecurrenceIntervalFieldID()
        {
            //RecurrenceIntervalFieldID. Default is -1: utilize pre 9.1 release rules regarding the Recurrence fields used
            return SettingsModal.Modal.GetServerSettings<long>("RecurrenceIntervalFieldID", -1);
        }

        public long RecurrenceDateFieldID()
        {
            //RecurrenceDateFieldID. Default is '-1'
            return SettingsModal.Modal.GetServerSettings<long>("RecurrenceDateFieldID", -1);
        }

        public long RecurrenceTimeFieldID()
        {
            //RecurrenceTimeFieldID. Default is '-1'
            return SettingsModal.Modal.GetServerSettings<long>("RecurrenceTimeFieldID", -1);
        }

        public List<SelraNia.Shared.Web.Common.Entities.GroupMember> GroupMembers()
        {
            //returns the Group Members
            return WebModal.Modal.GroupMembers();
        }

        /// <summary>
        /// The top displayed activities that will be shown in the user card
        /// </summary>
        /// <returns></returns>
        public int TopDisplayedActivities()
        {
            return SettingsModal.Modal.GetServerSettings("TopDisplayedActivities", 10);
        }
        #region URLS
        /// <summary>
        /// Both URLs are filled together, and only while Url is blank. An empty WebUrl still yields
        /// "/DashBoard/", which is not blank, so settings are read only once.
        /// </summary>
        public static void SetUrls()
        {
            if (string.IsNullOrWhiteSpace(SelraNia.Server.Common.StaticFields.StaticFields.DashboardStaticFields.Url))
            {
                string webUrlServer = SettingsModal.Modal.GetServerSettings("WebUrl", "");
                string webUrlCustom = SettingsModal.Modal.GetServerSettings("WebUrlCustom", "");
                string baseUrl = "DashBoard/";

                SelraNia.Server.Common.StaticFields.StaticFields.DashboardStaticFields.Url = CombineUrl(webUrlServer, baseUrl);
                SelraNia.Server.Common.StaticFields.StaticFields.DashboardStaticFields.UrlCustom = CombineUrl(webUrlCustom, baseUrl);
            }
        }

        public static string CombineUrl(string baseUrl, string relativeUrl)
        {
            if (baseUrl.EndsWith("/"))
            {
                baseUrl = baseUrl.TrimEnd(new char[] { '/' });
            }
            if (relativeUrl.StartsWith("/"))
            {
                relativeUrl = relativeUrl.TrimStart(new char[] { '/' });
            }
            string url = baseUrl + "/" + relativeUrl;
            if (!url.Contains(".") && !url.EndsWith("/"))
            {
                url += "/";
            }
            return url;
        }
        #endregion

        /// <summary>
        /// The auto refresh time defines how often the client will run the process that validate the last modified date for the current selected tab.
        /// Why to Auto refresh, because it's possible to user is opening the app in many browsers (in different tabs) and in case one tab has some changes
        /// it should update other tabs too.
        /// The default is 5 seconds, min is 1 second.
        /// </summary>
        /// <returns></returns>
        public int AutoRefreshTime()
        {
            int retVal = SettingsModal.Modal.GetServerSettings("AutoRefreshTime", 5);
            // Values below 1 are raised to 1; there is no upper bound.
            if (retVal < 1)
            {
                retVal = 1;
            }
            return retVal;
        }

        /// <summary>
        /// Returns the minimum number of characters to perform a user search
        /// </summary>
        /// <returns></returns>
        public int MinCharsUserSearch()
        {
            return SettingsModal.Modal.GetServerSettings("MinCharsUserSearch", 3);
        }

        /// <summary>
        /// Returns whether an item should fetch its from-user after being dispatched
        /// </summary>
        /// <returns></returns>
        public bool GetAllowChangeFromUser()
        {
            return SettingsModal.Modal.GetServerSettings("AllowChangeFromUser", false);
        }

        /// <summary>
        /// Returns the tracked templates for the Dispatcher Window
        /// </summary>
        /// <returns></returns>
        public List<long> DispatcherTrackedTemplates()
        {
            List<long> retVal = new List<long>();
            string templateIDs = SettingsModal.Modal.GetServerSettings("DispatcherTrackedTemplates", "");
            if (!string.IsNullOrEmpty(templateIDs))
            {
                // Entries are trimmed and non-numeric ones skipped. Duplicates and non-positive
                // numbers are kept, so "5, x,7,,5" gives [5, 7, 5].
                List<string> ids = templateIDs.Split(new string[] {","}, StringSplitOptions.RemoveEmptyEntries).ToList();
                foreach (string id in ids)
                {
                    long templateID;
                    if (long.TryParse(id.Trim(), out templateID))
                    {
                        retVal.Add(templateID);
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// This defines in minutes how long a user has to be inactive before being forcefully logged out.
        /// 0 means no auto logout.
        /// Clients will close the app without warning when the inactive period is over (they schedule a locally triggered function than will pop up the login window
        /// or bring the app to the front if its minimized)
        /// </summary>
        /// <returns></returns>
        public int AutoLogOutPeriod()
        {
            return SettingsModal.Modal.GetServerSettings("AutoLogOutPeriod", 0);
        }

        public bool IsADAuth()
        {
            return SelraNia.Server.Common.StaticFields.StaticFields.DashboardStaticFields.IsADAuth;
        }

        public bool IsLorvatec()
        {
            return SelraNia.Server.Common.StaticFields.StaticFields.DashboardStaticFields.IsLorvatec;
        }

        public bool IsAdfsAuth()
        {
            // True only for an anonymous request with a non-empty SamlDestination setting.
            return PrincipalInfo.IsAnonymous() && !string.IsNullOrEmpty(SettingsModal.Modal.GetServerSettings<string>("SamlDestination", string.Empty));
        }

        public bool EditExistingSubTypes()
        {
            return SettingsModal.Modal.GetServerSettings("EditExistingSubTypes", false);
        }

        public bool AllowNonTypeItems()
        {
            return SettingsModal.Modal.GetServerSettings("AllowNonTypeItems", false);
        }

        public bool AllowSplitItem()
        {
            return SettingsModal.Modal.GetServerSettings("AllowSplitItem", false);
        }

        public bool IsGroupMode()
        {
            return SettingsModal.Modal.GetServerSettings("GroupMode", false);
        }

        public bool UseDateTime()
        {
            return SettingsModal.Modal.GetServerSettings("UseDateTime", false);
        }

        /// <summary>
        /// Checks the Template props if a value is set, it will return it, if not will check
        /// if the main settings "UseDateTime" is set to true
        /// </summary>
        /// <param name="templateID"></param>
        /// <param name="templateWithFields"></param>
        /// <returns></returns>
        public bool UseDateTime(long templateID, TemplatesFields templateWithFields = null)
        {
            // The template's Duration overrides the global UseDateTime only when it is above 0.
            // Equal to DateTime gives true, any other positive value gives false. templateID <= 0
            // uses the global setting alone.
            bool retVal = DashboardModal.Modal.UseDateTime();

                if (templateID > 0)
                {
                    if (templateWithFields == null)
                    {
                        // Without a supplied list, all templates are loaded as principal 1 with
                        // the admin role, so the lookup is not limited by the current user.
                        PrincipalItem principal = new PrincipalItem() { PrincipalID = 1, Role = UserRoleEnum.ActionlogicAdmininistrator.ToString() };
                        templateWithFields = TemplateModal.Modal.GetTemplates(principal, 1, false);
                    }
                    Template template = null;
                    if (templateWithFields != null && templateWithFields.Templates != null)
                    {
                        template = templateWithFields.Templates.Find(t => t.TemplateID == templateID);
                    }
                    if (template == null)
                    {
                        // Falls back to a single-template fetch when the list lacks the ID or is
                        // empty.
                        template = TemplateModal.Modal.GetTemplate(-1, templateID, false);
                    }
                    if (template?.Duration > 0)
                    {
                        retVal = template.Duration == (int)EnumTemplateDuration.DateTime;
                    }
                }


            return retVal;
        }

        public bool UseDateTime(FullTemplate template)
        {
            // template must not be null. Same rule as the overload above, read from the full
            // template instead of a lookup.
            bool retVal = DashboardModal.Modal.UseDateTime();
                if (template.TemplateID > 0)
                {
                    if (template?.Duration > 0)
                    {
                        retVal = template.Duration == (int)EnumTemplateDuration.DateTime;
                    }
                }


            return retVal;
        }

        public bool DisplayEmptyStatusBars()
        {
            return SettingsModal.Modal.GetServerSettings("DisplayEmptyStatusBars", false);
        }

        public bool IsRefreshOnEdit(bool Refresh = false)
        {
            return SettingsModal.Modal.GetServerSettings("IsRefreshOnEdit", true);
        }

        public bool LimitTeamItemRecipientsToTeamMembers()
        {
            bool retVal = SettingsModal.Modal.GetServerSettings("LimitTeamItemsToMembers", false);
            return retVal;
        }

        private AttachmentPageOrientationEnum AttachmentPageOrientation()
        {
            // The stored integer is cast straight to the enum, default Portrait.
            AttachmentPageOrientationEnum retVal = (AttachmentPageOrientationEnum)(SettingsModal.Modal.GetServerSettings("DispatcherAttachmentPageOrientation", (int)AttachmentPageOrientationEnum.Portrait));
            return retVal;
        }

        public int GetSubjectMaxChars()
        {
            int retVal = SettingsModal.Modal.GetServerSettings("SubjectMaxChars", 250);
            return retVal;
        }


        public bool ObbedexIntegration()
        {
            bool retVal = SettingsModal.Modal.GetServerSettings("ObbedexIntegration", false);
            return retVal;
        }

        public string DispatcherTypeID()
        {
            string retVal = SettingsModal.Modal.GetServerSettings("DispatcherTypeID", "");
            return retVal;
        }

        public List<long> ExcludedTypes()
        {
            string exclusions = SettingsModal.Modal.GetServerSettings("ExcludedTypes", "");
            List<long> excluded = new List<long>();
            if (!string.IsNullOrEmpty(exclusions))
            {
                long val;
                string[] splitted = exclusions.Split(',');
                foreach (string i in splitted)
                {
                    // TryParse sets val to 0 on failure, so non-numbers fall to the val > 0 test.
                    // Only positive, first-seen values are kept, so "3, 0,abc,3,9" gives [3, 9].
                    val = -1;
                    long.TryParse(i.Trim(), out val);
                    if (val > 0 && !excluded.Contains(val))
                    {
                        excluded.Add(val);
                    }
                }
            }
            return excluded;
        }

        /// <summary>
        /// The hard code 12 is defined since the number of fields that can be displayed in the client is also a hard coded 12
        /// </summary>
        /// <returns></returns>
        public int GetViewMaxFields()
        {
            return SettingsModal.Modal.GetServerSettings("ViewMaxFileds", 12);
        }

        /// <summary>
        /// The number of items in the logged in user queue in the client
        /// </summary>
        /// <returns></returns>
        public int MaxItemsQueueSize()
        {
            return SettingsModal.Modal.GetServerSettings("MaxItemsQueueSize", 50);
        }

        /// <summary>
        /// In the client and the web (usually in the help window) there is a link to external help, use the external URL
        /// defined or use the standard locally web help (which in essense is an html help that runs in the browser)
        /// </summary>
        /// <returns></returns>
        public string HelpUrl()
        {
            return SettingsModal.Modal.GetServerSettings("HelpUrl", "");
        }

        private int GetDashboardMaxEntries()
        {
            Log.Debug("Entering GetDashboardMaxEntries");
            int retVal = SettingsModal.Modal.GetServerSettings("DashboardMaxEntries", 0);
            Log.Debug("Exiting GetDashboardMaxEntries, result is " + retVal.ToString());
            return retVal;
        }

        public int ExcelNumberOfNewLines()
        {
            return SettingsModal.Modal.GetServerSettings<int>("ExcelNumberOfNewLines", 5);
        }

        /// <summary>
        /// Given a json string of DisableOnValues objects it deserializes it and return the object
        /// </summary>
        /// <returns></returns>
        public List<DisableOnValues> GetDisableOnValues()
        {
            // Parsed once into a static list shared by all instances. The empty list is stored
            // before parsing, so a blank setting stays cached as empty.
            if(SelraNia.Server.Common.StaticFields.StaticFields.DashboardStaticFields.DisableOnValues == null)
            {
                SelraNia.Server.Common.StaticFields.StaticFields.DashboardStaticFields.DisableOnValues = new List<DisableOnValues>();
                string objJson = SettingsModal.Modal.GetServerSettings<string>("DisableOnValues", "[]");
                if (!string.IsNullOrWhiteSpace(objJson))
                {
                    SelraNia.Server.Common.StaticFields.StaticFields.DashboardStaticFields.DisableOnValues = JSONHelper.ToObject<List<DisableOnValues>>(objJson);
                }
            }
            return SelraNia.Server.Common.StaticFields.StaticFields.DashboardStaticFields.DisableOnValues;
        }

        /// <summary>
        /// Returns a list of IDNameItem object with the domains
        /// </summary>
        /// <returns></returns>
        private List<IDNameItem> GetLoginDomains()
        {
            List<IDNameItem> retVal = new List<IDNameItem>();
            // The static list is filled only while empty; after that, web.config is not read
            // again.
            if (SelraNia.Server.Common.StaticFields.StaticFields.DashboardStaticFields.DomainsForLogin.Count == 0)
            {
                FillDomainsForLoginList();
            }

            foreach (LoginDomainItem domain in SelraNia.Server.Common.StaticFields.StaticFields.DashboardStaticFields.DomainsForLogin)
            {
                retVal.Add(new IDNameItem() { ID = domain.ID, Name = domain.DisplayName });
            }
            return retVal;
        }

        /// <summary>
        /// fill the list with the data available in the web.config file
        /// </summary>
        private void FillDomainsForLoginList()
        {
            // Expects a Domains section in web.config; the loop below needs the section to be
            // present.
            DomainsConfigurationSection domainsConfigSection = (DomainsConfigurationSection)WebConfigurationManager.GetSection("Domains");
            foreach (DomainInstanceElement domainInstance in domainsConfigSection.Instances)
            {
                SelraNia.Server.Common.StaticFields.StaticFields.DashboardStaticFields.DomainsForLogin.Add(new LoginDomainItem() { ID = domainInstance.ID, DBName = domainInstance.DBName, DisplayName = domainInstance.DisplayName, DomainPath = domainInstance.DomainPath, IsActive = domainInstance.IsActive, IsDefault = domainInstance.IsDefault, Name = domainInstance.Name });
                // The comparer ranks a default domain after any other, so the default one ends up
                // last.
                SelraNia.Server.Common.StaticFields.StaticFields.DashboardStaticFields.DomainsForLogin.Sort((LoginDomainItem d1, LoginDomainItem d2) => { return d1.IsDefault ? 1 : d2.IsDefault ? -1 : 0; });
            }
        }
        #region Principal
        /// <summary>
        /// Given the logged in user, return the principal to the Actionlogic's server of the logged in user
        /// </summary>
        /// <returns></returns>
        public PrincipalItem GetPrincipal()
        {
            return GetPrincipal(false);
        }

        /// <summary>
        /// Given the given user, return the principal to the Actionlogic's server of the given user
        /// </summary>
        /// <param name="loginName">The actionlogic login name that the PrincipalItem should be retrieved for</param>
        /// <returns></returns>
        public PrincipalItem GetPrincipal(string loginName)
        {
            return GetPrincipal(loginName, false);
        }

        /// <summary>
        /// Given the currently logged in user, return the principal to the Actionlogic's server of the logged in user.
        /// If refresh is true will obtain it from the Actionlogic's server, and not the cached version from the client server.
        /// In case showViewDelegates is true will retrieve the PrincipalItem.ViewDelegates (those take time to be retrieved so by
        /// default it's set to false).
        /// </summary>
        /// <param name="refresh">Retrieve the PrincipalItem from the Actionlogic's server and not the cached version from the client server</param>
        /// <param name="showViewDelegates">Bring the PrincipalItem.ViewDelegates with it (this optiin touches the db a lot, so use with caution)</param>
        /// <returns></returns>
        public PrincipalItem GetPrincipal(bool refresh, bool showViewDelegates = false)
        {
            // ValidateUser supplies the login name of the current request; refresh and
            // showViewDelegates pass through unchanged.
            string username = PrincipalInfo.ValidateUser();
            return GetPrincipal(username, refresh, showViewDelegates);
        }
        #endregion
    }
}
