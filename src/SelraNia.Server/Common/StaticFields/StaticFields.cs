/*
 * Keeps one lazily created, process-wide set of shared server state in three groups: admin data
 * (roles and license lookups), server data (users, principals, settings and request-limit
 * tracking) and dashboard data (license checks, login attempts and config-driven flags). Callers
 * reach each group through a static accessor that builds the shared instance on first use, and the
 * group constructors read web.config app settings at that moment. Reset marks the server license
 * dirty, empties the global settings and the entity caches, and drops the instance so that the
 * next access builds all three groups afresh.
 */
using SelraNia.Common.Config;
using SelraNia.Server.License;
using SelraNia.Shared.Web.Common.Entities;
using System;
using System.Collections.Generic;
using System.Web.Configuration;
using DelegateItemCache = SelraNia.Shared.Web.Common.Entities.EntityBaseCache<SelraNia.Shared.Web.Common.Entities.DelegateItem>;


namespace SelraNia.Server.Common.StaticFields
{
    public class StaticFields
    {
        /// <summary>
        /// Null until the first access through Instance and again after Reset.
        /// </summary>
        static StaticFields instance;
        AdminStaticFieldsClass adminStaticFields;
        ServerStaticFieldsClass serverStaticFields;
        DashboardStaticFieldsClass dashboardStaticFields;

        /// <summary>
        /// Private, so new groups are created only through the Instance getter.
        /// </summary>
        private StaticFields() //constructor
        {
            adminStaticFields = new AdminStaticFieldsClass();
            serverStaticFields = new ServerStaticFieldsClass();
            dashboardStaticFields = new DashboardStaticFieldsClass();
        }
        /// <summary>
        /// The getter builds the instance on first access, so nothing is created or read from
        /// config until one of the static accessors is used.
        /// </summary>
        static StaticFields Instance
        {
            get
            {
                if (instance == null)
                    instance = new StaticFields();
                return instance;
            }
            set { instance = value; }
        }

        /// <summary>
        /// Each accessor goes through Instance, so after Reset it returns a new group, while
        /// references taken before Reset still point to the old objects.
        /// </summary>
        public static AdminStaticFieldsClass AdminStaticFields { get { return Instance.adminStaticFields; } }
        public static ServerStaticFieldsClass ServerStaticFields { get { return Instance.serverStaticFields; } }
        public static DashboardStaticFieldsClass DashboardStaticFields { get { return Instance.dashboardStaticFields; } }

        public class AdminStaticFieldsClass
        {
            public AdminStaticFieldsClass()
            {
                // The outer key is a long, and the inner dictionary uses the default comparer, so
                // its string keys are case-sensitive, unlike the other string-keyed dictionaries
                // here.
                RolesDic = new Dictionary<long, Dictionary<string, Shared.Web.Common.Entities.Admin.RoleLicense>>();
                // With OrdinalIgnoreCase, keys such as "Example.com" and "example.com" reach the
                // same entry, and adding both throws on the duplicate key.
                RolesParentDic = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                LicenseByIDDic = new Dictionary<long, Shared.Web.Common.Entities.Admin.LicenseItem>();
                LicenseByEmailDomainDic = new Dictionary<string, Shared.Web.Common.Entities.Admin.LicenseItem>(StringComparer.OrdinalIgnoreCase);
                LicenseByDomainNameDic = new Dictionary<string, Shared.Web.Common.Entities.Admin.LicenseItem>(StringComparer.OrdinalIgnoreCase);
                LoadExisting = true;
                License = null;
                SubDomainsAddins = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            }
            public string SupportEmail { get; set; }
            /// <summary>
            /// Settings, ExportAttachmentsOptions, Roles, SupportEmail and IsCascading are not set
            /// by the constructor and stay null until assigned.
            /// </summary>
            public List<ServerSetting>  Settings { get; set; }
            public SelraNia.Common.Entities.Objects.ExportAttachmentsOptions ExportAttachmentsOptions { get; set; }
            public List<IDNameItem>  Roles { get; set; }
            public Dictionary<long, Dictionary<string, Shared.Web.Common.Entities.Admin.RoleLicense>>  RolesDic { get; set; }
            public Dictionary<string, string>  RolesParentDic { get; set; }

            public Dictionary<long, Shared.Web.Common.Entities.Admin.LicenseItem>  LicenseByIDDic { get; set; }
            public Dictionary<string, Shared.Web.Common.Entities.Admin.LicenseItem>  LicenseByEmailDomainDic { get; set; }
            public Dictionary<string, Shared.Web.Common.Entities.Admin.LicenseItem>  LicenseByDomainNameDic { get; set; }

            public bool? IsCascading { get; set; }
            public bool LoadExisting { get; set; }
            public Shared.Web.Common.Entities.Admin.LicenseItem  License { get; set; }

            public Dictionary<string, List<string>>  SubDomainsAddins { get; set; }
        }

        public class ServerStaticFieldsClass
        {
            public ServerStaticFieldsClass()
            {
                UserDic = new Dictionary<long, Shared.Web.Common.Entities.User>();
                PrincipalDic = new Dictionary<long, Shared.Web.Common.Entities.PrincipalItem>();
                SettingsDic = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Uses the default comparer, so its string keys are case-sensitive, unlike
                // SettingsDic.
                RequestsLimitDic = new Dictionary<string, List<DateTime>>();
                // The AppSettings indexer returns null for a missing key, so a missing
                // RequestsLimit leaves the property null. The "[-1, -1]" fallback is used only
                // when reading the configuration throws.
                try
                {
                    this.RequestsLimit = WebConfigurationManager.AppSettings["RequestsLimit"];
                }
                catch (Exception)
                {
                    this.RequestsLimit = "[-1, -1]";
                }
            }

            public bool IsApplicationAdministrator { get; set; }

            public Dictionary<long, Shared.Web.Common.Entities.User> UserDic { get; set; }
            public Dictionary<long, Shared.Web.Common.Entities.PrincipalItem> PrincipalDic { get; set; }

            /// <summary>
            /// MaximumAttachmentSize, AddUpdatesToWebUsers and SQLTimeout are nullable and stay
            /// null until set, which lets callers tell "not loaded" apart from a real value.
            /// </summary>
            public long? MaximumAttachmentSize { get; set; }

            public String AttachmentsWhiteList { get; set; }
            public bool? AddUpdatesToWebUsers { get; set; }
            public Dictionary<string, string> SettingsDic { get; set; }
            public List<IDLong> StartDateFromDocParentList { get; set; }
            public List<IDLong> CreatorFromDocParentList { get; set; }
            public List<IDLong> CreatorForDocParentList { get; set; }
            public Dictionary<string, List<DateTime>> RequestsLimitDic { get; set; }
            public string RequestsLimit { get; set; }
            public Nullable<int> SQLTimeout { get; set; }
        }
        public class DashboardStaticFieldsClass
        {
            public DashboardStaticFieldsClass()
            {
                // The report list starts as null, not empty, while DisableOnValues and
                // JsExitPoints are left unset.
                this.CrossViewReports = null;
                this.IsLicenseDashboardOK = new Dictionary<long, bool>() ;
                this.IsLicenseExcelOK = new Dictionary<long, bool>();
                this.IsLicenseStatisticsOK = new Dictionary<long, bool>();
                this.IsLicenseReportingOK = new Dictionary<long, bool>();
                this.UserLoginAttemptsDic = new Dictionary<long, int>();
                this.DomainsForLogin = new List<LoginDomainItem>();
                // The value is lowercased before the comparison, so "True" or "TRUE" turns the
                // flag on. A missing key, "1" or "yes" gives false.
                try
                {
                    var isADAuth = WebConfigurationManager.AppSettings["ADAuth"];
                    this.IsADAuth = (isADAuth != null && isADAuth.ToLower() == "true");
                }
                catch (Exception)
                {
                    this.IsADAuth = false;
                }

                try
                {
                    // Same rule as ADAuth: only a case-insensitive "true" enables it, and a
                    // missing key or a config read failure gives false.
                    var logServerResponse = WebConfigurationManager.AppSettings["LogServerResponse"];
                    this.LogServerResponse = (logServerResponse != null && logServerResponse.ToLower() == "true");
                }
                catch (Exception)
                {
                    this.LogServerResponse = false;
                }
                try
                {
                    // Same parsing as the flags above, so a missing key leaves IsLorvatec false.
                    var isLorvatec = WebConfigurationManager.AppSettings["IsLorvatec"];
                    this.IsLorvatec = (isLorvatec != null && isLorvatec.ToLower() == "true");
                }
                catch (Exception)
                {
                    this.IsLorvatec = false;
                }
            }

            public string Url { get; set; }
            public string UrlCustom { get; set; }
            public Dictionary<long, bool> IsLicenseDashboardOK { get; set; }
            public Dictionary<long, bool> IsLicenseExcelOK { get; set; }
            public Dictionary<long, bool> IsLicenseStatisticsOK { get; set; }
            public Dictionary<long, bool> IsLicenseReportingOK { get; set; }
            public Dictionary<long, int> UserLoginAttemptsDic { get; set; }
            public bool DidArciveScriptRun { get; set; }

            public List<JsExitPointsType>  JsExitPoints { get; set; }
            public bool IsADAuth { get; set; }
            public bool IsLorvatec { get; set; }
            public bool LogServerResponse { get; set; }
            public List<LoginDomainItem> DomainsForLogin { get; set; }
            public List<DisableOnValues> DisableOnValues { get; set; }
            public List<Shared.Web.Common.Entities.Reports.CrossViewReport> CrossViewReports { get; set; }

        }
        /// <summary>
        /// Clears the shared state in order: it flags the server license for reload, empties the
        /// global server settings, clears the account caches and resets the delegate item cache,
        /// then drops the instance.
        /// </summary>
        public static void Reset()
        {
            // Sets the dirty flag rather than reloading here, so the license is refreshed by
            // ServerLicense when it next checks that flag.
            ServerLicense.Instance.IsDirty = true;
            GlobalSettings.ServerSettings.Clear();

            #region deleting caches
            SelraNia.Common.Entities.PrincipalCache.Wrapper.AccountCache.Clear();
            SelraNia.Common.Entities.DocCache.Wrapper.AccountCache.Clear();
            SelraNia.Common.Entities.ActivityCache.Wrapper.AccountCache.Clear();
            SelraNia.Common.Entities.AttachmentCache.Wrapper.AccountCache.Clear();
            SelraNia.Common.Entities.FolderCache.Wrapper.AccountCache.Clear();
            SelraNia.Common.Entities.TemplateCache.Wrapper.AccountCache.Clear();
            SelraNia.Common.Entities.FieldCache.Wrapper.AccountCache.Clear();
            SelraNia.Common.Entities.LookupValueCache.Wrapper.AccountCache.Clear();
            SelraNia.Common.Entities.SearchCache.Wrapper.AccountCache.Clear();
            SelraNia.Common.Entities.ReportCache.Wrapper.AccountCache.Clear();

            // DelegateItemCache is an alias for EntityBaseCache of DelegateItem, so this resets
            // that cache through its static Reset.
            DelegateItemCache.Reset();
            #endregion
            // Nulls the field instead of building a new instance, so the three group constructors,
            // and their web.config reads, run again only on the next accessor call.
            instance = null;

        }
    }



}
