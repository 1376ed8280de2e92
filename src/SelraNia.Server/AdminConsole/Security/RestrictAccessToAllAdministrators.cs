/*
 * An attribute check that rejects the call when the license is invalid, or when the license counts
 * more than three users and the principal is neither User nor SubAdmin, or is a SubAdmin with
 * subdomain -1 or the license's own subdomain.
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
    public class RestrictAccessToAllAdministrators : CodeAccessSecurityAttribute
    {
        public RestrictAccessToAllAdministrators(System.Security.Permissions.SecurityAction action) : base(action)
        {
        }

        public override System.Security.IPermission CreatePermission()
        {

            var principal = PrincipalInfo.GetPrincipal(false, false);

            var valid = AdminModal.LicenseLogic.IsValid;

            // Because && binds tighter than ||, the role test reads as (neither User nor SubAdmin)
            // or (SubAdmin on -1 or the license subdomain), and that result must also meet a count
            // above 3. An invalid license throws whatever the role. A SubAdmin on another
            // subdomain passes while the license is valid.
            if (((principal.Role != UserRoleEnum.User.ToString() && principal.Role != UserRoleEnum.SubAdmin.ToString() ||
                  principal.Role == UserRoleEnum.SubAdmin.ToString() &&
                  (principal.SubDomainID == -1 ||
                   principal.SubDomainID == AdminModal.LicenseLogic.License.SubDomainID)) &&
                 (AdminModal.LicenseLogic.GetUsersCount() > 3)) || (!valid))
            {
                var error = "Not Administrator";

                // An invalid license replaces the message, so the log names the license even when
                // the role test also failed.
                if (!valid)
                {
                    error = "License not valid";
                }

                var ex = new System.Security.SecurityException(error);

                Log.GetLog().Error("RestrictAccessToAllAdministrators.CreatePermission", ex);

                throw ex;
            }

            return null;
        }
    }
}
