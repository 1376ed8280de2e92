/*
 * Returns one JSON object that combines the license, the sub-domain add-ins, the version and the
 * count of existing solutions to administrators.
 */
using System;
using System.Web;

using SelraNia.Common.Entities.Objects;
using SelraNia.Common.Logging;

using LicenseItem = SelraNia.Shared.Web.Common.Entities.Admin.LicenseItem;
using PrincipalItem = SelraNia.Shared.Web.Common.Entities.PrincipalItem;

using SelraNia.Server.AdminConsole.Security;
using AdminModal = SelraNia.Server.AdminConsole.AdminModal;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Server.HttpHandlers.Dashboard;
using SelraNia.Shared.Web.Common.Helpers;
using SelraNia.Server.AdminConsole;

namespace SelraNia.Server.HttpHandlers.AdminConsole
{
    public class GetLicenseHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            // This handler uses the NoLicenseCheck variant of the check, unlike the other
            // administrator handlers in this folder.
            SecurityHelper.RestrictAccessToAllAdministratorsNoLicenseCheck();

            var oResult = new
            {
                License = AdminModal.LicenseLogic.License,
                SubDomainAddins = AdminModal.LicenseLogic.SubDomainsAddins,
                Version = AdminModal.ConfigLogic.GetVersion(),
                NumOfSolution = AdminModal.LicenseLogic.CountExistingSolutions()
            };

            // Serialized with ToJSONReadOnly and true, as the notifications handler does, instead
            // of the plain ToJSON used for the settings handlers.
            string sResult = JSONHelper.ToJSONReadOnly(oResult, true);
            context.Write(sResult);
        }
    }
}
