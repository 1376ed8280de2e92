/*
 * Guards for admin-console operations. Each method reads the current principal through
 * PrincipalInfo and compares its role, and sometimes its subdomain, with the license held by
 * AdminModal.LicenseLogic. When a check fails, the method logs the exception and throws it, so a
 * caller runs a guard before the guarded work and lets the exception stop it. The role comparisons
 * throw only when the license counts more users than a threshold: three, or five in the
 * no-license-check variant. License validity is tested by RestrictAccessToAllAdministrators, which
 * throws SecurityException, and by RestrictLicense, which throws LogicException.
 */
using System.Linq;
using System.Security;
using SelraNia.Common.Logging;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Shared.Web.Common.Entities;
using UserRoleEnum = SelraNia.Shared.Web.Common.Entities.Enums.UserRoleEnum;

namespace SelraNia.Server.AdminConsole.Security
{
    public static class SecurityHelper
    {
        /// <summary>
        /// Security policy permission for Administrator user only
        /// </summary>
        public static void RestrictAccessToAdministratorOnly()
        {
            PrincipalItem principal = PrincipalInfo.GetPrincipal();
            // Both parts must hold to throw: the role is not Admin and the license counts more
            // than three users. For example, a non-admin on a three-user license passes.
            if (principal.Role != UserRoleEnum.Admin.ToString() && AdminModal.LicenseLogic.GetUsersCount() > 3)
            {
                const string val = "Not Administrator";
                var securityException = new SecurityException(val);
                Log.GetLog().Error("RestrictAccessToAdministratorOnly", securityException);
                throw securityException;
            }
        }

        /// <summary>
        /// Security policy permission for administrator and super user
        /// </summary>
        public static void RestrictAccessToAllAdministrators()
        {
            PrincipalItem principal = PrincipalInfo.GetPrincipal();
            var licenseIsValid = AdminModal.LicenseLogic.IsValid;
            // Because && binds tighter than ||, this reads as (role test && users > 3) ||
            // !licenseIsValid. An invalid license therefore throws for every role, while the role
            // test matters only above three users. The role test fails for any role other than
            // Admin or Super, and for a Super whose SubDomainID is -1 or equals the license's own
            // SubDomainID.
            if (((principal.Role != UserRoleEnum.Admin.ToString() && principal.Role != UserRoleEnum.Super.ToString()) ||
                 (principal.Role == UserRoleEnum.Super.ToString() &&
                  (principal.SubDomainID == -1 ||
                   principal.SubDomainID == AdminModal.LicenseLogic.License.SubDomainID)))
                && (AdminModal.LicenseLogic.GetUsersCount() > 3) || (!licenseIsValid))
            {
                string val = "Not Administrator";
                // When both conditions apply, the license message replaces the role message.
                if (!licenseIsValid)
                    val = "License not valid";
                var securityException = new SecurityException(val);
                Log.GetLog().Error("RestrictAccessToAllAdministrators", securityException);
                throw securityException;
            }
        }
        /// <summary>
        /// Restrict Access To All Administrators No License Check
        /// </summary>
        public static void RestrictAccessToAllAdministratorsNoLicenseCheck()
        {
            PrincipalItem principal = PrincipalInfo.GetPrincipal();
            // This is the same role test as RestrictAccessToAllAdministrators, but license
            // validity is never read and the user threshold is five instead of three.
            if ((principal.Role != UserRoleEnum.Admin.ToString() && principal.Role != UserRoleEnum.Super.ToString()) ||
                (principal.Role == UserRoleEnum.Super.ToString() &&
                 (principal.SubDomainID == -1 ||
                  principal.SubDomainID == AdminModal.LicenseLogic.License.SubDomainID)))
            {
                if (AdminModal.LicenseLogic.GetUsersCount() > 5)
                {
                    string val = "Not Administrator";
                    var securityException = new SecurityException(val);
                    Log.GetLog().Error("RestrictAccessToAllAdministratorsNoLicenseCheck.CreatePermission", securityException);
                    throw securityException;
                }
            }
        }

        /// <summary>
        /// Restrict activities by License
        /// </summary>
        public static void RestrictLicense()
        {
            PrincipalItem principal = PrincipalInfo.GetPrincipal();
            var licenseIsValid = AdminModal.LicenseLogic.IsValid;
            if (!licenseIsValid)
            {
                const string val = "License not valid";
                // Unlike the role guards, this throws LogicException carrying
                // OperationDisallowedByLicense, so a caller can tell a license refusal from a role
                // refusal by its type and code.
                var securityException = new LogicException(val, ServerErrorCodes.OperationDisallowedByLicense);
                Log.GetLog().Error("RestrictLicense.CreatePermission", securityException);
                throw securityException;
            }
        }

        /// <summary>
        /// Sec access for Manage Dashboard Modal popup
        /// </summary>
        /// <param name="id"></param>
        public static void RestrictAccessToAdministratorOnly(long id)
        {
            PrincipalItem curentPrincipal = PrincipalInfo.GetPrincipal();
            PrincipalItem adminUser = null;
            // An id of -1, or the caller's own id, checks the caller. Any other id is loaded only
            // if it appears among the caller's DelegatesOf entries.
            if (id == -1 || curentPrincipal.PrincipalID == id)
            {
                adminUser = curentPrincipal;
            }
            else if (curentPrincipal.DelegatesOf.FirstOrDefault(d => d.ID == id) != null)
            {
                adminUser = DashboardModal.Modal.GetPrincipal(id, false, false);
            }
            // An id that is neither the caller nor a delegate leaves adminUser null and always
            // throws, as does a principal with no role. Otherwise the rule matches the
            // parameterless overload.
            if (adminUser == null || adminUser.Role == null ||
                (adminUser.Role != UserRoleEnum.Admin.ToString()
                && AdminModal.LicenseLogic.GetUsersCount() > 3))
            {
                const string val = "Not Administrator";
                SecurityException securityException = new SecurityException(val);
                Log.GetLog().Error("RestrictAccessToAdministratorOnly", securityException);
                throw securityException;
            }
        }
    }
}
