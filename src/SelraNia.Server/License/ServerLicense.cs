/*
 * Keeps one lazily built ServerLicense that loads the license XML and its sub-domains, verifies
 * the signature and caches the result for ClearCacheTime hours. The static checks (period, machine
 * domain, email domain and user limits) all verify the license through Instance first, then read
 * sections of its LicenseCollection. Alert thresholds and the two alert addresses live in static
 * fields filled by each new instance's constructor. Period and user alerts are sent at most once
 * per day, tracked by the last alert dates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SelraNia.Common.Config;
using SelraNia.Common.Logging;
using SelraNia.Common.Types;
using SelraNia.Server.Data;
using SelraNia.Server.Data.Dashboard;
using static SelraNia.Server.Data.Dashboard.SettingsModal;
using SelraNia.Shared.Resources.Messages;
using fastJSON;

namespace SelraNia.Server.License
{
	public class ServerLicense
	{
        /// <summary>
        /// DateTime.MinValue means not loaded yet, which makes the first cache-expiry check always
        /// true.
        /// </summary>
        private DateTime lastLicenseRefresh = DateTime.MinValue;
        private static int[] periodExpireAlertDaysBefore;
        private static double usersLimitAlertPercentBefore;
        private static DateTime usersAlertDate;
        private static DateTime periodAlertDate;
        private static string supportServiceEmail;
        private static string companyHelpdeskEmail;


		#region Private Fields

        private static ServerLicense serverLicense;
        
        private bool isDirty;
		
        private License license;

        private List<string> subDomains;
        private bool siteLicense;
        /// <summary>
        /// -1 marks ClearCacheTime as not read yet. It is read once per instance, on the first
        /// License access.
        /// </summary>
        private int clearCacheTime = -1;
        #endregion
        
        private ServerLicense()
		{
            // A comma-separated day list such as "7,30" becomes a sorted int array. Int32.Parse
            // throws FormatException on any entry that is not a number, including an empty one
            // like the middle of "7,,30".
            string[] arr = Modal.GetServerSettings("PeriodExpireAlertDaysBefore", "0").Split(new char[] { ','});
            periodExpireAlertDaysBefore = Array.ConvertAll<string, int>(arr, new Converter<string, int>(StringToInt));
            Array.Sort(periodExpireAlertDaysBefore);
            
            usersLimitAlertPercentBefore = Modal.GetServerSettings<double>("UsersLimitAlertPercentBefore", 0);
            // Values outside 0..100 disable the alert (0). Values above 1 are read as percents, so
            // 20 becomes 0.2, while a value such as 0.2 is already a fraction.
            if (usersLimitAlertPercentBefore < 0 || usersLimitAlertPercentBefore > 100)
            {
                usersLimitAlertPercentBefore = 0;
            }
            if (usersLimitAlertPercentBefore > 1) 
            {
                usersLimitAlertPercentBefore /= 100;
            }

            supportServiceEmail = Modal.GetServerSettings("SupportServiceEmailAddress", "dont@reply.me");
            companyHelpdeskEmail = Modal.GetServerSettings("CompanyHelpdeskEmailAddress", "dont@reply.me");
        }

        /// <summary>
        /// Gets singleton instance of ServerLicense
        /// </summary>
        public static ServerLicense Instance
        {
            get
            {
                // A null or dirty instance is replaced by a new one. The new one rereads settings
                // and the license, and its constructor overwrites the shared alert fields.
                if (serverLicense == null || serverLicense.isDirty)
                {
                    serverLicense = new ServerLicense();
                    serverLicense.LoadLicense();
                }
                return serverLicense;
            }
        }

        public License License
        {
            get
            {
                // Reloads when dirty or when a previous load left license null. LoadLicense throws
                // if verification fails.
                if (isDirty || license == null)
                {
                    LoadLicense();
                }
                if (clearCacheTime < 0)
				{
                    clearCacheTime = Modal.GetServerSettings<int>("ClearCacheTime", 24);
				}
                // With the default of 24 hours, a license loaded at 09:00 is reloaded on the first
                // access after 09:00 the next day.
                if (DateTime.Now > lastLicenseRefresh.AddHours(clearCacheTime))
                {
                    LoadLicense(); 
                }
                return license;
            }
        }

        public bool IsDirty
        {
            get
            {
                return isDirty;
            }
            set
            {
                isDirty = value;
            }
        }

        public bool SiteLicense
        {
            get { return this.siteLicense; }
        }

               /// <summary>
               /// Verification failures are rethrown or returned, depending on throwIfExpired. A
               /// null return means the license is valid today.
               /// </summary>
               public static Exception CheckLicensePeriod(bool throwIfExpired = true)
        {
            try
            {
                VerifyLicense();
            }
            catch (Exception ex)
            {
                if (throwIfExpired)
                {
                    throw;
                }

                return ex;
            }

            SettingsSection section = Instance.License.LicenseCollection[LicenseSectionsEnum.Period.ToString()];
            // The defaults are inverted (from = MaxValue, till = MinValue), so a missing date
            // always puts today outside the period and counts as expired.
            DateTime from = section.AsDate(LicenseSettingsEnum.LicenseFrom.ToString(), DateTime.MaxValue);
            DateTime till = section.AsDate(LicenseSettingsEnum.LicenseTill.ToString(), DateTime.MinValue);

            if (DateTime.Today < from || DateTime.Today > till)
            {
                LogicException ex = new LogicException(FormatLicensePeriodAlertMessage(from, till, true), ServerErrorCodes.LicenseExpired);
                if (throwIfExpired)
                {
                    throw ex;
                }

                return ex;
            }

            // The warning is checked at most once per day, and that is the first call that gets
            // past the expiry check.
            if (DateTime.Today != ServerLicense.periodAlertDate)
            {
                ServerLicense.periodAlertDate = DateTime.Today;
                for (int i = 0; i < periodExpireAlertDaysBefore.Length; i++)
                {
                    // Only an exact match warns. With days {7,30}, an alert goes out when the
                    // license ends exactly 7 or 30 days from today, and the loop stops at the
                    // first match.
                    if (DateTime.Today.AddDays(periodExpireAlertDaysBefore[i]) == till)
                    {
                        string msg = FormatLicensePeriodAlertMessage(from, till, false);
                        AlertLicenseExpiration(msg, msg);
                        break;
                    }
                }
            }

            return null;
        }

        public static Exception CheckLicenseDomain(bool throwIfInvalid = true)
        {
            try
            {
                VerifyLicense();
            }
            catch (Exception ex)
            {
                if (throwIfInvalid)
                {
                    throw;
                }

                return ex;
            }

			SettingsSection section = Instance.License.LicenseCollection[LicenseSectionsEnum.General.ToString()];
            string domainString = section.AsString(LicenseSettingsEnum.Domain.ToString(), null);
			// Allowed domains are the comma-separated Domain setting plus the sub-domains loaded
			// with the license. The machine's user domain must match one of them.
			List<string> domains = domainString == null ? new List<string>() : domainString.Split(new char[] { ',' }).ToList();
            if (Instance.subDomains != null)
            {
                domains.AddRange(Instance.subDomains);
            }
            if (!LicenseHelper.CheckLicenseDomain(domains.ToArray()))
			{
                LogicException ex = new LogicException(String.Format(Errors.LicenseDomainMismatch, Environment.UserDomainName), ServerErrorCodes.LicenseDomainMismatch);
                if (throwIfInvalid)
                {
                    throw ex;
                }

                return ex;
			}

            return null;
		}

        public static bool CheckLicenseEmailDomain(string email)
        {
            bool success = false;

            try
            {
                VerifyLicense();
            }
            catch (Exception ex)
            {
                Log.DistributionLog.Error("CheckLicenseEmailDomain VerifyLicense: ", ex);
                success = false;
            }

            SettingsSection section = Instance.License.LicenseCollection[LicenseSectionsEnum.General.ToString()];
            string domainString = section.AsString(LicenseSettingsEnum.EmailSendWhiteList.ToString(), null);
             string[] domains = domainString == null ? null : domainString.Split(new char[] { ',' }).ToArray();

             // The domain is taken only when the address holds exactly one '@'. Otherwise it stays
             // empty and the method returns false, unless the whitelist is "*".
             string[] splitted = email.Split(new string[] { "@" }, StringSplitOptions.None);

             string domain = "";
             if (splitted.Length == 2)
             {
                 domain = splitted[1];
             }

			 // A whitelist of exactly "*" accepts any address.
			 if (domainString == "*") return true;

             if (!String.IsNullOrEmpty(domain))
             {
                 if (!LicenseHelper.CheckLicenseEmailDomain(domains, domain))
                 {
                    // A rejected domain is only logged here. The caller gets false rather than an
                    // exception.
                    LogicException ex = new LogicException(String.Format(Errors.LicenseDomainMismatch, Environment.UserDomainName), ServerErrorCodes.LicenseDomainMismatch);
                    Log.DistributionLog.Error("CheckLicenseEmailDomain VerifyLicense: ", ex);
                 }
                 else
                 {
                     success = true;
                 }
             }
             return success;
        }

        /// <summary>
        /// Used as the Converter for parsing the alert day list in the constructor.
        /// </summary>
        private int StringToInt(string value) 
        {
            return Int32.Parse(value);
        }

        private void LoadLicense()
        {
            // The refresh time is set first, so the cache-expiry check in the License getter does
            // not start another reload while AreUsersLimited reads through it.
            lastLicenseRefresh = DateTime.Now;
            string licenseXml = GeneralCommands.GetLicense();
            // Bad XML makes the License constructor throw LogicException before any verification.
            license = new License(licenseXml);
            
            subDomains = GeneralCommands.GetSubDomains();
            if (license.IsVerified())
            {
				// The license counts as a site license when no user type after the first has a
				// limit.
				this.siteLicense = !AreUsersLimited();
            }
            else
            {
                // An unverified license is dropped, so the next License access tries to load it
                // again.
                license = null;
                ThrowLicenseNotValid();
            }
        }

        private bool AreUsersLimited()
        {
            SettingsSection section = this.License.LicenseCollection[LicenseSectionsEnum.Users.ToString()];
			string[] settings = Enum.GetNames(typeof(UserTypesEnum));
            
            // Index 0, the first name in UserTypesEnum's value order, is skipped. Any other type
            // with a value other than -1 (missing also reads as -1) counts as limited.
            for (int i = 1; i < settings.Length; i++)
            {
                if (section.AsLong(settings[i], -1) != -1)
                {
                    return true;
                }
            }

			return false;
        }

        public static void CheckUsersLimit(string roleName)
        {
            CheckUsersLimit(roleName, false);
        }

        public static void CheckUsersLimit(string roleName, bool ignoreIfEqual)
        {
            Dictionary<string, long> usersCount = GeneralCommands.GetUsersCount();
            if (ignoreIfEqual) 
            {
                // Counts one user fewer for the role. A role absent from the counts throws
                // KeyNotFoundException.
                usersCount[roleName]--;
            }
            SettingsSection  usersSection = Instance.License.LicenseCollection[LicenseSectionsEnum.Users.ToString()];
            VerifyLicense();

			// A role missing from the Users section gets a limit of 0. A limit of -1 skips the
			// hard-limit check.
			long limit = usersSection.ContainsKey(roleName) ? usersSection.AsLong(roleName) : 0;

			if (limit != -1 && IsUsersLimitReached(roleName, usersCount, usersSection))
            {
                ThrowUsersLimitReached(roleName);
            }

            // Example: with a limit of 50 and an alert fraction of 0.2, the once-a-day alert fires
            // at 40 users, since 40/50 = 0.8 is at least 1 - 0.2.
            if (DateTime.Today != usersAlertDate && IsUsersLimitPercentReached(usersCount[roleName], limit))
            {
                usersAlertDate = DateTime.Today;
                AlertLicenseExpiration(FormatLicensedUsersAlertMessage(roleName, usersCount[roleName], limit), LicenseHelper.Instance.LicenseUsersDataSummary());
            }
        }

        /// <summary>
        /// The server setting decides whether seats pool across roles or each role uses only its
        /// own limit. Both helpers answer whether a user can be added, so the result is negated.
        /// </summary>
        public static bool IsUsersLimitReached(string role, Dictionary<string, long> usersCount, SettingsSection usersSection)
        {
            bool res;

            if (LicenseHelper.IsCascadingLicense())
            {
                res = !LicenseHelper.Instance.CheckRoleAvailabilityCascading(role, usersCount, usersSection);
            }
            else
            {
                res = !LicenseHelper.Instance.CheckRoleAvailability(role, usersCount, usersSection);
            }

            return res;
        }

        private static bool IsUsersLimitPercentReached(double count, double limit) 
        {
            bool result = false;

            // Disabled when the fraction is 0 or the limit is not positive, which covers unlimited
            // (-1) and missing (0) limits.
            if (usersLimitAlertPercentBefore > 0 && limit > 0 && count / limit >= (1 - usersLimitAlertPercentBefore))
            {
                result = true;
            }

            return result;
        } 

        public static void ThrowUsersLimitReached(string type)
        {
			throw new LogicException(FormatLicensedUsersLimitMessage(type), ServerErrorCodes.UsersLimitReached);
        }

        public static void ThrowLicenseNotValid()
        {
            throw new Exception(Errors.ErrorAdminLicenseNotSigned);
        }

        private static string FormatLicensedUsersLimitMessage(string type)
		{
			return string.Format(Errors.ErrorUsersLimitReached, type);
		}

        private static string FormatLicensedUsersAlertMessage(string type, long current, long limit)
        {
            // Below the limit the message says almost reached, with the count. At or above it the
            // message says reached.
            string message = current < limit ? string.Format(Errors.WarningUsersLimitAlmostReached, type, current, limit)
                : string.Format(Errors.WarningUsersLimitReached, type, limit);

            return message;
        }

        public static string FormatLicensePeriodAlertMessage(DateTime from, DateTime till, bool isExpired)
        {
            string message;
            if (isExpired)
            {
                message = string.Format(Errors.WarningLicensePeriodExpired, from.ToShortDateString(), till.ToShortDateString());
            }
            else 
            {
                message = string.Format(Errors.WarningLicensePeriodAboutExpired, from.ToShortDateString(), till.ToShortDateString());
            }

            return message;
        }

        public static void AlertLicenseExpiration(string subject, string message)
        {
            Log.ServerLog.Info(subject);
            // The first alert sends with the two configured addresses in one order. A second
            // alert, with them swapped, goes out only when the helpdesk address differs from its
            // default value.
            GlobalSettings.Logic.AdminLogic.SendSystemAlert(supportServiceEmail, companyHelpdeskEmail, subject, message);
            if (!companyHelpdeskEmail.Equals("dont@reply.me"))
            {
                GlobalSettings.Logic.AdminLogic.SendSystemAlert(companyHelpdeskEmail, supportServiceEmail, subject, message);
            }
        }

        private static void VerifyLicense()
        {
            // Any failure, including a load exception thrown from the License getter, is logged
            // and replaced by the same not-signed exception.
            try
            {
                if (!Instance.License.IsVerified())
                {
                    ThrowLicenseNotValid();
                }
            }
            catch (Exception ex)
            {
                SelraNia.Common.Logging.Log.GetLog().Error("Failed to verify server license.", ex);
                ThrowLicenseNotValid();
            }
        }

        public static void CheckExternalUsersLimit()
        {
            string role = "External";
            Dictionary<string, long> usersCount = GeneralCommands.GetUsersCount();
            // As in CheckUsersLimit, one fewer External user is counted.
            usersCount[role]--;
            SettingsSection usersSection = Instance.License.LicenseCollection[LicenseSectionsEnum.Users.ToString()];
            VerifyLicense();

            long limit = usersSection.ContainsKey(role) ? usersSection.AsLong(role) : 0;
            long count = usersCount[role];

            // The check is strict after the decrement. With a limit of 10, 11 stored users give 10
            // and pass, while 12 stored give 11 and throw. A limit of -1 never throws.
            if (limit != -1 && count > limit)
            {
                ThrowUsersLimitReached(role);
            }
        }
    }
}
