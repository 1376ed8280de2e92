/*
 * Imports users for an administrator from an uploaded file. It reads the import type and an
 * overwrite flag from the request and resolves the sub-domain from the principal, falling back to
 * the license's sub-domain. It passes the first non-empty uploaded file to the import logic. The
 * import result and log are then returned together as JSON.
 */
using System.Web;

using SelraNia.Common.Entities.Objects;
using SelraNia.Common.Logging;
using SelraNia.Shared.Web.Common.Entities.Admin;

using SelraNia.Server.AdminConsole.Security;
using AdminModal = SelraNia.Server.AdminConsole.AdminModal;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Server.HttpHandlers.Dashboard;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Helpers;
using SelraNia.Server.AdminConsole;

namespace SelraNia.Server.HttpHandlers.AdminConsole
{
    public class ImportUsersHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            SecurityHelper.RestrictAccessToAllAdministrators();
            // If no uploaded file has content, Result and Log are returned as these initial empty
            // values.
            string sResult = "";
            string log = "";
            // Defaults are Active_Directory for the import type and true for overwrite.
            ImportUserTypeEnum importType = context.GetValue("ImportType", ImportUserTypeEnum.Active_Directory);
            bool overwrite = context.GetValue("Overwrite", true);

            SelraNia.Shared.Web.Common.Entities.PrincipalItem principal = PrincipalInfo.GetPrincipal(false, false);
            long subDomainID = principal.SubDomainID;
            // A principal sub-domain of -1 is replaced by the licensed sub-domain before
            // importing.
            if (subDomainID == -1)
                subDomainID = AdminModal.LicenseLogic.License.SubDomainID;

            if (context.Request.Files.Count > 0)
            {
                // Null and zero-length files are skipped, and the break stops after the first
                // import, so later files are ignored.
                for (int i = 0; i < context.Request.Files.Count; i++)
                {
                    HttpPostedFile file = context.Request.Files[i];
                    if (file != null)
                    {

                        if (file.ContentLength > 0)
                        {
                            sResult = AdminModal.ImportLogic.Import(importType, file, overwrite, subDomainID, out log);
                            break;
                        }
                    }
                }
            }

            var obj = new
            {
                Result = sResult,
                Log = log
            };

            string sJson = JSONHelper.ToJSONReadOnly(obj, true);

            context.Write(sJson);
        }
    }
}
