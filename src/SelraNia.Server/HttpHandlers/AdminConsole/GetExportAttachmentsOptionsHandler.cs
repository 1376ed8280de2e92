/*
 * Returns the export-attachments options from the settings logic as JSON to callers that pass the
 * administrator-only access check.
 */
using System.Web;

using SelraNia.Common.Entities.Objects;

using SelraNia.Server.AdminConsole.Security;
using static SelraNia.Server.AdminConsole.AdminModal;
using SelraNia.Server.HttpHandlers.Dashboard;
using SelraNia.Shared.Web.Common.Helpers;

namespace SelraNia.Server.HttpHandlers.AdminConsole
{
    public class GetExportAttachmentsOptionsHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            // This is the administrator-only check, not the all-administrators one used by several
            // other handlers here.
            SecurityHelper.RestrictAccessToAdministratorOnly();

            string sResult = JSONHelper.ToJSON(SettingsLogic.ExportAttachmentsOptions);

            context.Write(sResult);
        }
    }
}
