/*
 * Deletes the license given by LicenseToDelete, passing LicenseToMigrateTo to the delete logic,
 * for any administrator. It reloads the license state and returns the delete result together with
 * the refreshed license.
 */
using static SelraNia.Server.AdminConsole.AdminModal;
using SelraNia.Server.AdminConsole.Security;
using SelraNia.Server.HttpHandlers.Dashboard;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Admin;
using SelraNia.Common.Logging;
using SelraNia.Server.Common.Resources;
using SelraNia.Shared.Web.Common.Helpers;
using cx = SelraNia.Shared.Web.Common.Helpers.ClientSuccess<string, SelraNia.Shared.Web.Common.Entities.Admin.LicenseItem>;

namespace SelraNia.Server.HttpHandlers.AdminConsole
{
    public class DeleteLicenseHandler : HandlerBase
    {
        public override void HandleRequest(System.Web.HttpContext context)
        {
            SecurityHelper.RestrictAccessToAllAdministrators();
            var licenseToDelete = context.GetValue("LicenseToDelete", -1L);
            var licenseToMigrateTo = context.GetValue("LicenseToMigrateTo", -1L);
            var res = LicenseLogic.DeleteLicense(licenseToDelete, licenseToMigrateTo);

            // The reload has to run before License is read below; otherwise the response could
            // still show the license state from before the delete.
            LicenseLogic.LoadWithLock();

            // An empty result is sent as null, so the client gets no message on success.
            var output = new cx(string.IsNullOrEmpty(res) ? null : res, LicenseLogic.License);
            context.Write(output.ToJSONReadOnly(true));
        }
    }
}
