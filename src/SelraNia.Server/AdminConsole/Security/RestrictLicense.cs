/*
 * An attribute check that rejects the call when the license logic reports the license as not
 * valid. It logs and throws a LogicException tagged with the security-constraint server error
 * code.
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
    public class RestrictLicense : CodeAccessSecurityAttribute
    {
        public RestrictLicense(System.Security.Permissions.SecurityAction action) : base(action)
        {
        }

        public override System.Security.IPermission CreatePermission()
        {
            var principal = PrincipalInfo.GetPrincipal(false, false);

            var valid = AdminModal.LicenseLogic.IsValid;

            if (!valid)
            {
                var error = "License not valid";

                // Unlike the other restriction attributes, this one throws a LogicException
                // carrying a server error code rather than a SecurityException, so callers that
                // catch by exception type see a different type.
                var ex = new LogicException(error, ServerErrorCodes.SecurityConstraintViolation);

                Log.GetLog().Error("RestrictLicense.CreatePermission", ex);

                throw ex;
            }

            return null;
        }
    }
}
