/*
 * An attribute check that throws a logged SecurityException when the license counts more than five
 * users and the principal has a role other than User or SubAdmin, or is a SubAdmin whose subdomain
 * is -1 or equals the license's. License validity is not read here.
 */
using System;
using System.Security;
using System.Security.Permissions;
using System.Security.Policy;
using System.Security.Principal;
using SelraNia.Common.Logging;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Shared.Web.Common.Entities.Base;
using SelraNia.Shared.Web.Common.Entities.Enums;
using AdminModal = SelraNia.Server.AdminConsole.Modal.WebModal.Modal;

namespace SelraNia.Server.AdminConsole.Security
{
    [Serializable]
    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Constructor | AttributeTargets.Method, AllowMultiple = true,
        Inherited = false)]
    public class RestrictAccessToAllAdministratorsNoLicenseCheck : CodeAccessSecurityAttribute
    {
        public RestrictAccessToAllAdministratorsNoLicenseCheck(System.Security.Permissions.SecurityAction action) : base(action)
        {
        }

        public override System.Security.IPermission CreatePermission()
        {
            var principal = PrincipalInfo.GetPrincipal(false, false);

            // Because && binds before ||, a User, or a SubAdmin on any other subdomain, skips the
            // count check entirely and is allowed through.
            if (principal.Role != UserRoleEnum.User.ToString() && principal.Role != UserRoleEnum.SubAdmin.ToString() ||
                principal.Role == UserRoleEnum.SubAdmin.ToString() &&
                (principal.SubDomainID == -1 ||
                 principal.SubDomainID == AdminModal.LicenseLogic.License.SubDomainID))
            {
                // The threshold here is five rather than three. For example, a qualifying role
                // with 5 users passes, and with 6 users it is rejected.
                if (AdminModal.LicenseLogic.GetUsersCount() > 5)
                {
                    var error = "Not Administrator";

                    var ex = new System.Security.SecurityException(error);

                    Log.GetLog().Error("RestrictAccessToAllAdministratorsNoLicenseCheck.CreatePermission", ex);

                    throw ex;
                }
            }

            return null;
        }
    }
}
