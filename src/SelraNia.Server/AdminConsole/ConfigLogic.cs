/*
 * Builds the admin console's configuration snapshot for a given principal from license state,
 * dashboard modules and labels, user roles and sub-domains, and server settings with fallback
 * defaults. Get assembles the object, and GetJSON serializes that same object. getADDataColumns
 * supplies column names parsed from one settings string. GetVersion separately reports the
 * executing assembly's version and file version.
 */
using SelraNia.Common.Logging;
using SelraNia.Server.Calculations;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Server.Logic;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Admin;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Helpers;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace SelraNia.Server.AdminConsole
{
	public class ConfigLogic : BaseModal
	{
		public AdminConfig Get(PrincipalItem principal)
        {
            // Each settings read passes a default that applies when the setting is absent: role
            // User, client type Web as its integer value, and true for both AllowNonTypeItems and
            // MonitorUserActivity.
            AdminConfig config = new AdminConfig
            {
                IsLicenseValid = AdminModal.LicenseLogic.IsValid,
                Principal = principal,
                Modules = DashboardModal.Modal.GetSupportedModulesTypes(principal),

                Roles = AdminModal.UsersLogic.UserRoles,
                DefaultRole = SettingsModal.Modal.GetServerSettings("DefaultRole", UserRoleEnum.User.ToString()),
                DefaultClientType = SettingsModal.Modal.GetServerSettings("DefaultClientType", (int)SelraNia.Common.Types.ClientType.Web),
                SubDomains = AdminModal.UsersLogic.GetSubDomains(true),
                Labels = DashboardModal.Modal.GetLabels(),
                AllowNonTypeItems = SettingsModal.Modal.GetServerSettings(nameof(AdminConfig.AllowNonTypeItems), true),
                IsLicenseExternalForms = AdminModal.LicenseLogic.IsLicenseExternalForms(principal.PrincipalID),
                MonitorUserActivity = SettingsModal.Modal.GetServerSettings(nameof(AdminConfig.MonitorUserActivity), true),
                ADDataColumns = getADDataColumns()
            };
            return config;
		}
        public string GetJSON(PrincipalItem principal)
        {
            var config = Get(principal);
            // A fresh config is built through Get on every call and then serialized with
            // JSONHelper.ToJSONReadOnly, with its flag set to true.
            return JSONHelper.ToJSONReadOnly(config, true);
        }
        public string GetVersion()
        {
            string version = "";
            try
            {
                var assembly = Assembly.GetExecutingAssembly();
                var fileVersionInfo = FileVersionInfo.GetVersionInfo(assembly.Location);
                var v = assembly.GetName().Version;
                version = "Assembly Version: " + v.ToString() + ", File Version: " + fileVersionInfo.FileVersion;
            }
            catch (Exception ex)
            {
                // Any exception while reading either version yields this placeholder string and is
                // logged instead of propagating to the caller.
                version = "Assembly Version: ----";
                Log.GetLog().Error("GetVersion failed ", ex);
            }
            return version;
        }
        public List<string> getADDataColumns()
        {
            List<string> AdDataColumns = new List<string>();

            // The setting is a semicolon-separated list of name:value entries, and only the text
            // before the first colon of each entry is returned. For example,
            // "dept:department;title" yields ["dept"], because "title" has no colon. An empty
            // setting returns an empty list.
            var myADcolumns = SettingsModal.Modal.GetServerSettings("UserPropertiesField", "");
            if (myADcolumns != "")
            {
                var arrStr = myADcolumns.Split(';');
                arrStr.ToList().ForEach(p => {
                    if (p.Contains(':'))
                        AdDataColumns.Add(p.Substring(0,p.IndexOf(':')));
                });
            }
            return AdDataColumns;           
        }
    }
}
