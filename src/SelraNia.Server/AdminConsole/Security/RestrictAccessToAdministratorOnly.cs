/*
 * A code-access-security attribute whose CreatePermission call checks the current principal's role
 * against the license user count and throws a logged SecurityException when that check fails,
 * which blocks the marked member.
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
    public class RestrictAccessToAdministratorOnly : CodeAccessSecurityAttribute
    {
        public RestrictAccessToAdministratorOnly(System.Security.Permissions.SecurityAction action) : base(action)
        {
        }

        public override System.Security.IPermission CreatePermission()
        {

            var principal = PrincipalInfo.GetPrincipal(false, false);

            // This rejects the call when the role string is not the User enum name and the license
            // reports more than three users. For example, a non-User role with a count of 4
            // throws, while the same role with a count of 3 passes.
            if (principal.Role != UserRoleEnum.User.ToString() && AdminModal.LicenseLogic.GetUsersCount() > 3)
            {
                var ex = new System.Security.SecurityException("Not Administrator");

                // The exception is logged before it is thrown, so the rejection is recorded even
                // if a caller catches it.
                Log.GetLog().Error("RestrictAccessToAdministratorOnly.CreatePermission", ex);

                throw ex;
            }

            return null;
        }
    }
}
