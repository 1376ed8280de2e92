/*
 * Answers license questions from settings sections: whether a role may gain another user, which
 * modules are on, and whether the current or an email domain is allowed. The per-role checks
 * receive user counts and the Users section from their callers. The summary and module methods
 * read the current license through ServerLicense.Instance, and the cascading switch comes from
 * server settings. Instance methods go through one shared instance, while the domain and mode
 * checks are static.
 */
using System;
using System.Collections.Generic;
using SelraNia.Common.Config;
using SelraNia.Common.Types;
using SelraNia.Server.Data;
using System.Diagnostics;

namespace SelraNia.Server.License
{
	public class LicenseHelper
	{
		/// <summary>
		/// Settings that are always treated as enabled
		/// </summary>
		private const LicenseSettingsEnum AlwaysEnabledSettings = (LicenseSettingsEnum)8111;

		private LicenseHelper()
		{
		}

		#region singleton

		/// <summary>
		/// Created once when the type is initialized. The private constructor keeps any second
		/// instance from being made, so Instance always returns this object.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private static readonly LicenseHelper instance = new LicenseHelper();
	
		/// <summary>
		/// Get singleton instance
		/// </summary>
		[DebuggerNonUserCode]
		public static LicenseHelper Instance
		{
			get
			{
				return instance;
			}
		}

		#endregion

        /// <summary>
        /// Check if the user role definition license
        /// </summary>
        /// <param name="role">Existing role name</param>
        /// <param name="used">Actual users count by role</param>
        /// <param name="available">Users license definition</param>
        /// <returns>true if role can be definitely added</returns>
        public bool CheckRoleAvailabilityCascading(string role, Dictionary<string, long> used, SettingsSection available)
        {
            // Roles are visited in the dictionary's enumeration order. Deficits of roles visited
            // before the target are carried in totalLeftAvailability, and the target and every
            // later role add their spare seats until the total turns positive. Example: used {A:5,
            // B:3}, available {A:4, B:5}, role B. A is over by 1, so the total is -1. B adds
            // 5-3=2, the total becomes 1, and the method returns true.
            bool findRole = false;
            long totalLeftAvailability = 0;
            foreach (KeyValuePair<string, long> usedUnit in used)
            {
                string roleKey = usedUnit.Key;
                // External users are not part of the cascading pool.
                if (roleKey == "External") continue;

                long availableUnit = available.AsLong(roleKey);
                long requiredUnit = used[roleKey];

                if (!findRole)
                {
                    if (roleKey.Equals(role)){
                        findRole = true;
                    }
                    else
                    {
                        // && binds tighter than ||. So a role visited before the target adds its
                        // balance whenever it is over a non-unlimited (-1) limit, or once an
                        // earlier deficit exists.
                        if (availableUnit != -1 && requiredUnit > availableUnit || totalLeftAvailability < 0)
                        {
                            totalLeftAvailability += (availableUnit - requiredUnit);
                            continue;
                        }
                        if (totalLeftAvailability < 0 && (availableUnit + totalLeftAvailability - requiredUnit > 0))
                        {
                            totalLeftAvailability = 0;
                        }
                        continue;
                    }
                }

                // From the target role onward, each role's balance is added, and the method
                // returns true as soon as the running total is positive.
                totalLeftAvailability += (availableUnit - requiredUnit);
                if (totalLeftAvailability > 0) {
                    return true;
                }
            }

            // Also reached when the target role is never found. In that case only the deficits of
            // the roles visited decide the result.
            return totalLeftAvailability > 0;
        }


        /// <summary>
        /// Check the user role definition license
        /// </summary>
        /// <param name="role">Existing role name</param>
        /// <param name="usersCount">Actual users count by role</param>
        /// <param name="usersSection">Users license definition</param>
        /// <returns>true if role can be modified</returns>
        public bool CheckRoleAvailability(string role, Dictionary<string, long> usersCount, SettingsSection usersSection)
		{
            bool res = false;
            // Without cascading, only the role's own seats count. For example, 9 used against a
            // limit of 10 allows one more user, but 10 used does not. A role missing from
            // usersCount makes the Dictionary indexer throw KeyNotFoundException.
            if (usersCount[role] < Convert.ToInt64(usersSection[role]))
            {
                res = true;
            }

			return res;
		}

		/// <summary>
		/// Gets string with licenses usage info
		/// </summary>
		/// <returns>Licenses usage info string</returns>
		public string LicenseUsersDataSummary()
		{
			// Produces a header line, a blank line, then one "role - used/available" line per
			// counted role.
			Dictionary<string, long> usersUsed = GeneralCommands.GetUsersCount();
            SettingsSection usersSection = ServerLicense.Instance.License.LicenseCollection[LicenseEnumsHelper.SectionToString(LicenseSectionsEnum.Users)];
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			sb.AppendLine("Licenses (used/available):");
			sb.AppendLine();

			foreach (string key in usersUsed.Keys)
			{
				// Each available value is looked up with the role name lowercased, while the used
				// count keeps its original key.
				sb.AppendFormat("{0} - {1}/{2}\r\n", key, usersUsed[key], usersSection.AsLong(key.ToLower()));
			}

			return sb.ToString();
		}
		
		public LicenseSettingsEnum GetLicenseModules()
        {
            SettingsSection modules = ServerLicense.Instance.License.LicenseCollection[LicenseEnumsHelper.SectionToString(LicenseSectionsEnum.Modules)];
            // Starts from no flags and ORs in each of the six modules whose setting is true. A
            // missing setting counts as false.
            LicenseSettingsEnum userModule = 0;

            userModule |= modules.AsBool(LicenseSettingsEnum.IdeaModule.ToString(), false) ?  LicenseSettingsEnum.IdeaModule : 0;
            userModule |= modules.AsBool(LicenseSettingsEnum.DashboardModule.ToString(), false) ?  LicenseSettingsEnum.DashboardModule : 0;
            userModule |= modules.AsBool(LicenseSettingsEnum.RelationsModule.ToString(), false) ?  LicenseSettingsEnum.RelationsModule : 0;
            userModule |= modules.AsBool(LicenseSettingsEnum.CatalogModule.ToString(), false) ?  LicenseSettingsEnum.CatalogModule : 0;
            userModule |= modules.AsBool(LicenseSettingsEnum.DocLibModule.ToString(), false) ?  LicenseSettingsEnum.DocLibModule : 0;
            userModule |= modules.AsBool(LicenseSettingsEnum.ServicesModule.ToString(), false) ?  LicenseSettingsEnum.ServicesModule : 0;
            // The always-enabled bits are added whatever the license says.
            userModule |= AlwaysEnabledSettings;

            return userModule;
        }

        public bool IsModuleLicensed(LicenseSettingsEnum module)
        {
            bool isLicensed = false;
            // Returns true without reading the license only when module carries every bit of
            // AlwaysEnabledSettings. Any other module is looked up by its setting name and
            // defaults to false.
            if ((module & AlwaysEnabledSettings) == AlwaysEnabledSettings)
            {
                return true;
            }
            SettingsSection modules = ServerLicense.Instance.License.LicenseCollection[LicenseEnumsHelper.SectionToString(LicenseSectionsEnum.Modules)];

            isLicensed = modules.AsBool(LicenseEnumsHelper.SettingToString(module), false);

            return isLicensed;
        }
		public static bool IsCascadingLicense()
		{
			// Cascading counting is the default when the server settings do not say otherwise.
			bool rest = GlobalSettings.ServerSettings["SelraNia.Server.License"].AsBool("CascadingLicense", true);
			return rest;
		
		}

			public static bool CheckLicenseDomain(string[] domains)
		{
			// A null or empty list never matches. Otherwise the machine's user domain must equal
			// one entry, ignoring case.
			if(domains == null || domains.Length == 0)
			{
				return false;
			}

			foreach(string domain in domains)
			{
				if(String.Compare(Environment.UserDomainName, domain, true) == 0)
				{
					return true;
				}
			}

			return false;
		}

		public static bool CheckLicenseEmailDomain(string[] emailDomains, string userEmailDomain)
		{
			// Same rule as the domain check, applied to the domain part of a user's email: null or
			// empty lists reject, and matching ignores case.
			if (emailDomains == null || emailDomains.Length == 0)
			{
				return false;
			}

			foreach (string domain in emailDomains)
			{
				if (String.Compare(userEmailDomain, domain, true) == 0)
				{
					return true;
				}
			}

			return false;
		}
	}
}
