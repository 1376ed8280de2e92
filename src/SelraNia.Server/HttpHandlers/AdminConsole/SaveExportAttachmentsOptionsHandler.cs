/*
 * Lets an administrator save export attachment options sent as JSON in "ExportAttachmentsOptions",
 * then replies with a true BoolAndMessage.
 */
using SelraNia.Common.Entities.Objects;
using static SelraNia.Server.AdminConsole.AdminModal;
using SelraNia.Server.AdminConsole.Security;
using SelraNia.Server.HttpHandlers.Dashboard;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Helpers;
using System.Web;

namespace SelraNia.Server.HttpHandlers.AdminConsole
{
    public class SaveExportAttachmentsOptionsHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            SecurityHelper.RestrictAccessToAdministratorOnly();

            ExportAttachmentsOptions exportAttachmentsOptions = JSONHelper.ToObject<ExportAttachmentsOptions>(context.GetValue("ExportAttachmentsOptions", ""));
            
            SettingsLogic.SaveExportAttachmentsOptions(exportAttachmentsOptions);

            // The reply is built only after the save returns, so it reports true whenever
            // SaveExportAttachmentsOptions does not throw.
            var ret = new BoolAndMessage(true);

            string json = JSONHelper.ToJSONReadOnly(ret, true);
            context.Write(json);
        }
    }
}
