/*
 * Manages the product license that lives in shared static state. It reads the main and sub-domain
 * rows from the ABLicense table and parses each signed license text into a LicenseItem. It also
 * keeps per-group role seat counts (licensed, existing, available) in AdminStaticFields.RolesDic,
 * keyed by SubDomainID. The License property reloads under LockObject when the cache is empty or
 * older than ClearCacheTime hours, and recounts existing users first when LoadExisting is set.
 * Uploads (LoadAndSave) and deletions (DeleteLicense) check the current principal and domain,
 * write to the database, then patch the cached dictionaries instead of reloading. Seat methods
 * (AddRole, SubtractRole, SubtractAndAddRole) move counts between roles and, when cascading is on,
 * borrow from the parent-role chain built in LoadAllRoles.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using SelraNia.Common;
using SelraNia.Common.Logging;
using SelraNia.Common.Types;
using SelraNia.Server.License;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Enums;
using GlobalSettings = SelraNia.Common.Config.GlobalSettings;
using SelraNia.Shared.Web.Common.Entities.Admin;
using SelraNia.Shared.Web.Common.Helpers;
using static SelraNia.Server.Common.StaticFields.StaticFields;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using BusinessLogic = SelraNia.Server.Data.Dashboard.BusinessLogic;

namespace SelraNia.Server.AdminConsole
{
	/// <summary>
	/// All cached license data lives in AdminStaticFields, so every instance sees the same
	/// licenses; the lock objects and refresh timestamps are per instance.
	/// </summary>
	public class LicenseLogic : BaseModal
	{
		/// <summary>
		/// Set by Load while it runs so that a second call arriving in the meantime does not start
		/// another load; the finally block in Load clears it.
		/// </summary>
		private bool isLoading;
		/// <summary>
		/// Reads the "CascadingLicense" server setting once (default false) and keeps it in the
		/// nullable AdminStaticFields.IsCascading, so later reads skip the settings lookup.
		/// </summary>
		private bool IsCascading
		{
			get
			{
				if (AdminStaticFields.IsCascading == null)
				{
					AdminStaticFields.IsCascading = SettingsModal.Modal.GetServerSettings("CascadingLicense", false);
				}

				return AdminStaticFields.IsCascading.Value;
			}
		}

		/// <summary>
		/// The order matters: existing counts are refreshed before any Load so that ParseUsers
		/// computes available seats from current existing counts. ClearCacheTime is read lazily
		/// (default 24 hours). A license loaded at 08:00 with the default is reloaded on the first
		/// access after 08:00 the next day.
		/// </summary>
		public LicenseItem License
		{
			get
			{
				lock (LockObject)
				{
					if (AdminStaticFields.LoadExisting)
					{
						LoadExistingRolesCount();
					}

					if (AdminStaticFields.License == null)
					{
						Load();
					}
					if (ClearCacheTime < 0)
					{
						ClearCacheTime = SettingsModal.Modal.GetServerSettings("ClearCacheTime", 24);
					}
					if (DateTime.Now > LastLicenseRefresh.AddHours(ClearCacheTime))
					{
						Load();
					}

					return AdminStaticFields.License;
				}
			}
		}

		public bool IsValid
		{
			get
			{
				// False both when no license is cached and when parsing or the user-count check
				// left it invalid.
				return License != null && License.IsValid;
			}
		}

		/// <summary>
		/// Decides whether the current principal may upload or delete the given license, and the
		/// first matching branch wins. An Administrator may never touch the main license, and may
		/// touch a sub-domain license only if it has exactly one domain equal to the principal's
		/// SubDomains, ignoring case. An Admin may touch any sub-domain license with exactly one
		/// domain. With fewer than 5 users in total, any sub-domain license passes. Otherwise the
		/// license Domains must contain the server process's Windows domain, uppercased.
		/// </summary>
		public bool IsValidDomain(LicenseItem license)
		{
			PrincipalItem principal = BusinessLogic.PrincipalInfo.GetPrincipal(false, false);

			if (principal.Role == UserRoleEnum.Administrator.ToString() && !license.IsSubDomain)
			{
				Log.ServerLog.Debug("User is local admin and trying to update main license");
				return false;
			}

			if (principal.Role == UserRoleEnum.Administrator.ToString() && license.IsSubDomain)
			{
				bool res = license != null && license.Domains != null && license.Domains.Count == 1 && principal.SubDomains.ToUpper() == license.Domains[0].ToUpper();
				Log.ServerLog.Debug("User is local admin, trying to update sub domain license - sub domain's license equal to user license? : " +
									res);
				return res;
			}

			if (principal.Role == UserRoleEnum.Admin.ToString() && license.IsSubDomain)
			{
				bool res = license != null && license.Domains != null && license.Domains.Count == 1;
				Log.ServerLog.Debug("User is admin, trying to update sub domain license - returning true if license has a sub domain : " +
									res);
				return res;
			}

			// GetUsersCount sums ExistingCount over the main license roles only. With 4 users this
			// branch lets any sub-domain license through; with 5 it falls to the domain check.
			if (AdminModal.LicenseLogic.GetUsersCount() < 5 && license.IsSubDomain)
			{
				Log.ServerLog.Debug("Less then 5 users, update sub domain license - returning true: ");
				return true;
			}

			// Environment.UserDomainName is the domain of the account running the server process,
			// not of the web user. ParseCompany stores Domains uppercased, so the Contains check
			// below is effectively case-insensitive.
			string userDomain = Environment.UserDomainName.ToUpper();
			string licenseDomains = license != null && license.Domains != null ? string.Join(", ", license.Domains) : "";
			Log.ServerLog.Debug("User is admin, trying to update main license, user real domain: " + userDomain +
								", license domains: " + licenseDomains);
			return license != null && license.Domains != null && license.Domains.Contains(userDomain.ToUpper());
		}

		/// <summary>
		/// Exact format for the PERIOD section dates: four-digit year, two-digit month and day,
		/// joined by hyphens.
		/// </summary>
		string DateFormat = "yyyy-MM-dd";

		/// <summary>
		/// MinValue until the first Load. Load and SetNewLicenseInStaticFields reset it, and the
		/// License getter compares against it.
		/// </summary>
		DateTime LastLicenseRefresh = DateTime.MinValue;
		/// <summary>
		/// Last day an expiry check ran. It mirrors the LastPeriodAlertDate row in ABVariable so
		/// the alert fires at most once a day.
		/// </summary>
		DateTime PeriodAlertDate = DateTime.MinValue;
		/// <summary>
		/// -1 means the setting has not been read yet; the License getter fills it on first use.
		/// </summary>
		int ClearCacheTime = -1;

		/// <summary>
		/// Builds a new case-insensitive RolesParentDic on every construction; LoadAllRoles fills
		/// it when existing counts are recounted. The initial Load runs here, under the lock.
		/// </summary>
		public LicenseLogic()
		{
			lock (LockObject)
			{
				AdminStaticFields.RolesParentDic = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
				if (AdminStaticFields.LoadExisting)
				{
					LoadExistingRolesCount();
				}

				Load();
			}
		}

		/// <summary>
		/// LockObject serialises the License getter and LoadWithLock. LockPeriodAlert serialises
		/// NotifyExpiringLicense separately, so expiry checks never wait on a license load.
		/// </summary>
		object LockObject = new object();
		object LockPeriodAlert = new object();

		/// <summary>
		/// Entry point for callers that are not already inside the License getter's lock.
		/// </summary>
		public void LoadWithLock()
		{
			lock (LockObject)
			{
				Load();
			}
		}

		/// <summary>
		/// The main license is the first row with IsSubDomain = 0. Valid sub-domain licenses are
		/// attached to it, and then the lookup dictionaries are rebuilt. Exceptions are logged and
		/// swallowed, so a failure before the assignment below leaves the previously cached license
		/// in place.
		/// </summary>
		public void Load()
		{
			try
			{
				if (!isLoading)
				{
					isLoading = true;
					Log.ServerLog.Debug("Loading SelraNia license started");
					// Stamped before the work starts. A load that fails is therefore not retried
					// by the License getter until ClearCacheTime hours have passed, unless the
					// cached license is still null.
					LastLicenseRefresh = DateTime.Now;
					NPoco.Database db = GetDB(false);
					ABLicense abLicense = db.FirstOrDefault<ABLicense>("Select TOP 1 * from ABLicense WHERE IsSubDomain = 0", null);
					Log.ServerLog.Debug("Loading license completed XmlLicense: " + abLicense?.License);
					// ParseLicense returns an empty LicenseItem for a missing row. An invalid
					// license is still cached, and its IsValid = false makes AddRole and
					// SubtractRole refuse seat changes.
					LicenseItem license = ParseLicense(abLicense);
					if (license == null || !license.IsValid)
					{
						Log.GetLog().Error("Failed to Load license, is valid: " + (license == null ? "-1" : "False"));
					}

					Log.ServerLog.Debug("Loading SelraNia sub licenses");
					// A separate try, so that a failure reading sub licenses does not discard the
					// main license that was just parsed.
					try
					{
						List<LicenseItem> subLicenses = GetSubLicenses();
						Log.GetLog().Debug("Adding subLicenses to main license");
						license.SubLicenses = subLicenses;
					}
					catch (Exception ex)
					{
						Log.ServerLog.Error("Failed loading sub licesnes, procced without loading them!!!", ex);
						try
						{
							license.SubLicenses = new List<LicenseItem>();
						}
						catch (Exception exx)
						{
							Log.ServerLog.Error("Error initializing SubLicenses, keeping empty", exx);
						}
					}

					Log.GetLog().Debug("AdminStaticFields is null = " + (AdminStaticFields == null));
					Log.GetLog().Debug("setting license to AdminStaticFields");
					AdminStaticFields.License = license;
					Log.ServerLog.Debug("Loading SelraNia license dictionaries");
					LoadLicensesDics();
					Log.ServerLog.Debug("Loading SelraNia license finished");
				}
				else
				{
					// A caller that finds a load in progress waits two seconds and returns without
					// loading. It then reads whatever license AdminStaticFields holds by then.
					Log.ServerLog.Debug("Loading SelraNia is allready running! waiting");
					System.Threading.Thread.Sleep(2000);
				}
			}
			catch (Exception ex)
			{
				string error_message = "An error occured while loading AB Licence. please check that the license is valid or Restert IIS";
				Log.ServerLog.Error(error_message, ex);
			}
			finally
			{
				// Runs on every path, including the waiting branch and exceptions.
				isLoading = false;
			}
		}

		/// <summary>
		/// Rebuilds the three lookups from scratch. The main license is keyed by SubDomainID and
		/// DomainName. Each sub license is keyed by ID, by its first email domain and by its
		/// uppercased DomainName. Later entries overwrite earlier ones on duplicate keys. The email
		/// and name dictionaries ignore case.
		/// </summary>
		private void LoadLicensesDics()
		{
			AdminStaticFields.LicenseByIDDic = new Dictionary<long, LicenseItem>();
			AdminStaticFields.LicenseByEmailDomainDic = new Dictionary<string, LicenseItem>(StringComparer.OrdinalIgnoreCase);
			AdminStaticFields.LicenseByDomainNameDic = new Dictionary<string, LicenseItem>(StringComparer.OrdinalIgnoreCase);
			if (License != null)
			{
				AdminStaticFields.LicenseByIDDic[License.SubDomainID] = License;
				AdminStaticFields.LicenseByDomainNameDic[License.DomainName] = License;

				// If an exception occurs mid-loop, the dictionaries keep the entries added before
				// it, and only a warning is logged.
				try
				{
					foreach (LicenseItem sl in License.SubLicenses)
					{
						AdminStaticFields.LicenseByIDDic[sl.SubDomainID] = sl;
						if (sl.EmailDomains != null && sl.EmailDomains.Count > 0)
						{
							AdminStaticFields.LicenseByEmailDomainDic[sl.EmailDomains[0]] = sl;
						}

						if (!string.IsNullOrEmpty(sl.DomainName))
						{
							AdminStaticFields.LicenseByDomainNameDic[sl.DomainName.ToUpper()] = sl;
						}
					}
				}
				catch (Exception ex)
				{
					Log.ServerLog.Warn("Failed initializing Sub domains dictionary!", ex);
				}
			}
		}

		/// <summary>
		/// Returns only sub licenses that parsed as valid; invalid ones are logged and dropped. If
		/// the query itself fails, an empty list is returned rather than an exception.
		/// </summary>
		private List<LicenseItem> GetSubLicenses()
		{
			Log.GetLog().Debug("Entering GetSubLicenses");
			List<LicenseItem> res = new List<LicenseItem>();
			try
			{
				NPoco.Database db = GetDB(false);
				string script = "Select * from ABLicense WHERE IsSubDomain = 1";
				Log.GetLog().Debug("Running script: " + script);
				List<ABLicense> abLicenses = db.Fetch<ABLicense>(script, null);
				Log.GetLog().Debug("Got sub domain licenses from db, number of sub licesnes: " + abLicenses.Count);
				foreach (ABLicense abLicense in abLicenses)
				{
					LicenseItem li = ParseLicense(abLicense);
					if (li == null)
					{
						Log.GetLog().Error("Failed to Load sub license!!!");
					}
					else
					if (li.IsValid)
					{
						res.Add(li);
					}
					else
					{
						Log.GetLog().Error("Failed to Load sub license!!!, is valid: false");
					}
				}
			}
			catch (Exception ex)
			{
				string error_message = "An error occured while loading AB Licences for sub domains. please check that the license is valid or Restert IIS";
				Log.ServerLog.Error(error_message, ex);
			}

			Log.GetLog().Debug("Exiting GetSubLicenses, result ids: [" + string.Join(",", res.Select(sl => sl.SubDomainID)) + "]");
			return res;
		}

		/// <summary>
		/// Parses uploaded license text that has no database row yet. SubDomainID -1 makes
		/// ParseUsers record seat counts in RolesDic under group -1; for a new license, LoadAndSave
		/// moves that group to the real ID after saving. DomainName becomes the comma-joined
		/// Domains, so ["SALES","HR"] gives "SALES,HR".
		/// </summary>
		private LicenseItem Load(string xmlLicense)
		{
			LicenseItem license = new LicenseItem();

			license.SubDomainID = -1;
			license.DomainName = "";

			license = ParseLicenseXML(xmlLicense, license);

			if (license != null)
			{
				license.DomainName = license.Domains != null && license.Domains.Count > 0 ? string.Join(",", license.Domains) : "";
			}
			return license;
		}

		/// <summary>
		/// Returns "" on success or an error code from MigrateLicenseUsers. On success,
		/// MigrateLicenseUsers has already moved the seat counts in memory. This method then moves
		/// the users in the database, deletes the row, removes the license from every cache and
		/// records a CompanyDel feature usage with the migrated principal IDs.
		/// </summary>
		public string DeleteLicense(long licenseToDelete, long licenseToMigrateTo)
		{
			Log.GetLog().Debug("Entering DeleteLicense, licenseToDelete: " + licenseToDelete + ", licenseToMigrateTo: " + licenseToMigrateTo);
			string error = "";
			if (MigrateLicenseUsers(licenseToDelete, licenseToMigrateTo, ref error))
			{
				Log.GetLog().Debug("MigrateLicenseUsers returned true");
				NPoco.Database db = GetDB(false);

				var args = new { SubDomainToDelete = licenseToDelete, SubDomainToMigrate = licenseToMigrateTo };
				Log.GetLog().Debug("Updating ABUsers");
				// One batch: the SELECT runs before the UPDATE, so the fetched IDs are exactly the
				// principals being moved.
				var sql = @"SELECT PrincipalID FROM ABUsers WHERE SubDomainID = @SubDomainToDelete
UPDATE ABUsers SET SubDomainID = @SubDomainToMigrate WHERE SubDomainID = @SubDomainToDelete";
				List<long> migratedPrincipals = db.Fetch<long>(sql, args);
				Log.GetLog().Debug("Deleting license " + licenseToDelete + " from ABLicense");
				db.Delete<ABLicense>(licenseToDelete);
				Log.GetLog().Debug("Deleting license " + licenseToDelete + " from static fields");
				LicenseItem licenseTodelete = null;
				// The license was validated as an existing sub-domain license, so it is removed
				// from the main license's SubLicenses and from each lookup, including its RolesDic
				// group.
				if (AdminStaticFields.LicenseByIDDic.ContainsKey(licenseToDelete))
				{
					licenseTodelete = AdminStaticFields.LicenseByIDDic[licenseToDelete];
					License.SubLicenses.Remove(licenseTodelete);
					AdminStaticFields.LicenseByIDDic.Remove(licenseTodelete.SubDomainID);
					AdminStaticFields.LicenseByEmailDomainDic.Remove(licenseTodelete.EmailDomains[0]);
					AdminStaticFields.RolesDic.Remove(licenseTodelete.SubDomainID);
					AdminStaticFields.LicenseByDomainNameDic.Remove(licenseTodelete.DomainName.ToUpper());
				}

				Log.GetLog().Debug("Logging feature usage");
				var data = new { LicenseToDelete = licenseToDelete, LicenseToMigrateTo = licenseToMigrateTo, MigratedPrincipals = string.Join(",", migratedPrincipals) };
				Logic.FeatureLogic.Instance.LogFeatureUsage(FeatureCode.CompanyDel, licenseToDelete.ToString(), JSONHelper.ToJSON(data));
			}

			Log.GetLog().Debug("Exiting DeleteLicense, error: " + error);
			return error;
		}

		/// <summary>
		/// Every validation runs before any count is changed, so a false return leaves RolesDic
		/// untouched. The checks, in order: the license exists; it is a sub-domain license; the
		/// caller passes IsValidDomain; the target license and its role group exist; and every role
		/// fits.
		/// </summary>
		private bool MigrateLicenseUsers(long licenseIDToDelete, long licenseIDToMigrateTo, ref string error)
		{
			Log.GetLog().Debug("Entering MigrateLicenseUsers, licenseIDToDelete: " + licenseIDToDelete + ", licenseIDToMigrateTo: " + licenseIDToMigrateTo);
			LicenseItem licenseToDelete = null;
			Log.GetLog().Debug("Performing validations");
			//validate that the license to delete exists
			if (AdminStaticFields.LicenseByIDDic.ContainsKey(licenseIDToDelete))
			{
				Log.GetLog().Debug("License " + licenseIDToDelete + " exists");
				licenseToDelete = AdminStaticFields.LicenseByIDDic[licenseIDToDelete];
			}
			else
			{
				Log.GetLog().Debug("Exiting MigrateLicenseUsers, License " + licenseIDToDelete + " does not exist");
				error = "LicenseDoesntExist";
				return false;
			}

			//validate that it is not a main license
			if (!licenseToDelete.IsSubDomain)
			{
				Log.GetLog().Debug("Exiting MigrateLicenseUsers, License " + licenseIDToDelete + " is  main license");
				error = "CannotDeleteMainLicense";
				return false;
			}

			//validate it is called from correct domain
			if (!IsValidDomain(licenseToDelete))
			{
				error = "LicenseNotValidDomain";
				return false;
			}

			//validate that the license to migrate to exists
			if (!AdminStaticFields.LicenseByIDDic.ContainsKey(licenseIDToMigrateTo))
			{
				Log.GetLog().Debug("Exiting MigrateLicenseUsers, License " + licenseIDToMigrateTo + " does not exist");
				error = "LicenseDoesntExist";
				return false;
			}

			// The capacity check below reads the target's counts from RolesDic, so a license
			// without a role group cannot receive users.
			if (!AdminStaticFields.RolesDic.ContainsKey(licenseIDToMigrateTo))
			{
				Log.GetLog().Debug("Exiting MigrateLicenseUsers, License roles " + licenseIDToMigrateTo + " does not exist");
				error = "LicenseDoesntExist";
				return false;
			}

			//validate that migrated license can hold all roles
			foreach (RoleLicense role in licenseToDelete.Roles)
			{
				if (AdminStaticFields.RolesDic[licenseIDToMigrateTo].ContainsKey(role.Name))
				{
					if (AdminStaticFields.RolesDic[licenseIDToMigrateTo][role.Name].LicenseCount == -1 ||
						AdminStaticFields.RolesDic[licenseIDToMigrateTo][role.Name].AvailableCount >= role.ExistingCount)
					{
						continue;
					}
					else
					{
						Log.GetLog().Debug(string.Format("Exiting MigrateLicenseUsers, roles in license {0} ({1}) contain less than existing roles in {2} ({3})", licenseIDToMigrateTo.ToString(), AdminStaticFields.RolesDic[licenseIDToMigrateTo][role.Name].AvailableCount.ToString(), licenseIDToDelete.ToString(), role.ExistingCount.ToString()));
						error = "LicenseLessThenExisting";
						return false;
					}
				}
				else
				{
					Log.GetLog().Debug("Exiting MigrateLicenseUsers, License roles " + licenseIDToMigrateTo + " for role " + role.Name + " does not exist");
					error = "LicenseDoesntExist";
					return false;
				}
			}

			//perform migration
			Log.GetLog().Debug("Performing migration");
			// For each role the target's ExistingCount grows by the moved users, and
			// AvailableCount shrinks unless the role is unlimited. Target available 5 and existing
			// 2, moving 3, ends at available 2 and existing 5.
			foreach (RoleLicense role in licenseToDelete.Roles)
			{
				Log.GetLog().Debug("Migration of role " + role.Name);
				if (AdminStaticFields.RolesDic[licenseIDToMigrateTo][role.Name].LicenseCount != -1)
				{
					AdminStaticFields.RolesDic[licenseIDToMigrateTo][role.Name].AvailableCount -= role.ExistingCount;
				}
				AdminStaticFields.RolesDic[licenseIDToMigrateTo][role.Name].ExistingCount += role.ExistingCount;
				Log.GetLog().Debug("New role in license " + licenseIDToMigrateTo + ": {LicenseCount = " + AdminStaticFields.RolesDic[licenseIDToMigrateTo][role.Name].LicenseCount + ", AvailableCount = " + AdminStaticFields.RolesDic[licenseIDToMigrateTo][role.Name].AvailableCount + ", ExistingCount = " + AdminStaticFields.RolesDic[licenseIDToMigrateTo][role.Name].ExistingCount + "}");
			}

			Log.GetLog().Debug("Exiting MigrateLicenseUsers, return true");
			return true;
		}

		/// <summary>
		/// Returns "" or an error code; subDomainID stays -1 unless the license is stored.
		/// Validation order is: parse, validity (excess users report LicenseLessThenExisting),
		/// period, caller domain, then main-versus-sub name clashes. A passing license is compared
		/// with every stored valid license, written via the UploadLicense stored procedure, and
		/// patched into the caches. The feature usage is logged whether or not the upload
		/// succeeded.
		/// </summary>
		public string LoadAndSave(string xmlLicense, out long subDomainID)
		{
			string error = "";
			subDomainID = -1;

			LicenseItem newLicenseItem = Load(xmlLicense);

			if (error == "")
			{
				if (newLicenseItem == null || !newLicenseItem.IsValid)
				{
					error = "LicenseLessThenExisting";
				}
			}

			if (error == "" && !newLicenseItem.IsPeriodValid)
			{
				error = "LicensePeriodNotValid";
			}

			if (error == "" && !IsValidDomain(newLicenseItem))
			{
				error = "LicenseNotValidDomain";
			}

			// These clash checks assign error unconditionally, so they can replace an earlier
			// error code. They apply only when a cached license already has the same DomainName,
			// ignoring case.
			if (newLicenseItem != null && AdminStaticFields.LicenseByDomainNameDic.ContainsKey(newLicenseItem.DomainName))
			{
				LicenseItem existingLicense = AdminStaticFields.LicenseByDomainNameDic[newLicenseItem.DomainName];
				if (!existingLicense.IsSubDomain && newLicenseItem.IsSubDomain)
				{
					error = "LicenseMainSameDomainAsSubDomain";
				}

				if (existingLicense.IsSubDomain && !newLicenseItem.IsSubDomain)
				{
					error = "LicenseSubDomainSameAsMainDomain";
				}
			}

			if (string.IsNullOrEmpty(error))
			{
				NPoco.Database db = GetDB(false);
				// Every row is re-read and re-parsed so the email-domain check sees stored
				// licenses, not only the cached valid ones.
				List<ABLicense> abLicenses = db.Fetch<ABLicense>();
				List<LicenseItem> licenses = new List<LicenseItem>();
				foreach (ABLicense abLicense in abLicenses)
				{
					LicenseItem li = ParseLicense(abLicense);
					if (li == null || !li.IsValid)
					{
						Log.GetLog().Error("Failed to Load license, is valid: " + (li == null ? "-1" : "False"));
					}
					else
					{
						licenses.Add(li);
					}
				}

				ABLicense abIDLicenseOfExistingSubDomain = null;
				// A sub-domain upload overwrites the first row whose DomainName matches exactly,
				// with a case-sensitive comparison. It is rejected if a stored license shares any
				// email domain but has a different first domain. New "SALES" sharing an email
				// domain with stored "HR" fails; re-uploading "SALES" with the same email domain
				// passes.
				if (newLicenseItem.IsSubDomain)
				{
					List<ABLicense> exactNameSubDomains = abLicenses.Where(abl => abl.DomainName == newLicenseItem.DomainName).ToList();
					if (exactNameSubDomains.Count > 0)
					{
						abIDLicenseOfExistingSubDomain = exactNameSubDomains[0];
					}

					List<string> emailDomains = GetEmailDomainsFromLicense(xmlLicense);
					List<LicenseItem> relatedLicenses = licenses.Where(l => emailDomains.Any(e => l.EmailDomains.ConvertAll(d => d.ToUpper()).Contains(e.ToUpper()))).ToList();
					if (relatedLicenses.Count > 0 &&
						relatedLicenses[0].Domains[0].ToUpper() != newLicenseItem.DomainName.ToUpper())
					{
						error = "LicenseNotValidEmailDomainDuplicated";
					}
				}
				else
				{
					// A main-license upload overwrites the first stored main row instead of adding
					// a second one.
					List<ABLicense> mains = abLicenses.Where(l => !l.IsSubDomain).ToList();

					if (mains.Count > 0)
					{
						abIDLicenseOfExistingSubDomain = mains[0];
					}
				}

				if (string.IsNullOrEmpty(error))
				{
					if (newLicenseItem != null)
					{
						bool isNew = true;
						if (abIDLicenseOfExistingSubDomain != null)
						{
							subDomainID = abIDLicenseOfExistingSubDomain.SubDomainID;
							isNew = false;
						}

						// The procedure receives the existing row's ID, or -1 for a new row, and
						// returns the ID that is then used for caching.
						NPoco.Sql sql = SelraNia.Shared.Web.Common.Entities.TopSql.StoredProcedures.SelraNia.UploadLicense(xmlLicense, newLicenseItem.IsSubDomain, newLicenseItem.DomainName, subDomainID);
						subDomainID = db.ExecuteScalar<long>(sql);
						newLicenseItem.SubDomainID = subDomainID;
						// A new license's seat counts were parsed into the scratch group -1 (see
						// Load(string)), so that group is moved under the real ID.
						if (isNew)
						{
							AdminStaticFields.RolesDic[subDomainID] = AdminStaticFields.RolesDic[-1];
							AdminStaticFields.RolesDic.Remove(-1);
						}

						SetNewLicenseInStaticFields(newLicenseItem);
					}
				}
			}
			Logic.FeatureLogic.Instance.LogFeatureUsage(FeatureCode.UploadLicense, null, xmlLicense);
			return error;
		}

		/// <summary>
		/// Patches the caches in place of a full reload, and resets the refresh timestamp so the
		/// getter does not reload right away. A sub license replaces the ID entry or is appended to
		/// the main license. A main license becomes AdminStaticFields.License and inherits the
		/// current sub-license list.
		/// </summary>
		private void SetNewLicenseInStaticFields(LicenseItem licenseItem)
		{
			LastLicenseRefresh = DateTime.Now;
			if (licenseItem.IsSubDomain)
			{
				//existing sub domain
				if (AdminStaticFields.LicenseByIDDic.ContainsKey(licenseItem.SubDomainID))
				{
					AdminStaticFields.LicenseByIDDic[licenseItem.SubDomainID] = licenseItem;
				}
				else
				if (License != null)
				{
					License.SubLicenses.Add(licenseItem);
					AdminStaticFields.LicenseByIDDic[licenseItem.SubDomainID] = licenseItem;
				}

				if (licenseItem.EmailDomains != null && licenseItem.EmailDomains.Count > 0)
				{
					AdminStaticFields.LicenseByEmailDomainDic[licenseItem.EmailDomains[0]] = licenseItem;
				}

				if (!string.IsNullOrEmpty(licenseItem.DomainName))
				{
					AdminStaticFields.LicenseByDomainNameDic[licenseItem.DomainName.ToUpper()] = licenseItem;
				}
			}
			else
			{
				// The current sub licenses are captured first, because after the assignment the
				// License getter returns the new item.
				List<LicenseItem> subLicenses = new List<LicenseItem>();
				if (License != null)
				{
					subLicenses = License.SubLicenses;
				}

				AdminStaticFields.License = licenseItem;
				License.SubLicenses = subLicenses;
				AdminStaticFields.LicenseByIDDic[licenseItem.SubDomainID] = licenseItem;
			}
		}

		/// <summary>
		/// Reads the COMPANY email_domain value without checking the signature, uppercases it and
		/// splits on commas, dropping empty parts. "a.com,,b.com" gives ["A.COM","B.COM"]. A
		/// missing key gives an empty list.
		/// </summary>
		private List<string> GetEmailDomainsFromLicense(string xmlLicense)
		{
			List<string> res = new List<string>();
			SelraNia.Server.License.License lic = new SelraNia.Server.License.License(xmlLicense);

			SettingsSection sectionCompany = lic.LicenseCollection["COMPANY"];
			string key = "email_domain";
			if (sectionCompany.ContainsKey(key))
			{
				res = sectionCompany[key].ToUpper().Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries).ToList();
			}

			return res;
		}

		/// <summary>
		/// Gives every license row a role group, if it lacks one, with fresh RoleLicense objects
		/// for roles whose ID is positive or -2; groups that already exist keep their counts. It
		/// then chains the positive-ID roles in UserRoles order, each mapped to the one before it.
		/// Positive roles A, B, C give B→A and C→B, and A has no parent.
		/// </summary>
		private void LoadAllRoles()
		{
			lock (AdminStaticFields.RolesDic)
			{
				NPoco.Database db = GetDB(false);
				List<long> allLicenceIds = db.Fetch<long>("SELECT SubDomainID FROM ABLicense");

				foreach (long subDomainID in allLicenceIds)
				{
					// A new list is built per ID so that groups never share RoleLicense objects
					// and their counts stay independent.
					List<RoleLicense> roles = AdminModal.UsersLogic.UserRoles.FindAll(i => i.ID > 0 || i.ID == -2).ConvertAll(i => new RoleLicense(i));
					if (!AdminStaticFields.RolesDic.ContainsKey(subDomainID))
					{
						AdminStaticFields.RolesDic[subDomainID] = roles.ToDictionary(i => i.Name, StringComparer.OrdinalIgnoreCase);
					}
				}

				Log.ServerLog.Debug("Loading license - cascading license");
				string parentRole = string.Empty;
				List<RoleLicense> cascadingRoles = AdminModal.UsersLogic.UserRoles.FindAll(i => i.ID > 0 || i.ID == -2).ConvertAll(i => new RoleLicense(i));
				cascadingRoles.ForEach(i =>
				{
					if (i.ID > 0)
					{
						if (!string.IsNullOrWhiteSpace(parentRole))
						{
							AdminStaticFields.RolesParentDic[i.Name] = parentRole;
						}
						parentRole = i.Name;
					}
				});
			}
		}

		/// <summary>
		/// Adds the counts from V_ExistingRolesCount, plus an 'External' row from
		/// V_ExistingExternalCount, onto the ExistingCount of the matching role groups. Rows with
		/// no group count toward the main license's ID, and names that match no role are ignored.
		/// Clearing LoadExisting means this runs again only when that flag is set again.
		/// </summary>
		private void LoadExistingRolesCount()
		{
			Log.ServerLog.Debug("Entering LoadExistingRolesCount");
			LoadAllRoles();

			string script = @"
		SELECT
            SubDomainID AS [Group]
			,Name
			,Value
		FROM dbo.V_ExistingRolesCount
		UNION ALL
		SELECT 
            SubDomainID AS [Group]
			,'External' AS Name
			,Value
		FROM V_ExistingExternalCount
			";
			NPoco.Database db = GetDB(false);
			List<NameLongValueWithGroup> existingValues = db.Fetch<NameLongValueWithGroup>(script);
			long mainLicenenseID = db.SingleOrDefault<long>("SELECT TOP (1) SubDomainID FROM ABLicense WHERE IsSubDomain = 0");
			existingValues.ForEach(i =>
			{
				long group = i.Group.HasValue ? i.Group.Value : mainLicenenseID;
				if (AdminStaticFields.RolesDic.ContainsKey(group))
				{
					string roleName = i.Name.ToLower();
					if (AdminStaticFields.RolesDic[group].ContainsKey(roleName))
					{
						AdminStaticFields.RolesDic[group][roleName].ExistingCount += i.Value;
						Log.ServerLog.Debug("LoadExistingRolesCount - ExistingCount - i.Group: " + i.Group + ", role " + i.Name + ", value: " + i.Value + ", count: " + AdminStaticFields.RolesDic[group][roleName].ExistingCount);
					}
				}
			});

			AdminStaticFields.LoadExisting = false;
			Log.ServerLog.Debug("Exiting LoadExistingRolesCount");
		}

		/// <summary>
		/// Returns the DomainName of every sub-domain row, straight from the table, bypassing the
		/// caches.
		/// </summary>
		private List<string> GetExistingSubDomainNames()
		{
			Log.GetLog().Debug("Entering GetExistingSubDomainNames");
			NPoco.Database db = GetDB(false);
			Log.GetLog().Debug("Retrieving sub domain licenses");
			var res = db.Fetch<string>("SELECT DomainName FROM ABLicense WHERE IsSubDomain = 1");
			Log.GetLog().Debug("Exiting GetExistingSubDomainNames, subDomains: " + string.Join(", ", res));
			return res;
		}

		/// <summary>
		/// Returns dictionary of List of domains which lists all existing addins per subdomain
		/// </summary>
		public Dictionary<string, List<string>> SubDomainsAddins
		{
			// Built once from ABLicenseSubDomainsAddins and cached until SaveSubDomainsAddins
			// clears it. Every sub domain gets a key, even if none of its add-ins pass IsAddinOK.
			// That check uses the main license, because no subDomainID is passed.
			get
			{
				if (AdminStaticFields.SubDomainsAddins == null)
				{
					const string query = @"
					SELECT * FROM ABLicenseSubDomainsAddins
					";
					NPoco.Database db = GetDB(false);
					List<ABLicenseSubDomainsAddin> abs = db.Fetch<ABLicenseSubDomainsAddin>(query);
					Dictionary<string, List<string>> dic = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
					abs.ForEach(i =>
				{
					if (!dic.ContainsKey(i.SubDomain))
					{
						dic[i.SubDomain] = new List<string>();
					}

					if (IsAddinOK(i.Addin))
					{
						dic[i.SubDomain].Add(i.Addin);
					}
				});
					AdminStaticFields.SubDomainsAddins = dic;
				}
				return AdminStaticFields.SubDomainsAddins;
			}
		}

		/// <summary>
		/// Keeps only add-ins that the main license lists by name. A sub domain whose filtered list
		/// is as long as the main license's add-in list writes no rows. With 3 licensed add-ins,
		/// selecting all 3 stores nothing, while selecting 2 stores 2 rows.
		/// </summary>
		public void SaveSubDomainsAddins(Dictionary<string, List<string>> dic)
		{
			List<ABLicenseSubDomainsAddin> addinsToAdd = new List<ABLicenseSubDomainsAddin>();
			dic.Keys.ToList().ForEach(subDomain =>
			{
				List<ABLicenseSubDomainsAddin> newOnes = dic[subDomain].ConvertAll(addin => new ABLicenseSubDomainsAddin() { SubDomain = subDomain, Addin = addin });
				newOnes = newOnes.FindAll(i => License.Addins.Exists(a => a.Name == i.Addin));
				if (newOnes.Count != License.Addins.Count)
				{
					addinsToAdd.AddRange(newOnes);
				}
			});
			NPoco.Database db = GetDB(false);
			// Delete and inserts go out as one batch, so the table is replaced wholesale; rows for
			// sub domains missing from dic are dropped.
			string sqlDel = @"DELETE FROM ABLicenseSubDomainsAddins
";
			List<object> sqlArgs = new List<object>();
			if (addinsToAdd != null)
			{
				foreach (ABLicenseSubDomainsAddin ad in addinsToAdd)
				{
					// Each row takes two consecutive parameter indexes, so the second row uses @2
					// and @3, matching the order the values are added to sqlArgs.
					sqlDel += string.Format("INSERT INTO ABLicenseSubDomainsAddins (SubDomain, Addin) VALUES (@{0}, @{1}){2}", sqlArgs.Count, sqlArgs.Count + 1, Environment.NewLine);
					sqlArgs.Add(ad.SubDomain);
					sqlArgs.Add(ad.Addin);
				}
			}
			db.Execute(sqlDel, sqlArgs.ToArray());
			// Cleared so that the next read of SubDomainsAddins reloads from the table.
			AdminStaticFields.SubDomainsAddins = null;
		}

		/// <summary>
		/// The ID and name are copied before parsing because ParseUsers uses SubDomainID to pick
		/// the RolesDic group. A null row yields an empty item.
		/// </summary>
		private LicenseItem ParseLicense(ABLicense abLicense)
		{
			Log.ServerLog.Debug("Entering ParseLicense, abLicense ID: " + abLicense?.SubDomainID);
			LicenseItem license = new LicenseItem();
			if (abLicense != null)
			{
				license.SubDomainID = abLicense.SubDomainID;
				license.DomainName = abLicense.DomainName;
				license = ParseLicenseXML(abLicense.License, license);
			}

			Log.ServerLog.Debug("Exiting ParseLicense");
			return license;
		}

		/// <summary>
		/// Roles are always filled. Only a license that passes IsVerified is parsed further, and
		/// company, add-ins and users are read only when the period is valid. IsValid is set only
		/// here from the user check, so an unverified or expired license keeps its default.
		/// </summary>
		private LicenseItem ParseLicenseXML(string licenseXML, LicenseItem licenseItem)
		{
			Log.ServerLog.Debug("Loading license - loading all roles ");
			ParseRoles(ref licenseItem);
			Log.ServerLog.Debug("Loading license - validating license ");
			if (!string.IsNullOrWhiteSpace(licenseXML))
			{
				SelraNia.Server.License.License license = new SelraNia.Server.License.License(licenseXML);
				if (license.IsVerified())
				{
					Log.ServerLog.Debug("license verified");
					ParseIsSubDomain(license, ref licenseItem);
					ParsePeriod(license, ref licenseItem);
					if (licenseItem.IsPeriodValid)
					{
						ParseCompany(license, ref licenseItem);
						ParseAddins(license, ref licenseItem);
						Dictionary<string, string> parentRoleDic = null;
						bool isUsersValid = ParseUsers(license, ref licenseItem, ref parentRoleDic);

						licenseItem.IsValid = isUsersValid;
					}
				}
			}

			return licenseItem;
		}

		// Loads user counts from the license and returns whether they are valid
		private bool ParseUsers(SelraNia.Server.License.License license, ref LicenseItem licenseItem, ref Dictionary<string, string> parentRoleDic)
		{
			Log.ServerLog.Debug("Entering ParseUsers");
			bool isUsersValid = true;
			SettingsSection sectionUsers = license.LicenseCollection["USERS"];

			// Parse roles and users

			long group = licenseItem.SubDomainID;

			if (!AdminStaticFields.RolesDic.ContainsKey(group))
			{
				List<RoleLicense> roles = AdminModal.UsersLogic.UserRoles.FindAll(i => i.ID > 0 || i.ID == -2).ConvertAll(i => new RoleLicense(i));
				AdminStaticFields.RolesDic[group] = roles.ToDictionary(i => i.Name, StringComparer.OrdinalIgnoreCase);
			}

			// A snapshot of the group's entries, rebuilt into the group when the user check fails.
			List<KeyValuePair<string, RoleLicense>> previousState = AdminStaticFields.RolesDic[group].ToList().ConvertAll(r => r); //copy the list of roles
			foreach (IDNameItem role in AdminModal.UsersLogic.UserRoles)
			{
				string name = role.Name;
				long licenseCount = 0;
				if (sectionUsers.ContainsKey(name))
				{
					long.TryParse(sectionUsers[name].ToString(), out licenseCount);
				}

				if (AdminStaticFields.RolesDic[group].ContainsKey(name))
				{
					AdminStaticFields.RolesDic[group][name].LicenseCount = licenseCount;

					if (AdminStaticFields.RolesDic[group][name].LicenseCount != -1)
					{
						long availableCount = AdminStaticFields.RolesDic[group][name].LicenseCount - AdminStaticFields.RolesDic[group][name].ExistingCount;
						AdminStaticFields.RolesDic[group][name].AvailableCount = ClampMin(availableCount, 0);

						if (availableCount < 0)
						{
							if (IsCascading)
							{
								Log.ServerLog.Debug("ParseUsers - IsCascading: " + IsCascading);
								availableCount *= -1;
								SubtractParentRole(group, name, availableCount);
							}
							else
							{
								isUsersValid = false;
								Log.GetLog().DebugFormat("ParseUsers - role name is: {0} - licenseCount is: {1}, existingCount is: {2}, availableCount is: {3}", name, AdminStaticFields.RolesDic[group][name].LicenseCount, AdminStaticFields.RolesDic[group][name].ExistingCount, availableCount);
								Log.GetLog().Error("The license is invalid due to excess users - role name: " + name);
							}
						}
					}
				}
			}

			if (!isUsersValid)
			{
				AdminStaticFields.RolesDic[group] = previousState.ConvertAll(r => r.Value).ToDictionary(r => r.Name);
			}
			// Copies the group's counts onto the item's own Roles list (built in ParseRoles), so
			// the LicenseItem reports the same numbers as RolesDic.
			foreach (RoleLicense role in licenseItem.Roles)
			{
				string name = role.Name;
				if (AdminStaticFields.RolesDic.ContainsKey(group) && AdminStaticFields.RolesDic[group].ContainsKey(name))
				{
					role.AvailableCount = AdminStaticFields.RolesDic[group][name].AvailableCount;
					role.ExistingCount = AdminStaticFields.RolesDic[group][name].ExistingCount;
					role.LicenseCount = AdminStaticFields.RolesDic[group][name].LicenseCount;
				}
			}

			Log.ServerLog.Debug("Exiting ParseUsers res is: " + isUsersValid);
			return isUsersValid;
		}

		/// <summary>
		/// Every ADDINS key becomes a name/value pair kept as text. IsAddinOK compares the value
		/// with "true", ignoring case, and GetSolutionsCountLicense parses "solutions_count" as a
		/// number.
		/// </summary>
		private void ParseAddins(SelraNia.Server.License.License license, ref LicenseItem licenseItem)
		{
			licenseItem.Addins.Clear();
			SettingsSection sectionAddins = license.LicenseCollection["ADDINS"];

			foreach (object setting in sectionAddins.Keys)
			{
				licenseItem.Addins.Add(new NameValue(setting.ToString(), sectionAddins[setting.ToString()].ToString()));
			}
		}

		/// <summary>
		/// Both lists are uppercased and split on commas with empty parts dropped; a missing key
		/// leaves that list as it was.
		/// </summary>
		private void ParseCompany(SelraNia.Server.License.License license, ref LicenseItem licenseItem)
		{
			SettingsSection sectionCompany = license.LicenseCollection["COMPANY"];
			string key = "email_domain";
			if (sectionCompany.ContainsKey(key))
			{
				licenseItem.EmailDomains = sectionCompany[key].Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries).Select(e => e.ToUpper()).ToList();
			}

			key = "domain";
			if (sectionCompany.ContainsKey(key))
			{
				licenseItem.Domains = sectionCompany[key].Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries).Select(e => e.ToUpper()).ToList();
			}
		}

		/// <summary>
		/// Dates must match DateFormat exactly; an unparsable or missing value leaves ValidFrom or
		/// ValidTill unchanged.
		/// </summary>
		private void ParsePeriod(SelraNia.Server.License.License license, ref LicenseItem licenseItem)
		{
			SettingsSection sectionPeriod = license.LicenseCollection["PERIOD"];
			DateTime validFrom;
			if (DateTime.TryParseExact(sectionPeriod["Valid_from"], DateFormat, null, DateTimeStyles.None, out validFrom))
			{
				licenseItem.ValidFrom = validFrom;
			}

			DateTime validTill;
			if (DateTime.TryParseExact(sectionPeriod["Valid_till"], DateFormat, null, DateTimeStyles.None, out validTill))
			{
				licenseItem.ValidTill = validTill;
			}
		}

		/// <summary>
		/// Only the exact text "True" (case-sensitive) marks a sub domain; any other value sets
		/// false, and a missing key leaves the default.
		/// </summary>
		private void ParseIsSubDomain(SelraNia.Server.License.License license, ref LicenseItem licenseItem)
		{
			SettingsSection sectionCompany = license.LicenseCollection["COMPANY"];
			string key = "is_sub_domain";
			if (sectionCompany.ContainsKey(key))
			{
				licenseItem.IsSubDomain = sectionCompany[key] == "True" ? true : false;
			}
		}

		/// <summary>
		/// Uses the same role filter (positive IDs and -2) as the RolesDic groups, so ParseUsers
		/// can match roles by name.
		/// </summary>
		private void ParseRoles(ref LicenseItem license)
		{
			license.Roles = AdminModal.UsersLogic.UserRoles.FindAll(i => i.ID > 0 || i.ID == -2).ConvertAll(i => new RoleLicense(i));
		}


		public long GetUsersCount()
		{
			long res = 0;
			License.Roles.ForEach(i =>
			{
				res += i.ExistingCount;
			});
			return res;
		}

		/// <summary>
		/// Moves one user from the old role and group to the new one. The old seat is released
		/// first so it can be reused, then the new seat is taken. If that fails, the old seat is
		/// taken back. The same role and group returns true with no change.
		/// </summary>
		public bool SubtractAndAddRole(string newRole, string oldRole, long newSubDomainID, long oldSubDomainID)
		{
			if (newRole == oldRole && newSubDomainID == oldSubDomainID)
			{
				return true;
			}

			AddRole(oldRole, oldSubDomainID);

			bool res = SubtractRole(newRole, newSubDomainID);

			if (!res)
			{
				// Revert
				SubtractRole(oldRole, oldSubDomainID);
			}
			return res;
		}

		/// <summary>
		/// Takes one seat. Anonymous and None always succeed and are never counted. Otherwise the
		/// main license must be valid and the group and role must exist. The seat comes from the
		/// role if it is unlimited or has a free seat, or else, with cascading, one seat is
		/// borrowed from the parent chain. Role free 0 and parent free 2 ends with parent free 1
		/// and role existing +1.
		/// </summary>
		public bool SubtractRole(string role, long subDomainID)
		{
			bool success = false;

			if (role == UserRoleEnum.Anonymous.ToString() || role == UserRoleEnum.None.ToString())
			{
				success = true;
			}
			else
			if (License.IsValid && AdminStaticFields.RolesDic.ContainsKey(subDomainID) && AdminStaticFields.RolesDic[subDomainID].ContainsKey(role))
			{
				if ((AdminStaticFields.RolesDic[subDomainID][role].LicenseCount == -1) || (AdminStaticFields.RolesDic[subDomainID][role].AvailableCount > 0))
				{
					success = true;
					AdminStaticFields.RolesDic[subDomainID][role].AvailableCount--;
				}
				else if (IsCascading)
				{
					success = SubtractParentRole(role, subDomainID, 1);
				}
				if (success)
				{
					AdminStaticFields.RolesDic[subDomainID][role].ExistingCount++;
				}
			}

			return success;
		}

		/// <summary>
		/// Returns one seat. If the role is unlimited, under its license count, or has no parent,
		/// its AvailableCount rises and ExistingCount drops by one without going below 0; isParent
		/// skips that drop. A full role with a parent returns the seat to the parent chain when
		/// cascading is on, since that is where it was borrowed from.
		/// </summary>
		public bool AddRole(string role, long subDomainID, bool isParent = false)
		{
			bool success = false;

			if (role == UserRoleEnum.Anonymous.ToString() ||
				role == UserRoleEnum.None.ToString())
			{
				success = true;
			}
			else
			if (License.IsValid && AdminStaticFields.RolesDic.ContainsKey(subDomainID) && AdminStaticFields.RolesDic[subDomainID].ContainsKey(role))
			{
				if (AdminStaticFields.RolesDic[subDomainID][role].LicenseCount == -1 || (AdminStaticFields.RolesDic[subDomainID][role].ExistingCount < AdminStaticFields.RolesDic[subDomainID][role].LicenseCount || !AdminStaticFields.RolesParentDic.ContainsKey(role)))
				{
					success = true;
					AdminStaticFields.RolesDic[subDomainID][role].AvailableCount++;
					if (!isParent && AdminStaticFields.RolesDic[subDomainID][role].ExistingCount > 0)
					{
						AdminStaticFields.RolesDic[subDomainID][role].ExistingCount--;
					}
				}
				else if (IsCascading && AdminStaticFields.RolesParentDic.ContainsKey(role))
				{
					string parentRole = AdminStaticFields.RolesParentDic[role];
					success = AddRole(parentRole, subDomainID);
					if (success && !isParent && AdminStaticFields.RolesDic[subDomainID][role].ExistingCount > 0)
					{
						AdminStaticFields.RolesDic[subDomainID][role].ExistingCount--;
					}
				}
			}

			return success;
		}

		/// <summary>
		/// Used by ParseUsers. It takes count seats from the parent's AvailableCount, floored at 0,
		/// and asks the next ancestor for the remainder. Needing 3 with parent free 1 leaves the
		/// parent at 0 and requests 2 from the grandparent. It returns false when the chain ends
		/// before the need is covered.
		/// </summary>
		private bool SubtractParentRole(long group, string role, long count)
		{
			bool success = false;
			if (AdminStaticFields.RolesParentDic.ContainsKey(role))
			{
				string parentRole = AdminStaticFields.RolesParentDic[role];
				if (AdminStaticFields.RolesDic.ContainsKey(group))
				{
					if (AdminStaticFields.RolesDic[group].ContainsKey(parentRole))
					{
						long parentCount = AdminStaticFields.RolesDic[group][parentRole].AvailableCount - count;
						AdminStaticFields.RolesDic[group][parentRole].AvailableCount = ClampMin(parentCount, 0);
						if (parentCount < 0)
						{
							parentCount *= -1;
							success = SubtractParentRole(group, parentRole, parentCount);
						}
						else
						{
							success = true;
						}
					}
				}
			}

			return success;
		}

		/// <summary>
		/// Same walk for SubtractRole, told apart by parameter order; it indexes RolesDic directly,
		/// without the containment checks of the overload above.
		/// </summary>
		private bool SubtractParentRole(string role, long subDomainID, long count)
		{
			bool success = false;
			if (AdminStaticFields.RolesParentDic.ContainsKey(role))
			{
				string parentRole = AdminStaticFields.RolesParentDic[role];
				long parentCount = AdminStaticFields.RolesDic[subDomainID][parentRole].AvailableCount - count;
				AdminStaticFields.RolesDic[subDomainID][parentRole].AvailableCount = ClampMin(parentCount, 0);
				if (parentCount < 0)
				{
					parentCount *= -1;
					success = SubtractParentRole(parentRole, subDomainID, parentCount);
				}
				else
				{
					success = true;
				}
			}

			return success;
		}

		/// <summary>
		/// Uses the license with the given ID, or the main License when no such ID is cached. It is
		/// true only when an add-in with exactly this name has the value "true", ignoring case.
		/// </summary>
		public bool IsAddinOK(string addin, long subDomainID = -1)
		{
			LicenseItem license = null;
			if (AdminStaticFields.LicenseByIDDic.ContainsKey(subDomainID))
			{
				license = AdminStaticFields.LicenseByIDDic[subDomainID];
			}
			else
			{
				license = License;
			}

			bool res = false;
			if (license != null)
			{
				res = license.Addins.Exists(i => i != null && i.Name == addin && i.Value.ToLower() == "true");
			}

			return res;
		}

		/// <summary>
		/// A licensed count of -1 means unlimited. A positive count needs at least one free slot: 5
		/// licensed with 4 active is true, with 5 active is false. A count of 0 or any other value,
		/// or a missing or invalid license, returns false.
		/// </summary>
		public bool HasAddSolutionsLicense()
		{
			if (License == null || !License.IsValid)
			{
				Log.GetLog().Debug("HasAddSolutionsLicense - License is :" + ((License == null) ? "null" : "inValid"));
			}
			else
			{
				int solutionsLicense = GetSolutionsCountLicense();
				int existingSolutions = CountExistingSolutions();
				Log.GetLog().DebugFormat("HasAddSolutionsLicense - solutionsLicense: {0}, existingSolutions: {1}", solutionsLicense, existingSolutions);

				if (solutionsLicense == -1)
				{
					return true;
				}

				if (solutionsLicense > 0)
				{
					return (solutionsLicense - existingSolutions) >= 1;
				}
			}

			return false;
		}

		/// <summary>
		/// Counts only active solutions; a query failure is logged and counts as 0.
		/// </summary>
		public int CountExistingSolutions()
		{
			int res = 0;
			try
			{
				NPoco.Database db = GetDB(false);
				res = db.ExecuteScalar<int>("SELECT COUNT(*) FROM ABSolutions WHERE Active = 1");
			}
			catch (Exception ex)
			{
				Log.GetLog().Error("CountExistingSolutions failed!", ex);
			}

			Log.GetLog().DebugFormat("CountExistingSolutions: {0} ", res);
			return res;
		}

		/// <summary>
		/// A missing or non-numeric solutions_count gives 0, which HasAddSolutionsLicense treats as
		/// no room.
		/// </summary>
		public int GetSolutionsCountLicense()
		{
			NameValue solLicense = License.Addins.Find(a => a.Name == "solutions_count");
			int res;
			if (solLicense != null && Int32.TryParse(solLicense.Value, out res))
			{
				Log.GetLog().DebugFormat("GetSolutionsCountLicense - parse: {0}", res);
				return res;
			}
			Log.GetLog().Debug("GetSolutionsCountLicense: 0");
			return 0;
		}

		/// <summary>
		/// Only admins can qualify. A principal with SubDomainID -1 is checked against the main
		/// license ID, and any error yields false.
		/// </summary>
		public bool IsLicenseExternalForms(long principalID)
		{
			bool res = false;
			try
			{
				PrincipalItem princ = DashboardModal.Modal.GetPrincipal(principalID, false, false);
				if (princ.IsAdmin)
				{
					if (princ.SubDomainID == -1)
					{
						princ.SubDomainID = AdminModal.LicenseLogic.License.SubDomainID;
					}
					res = AdminModal.LicenseLogic.IsAddinOK(LicenseSettingsEnum.external_forms.ToString().ToLower(), princ.SubDomainID);
				}
			}
			catch (Exception ex)
			{
				Log.GetLog().Error("IsLicenseExternalForms failed getting. principal " + principalID, ex);
			}
			return res;
		}

		/// <summary>
		/// Runs at most once a day, even across restarts. The in-memory date is checked first, then
		/// the stored LastPeriodAlertDate. Today is saved before checking, so a failure later in
		/// the block does not repeat today. The largest value in PeriodExpireAlertDaysBefore is the
		/// window: "30,7" alerts whenever ValidTill is within 30 days.
		/// </summary>
		public void NotifyExpiringLicense()
		{
			Log.GetLog().Debug("Entering NotifyExpiringLicense");
			lock (LockPeriodAlert)
			{
				try
				{
					DateTime validFrom = License.ValidFrom;
					DateTime validTo = License.ValidTill;

					// The database is consulted only when the in-memory date is not today, which
					// avoids a query on every call.
					if (PeriodAlertDate != DateTime.Today)
					{
						NPoco.Database db = GetDB(false);

						List<ABVariable> alertDateValue = db.FetchWhere<ABVariable>(v => v.Name == "LastPeriodAlertDate");
						if (alertDateValue.Count > 0)
						{
							string alertDateStr = alertDateValue[0].Value;
							DateTime alertDate;
							if (DateTime.TryParseExact(alertDateStr, Shared.Web.Common.Helpers.JSONHelper.JSONDateNoT, null, DateTimeStyles.None, out alertDate))
							{
								PeriodAlertDate = alertDate;
							}
						}
					}

					if (DateTime.Today != PeriodAlertDate)
					{
						PeriodAlertDate = DateTime.Today;
						NPoco.Database db = GetDB(false);

						ABVariable v = new ABVariable() { Name = "LastPeriodAlertDate", Value = PeriodAlertDate.ToString(Shared.Web.Common.Helpers.JSONHelper.JSONDateNoT) };
						db.Save(v);

						string daysArray = SettingsModal.Modal.GetServerSettings("PeriodExpireAlertDaysBefore", "");

						// An empty or non-numeric setting makes int.Parse or Max throw. The catch
						// only logs it, and since today is already saved, no retry happens today.
						IEnumerable<int> daysToAlert = daysArray.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries).Select(x => int.Parse(x));
						int minDayPrior = daysToAlert.Max();

						if (DateTime.Today.AddDays(minDayPrior) >= validTo)
						{
							string text = ServerLicense.FormatLicensePeriodAlertMessage(validFrom, validTo, false);
							AlertLicenseExpiration(text);
						}
					}
				}
				catch (Exception ex)
				{
					Log.GetLog().Error("Error in NotifyExpiringLicense", ex);
				}
			}
			Log.GetLog().Debug("Exiting NotifyExpiringLicense");
		}

		/// <summary>
		/// The file version is appended, then SendSystemAlert is called twice with the two
		/// addresses swapped. The first call runs only when the helpdesk address is set to
		/// something other than the placeholder. The second runs only when a support address is
		/// set, and its text also carries the license DomainName.
		/// </summary>
		private void AlertLicenseExpiration(string text)
		{
			Log.GetLog().Debug("Entering AlertLicenseExpiration");
			string supportMail = SettingsModal.Modal.GetServerSettings("SupportServiceEmailAddress", "");
			string replyToEmail = SettingsModal.Modal.GetServerSettings("CompanyHelpdeskEmailAddress", "dont@reply.me");
			string subject = "SelraNia License Exipration";

			try
			{
				System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
				FileVersionInfo info = FileVersionInfo.GetVersionInfo(assembly.Location);
				text += "\r\nVersion: " + info.FileVersion;
			}
			catch (Exception ex)
			{
				Log.GetLog().Error("Error getting version", ex);
			}

			if (!string.IsNullOrEmpty(replyToEmail) && !replyToEmail.Equals("dont@reply.me"))
			{
				GlobalSettings.Logic.AdminLogic.SendSystemAlert(supportMail, replyToEmail, subject, text);
			}
			text += "\r\nDomain: " + License.DomainName;
			if (!string.IsNullOrEmpty(supportMail))
			{
				GlobalSettings.Logic.AdminLogic.SendSystemAlert(replyToEmail, supportMail, subject, text);
			}
		}

		/// <summary>
		/// Floors value at min: ClampMin(-3, 0) is 0 and ClampMin(4, 0) is 4. It keeps
		/// AvailableCount from going negative.
		/// </summary>
		private static long ClampMin(long value, long min)
		{
			if (value >= min)
			{
				return value;
			}
			else
			{
				return min;
			}
		}

		/// <summary>
		/// Caps value at max: ClampMax(9, 5) is 5 and ClampMax(2, 5) is 2.
		/// </summary>
		private static long ClampMax(long value, long max)
		{
			if (value <= max)
			{
				return value;
			}
			else
			{
				return max;
			}
		}
	}
}
