/*
 * Deletes one export template attachment by delegate, view and attachment ID through
 * ReportsModal.DeleteAttachment, then answers with a JSONResult of true. Missing parameters
 * default to -1 and are passed on unchanged, and an exception from the delete propagates before
 * any response is written.
 */
namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    using System.Web;
    using SelraNia.Server.Common.StaticFields;
    using Utilities;
    using SelraNia.Common.Logging;
    using SelraNia.Shared.Web.Common.Entities;
    using SelraNia.Shared.Web.Common.Helpers;
    using static SelraNia.Server.Data.Dashboard.WebModal;
    using SelraNia.Common.Types;
    using SelraNia.Server.HttpHandlers.Dashboard;
    using SelraNia.Shared.Web.Common.Entities.Reports;

    [HandlerEntityKey("DeleteExportTemplate.handler")]
    public class DeleteExportTemplateHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            long principalID = context.GetValue("DelegateID", -1L);
            long viewID = context.GetValue("ViewID", -1L);
            long attachID = context.GetValue("AttachID", -1L);

            ReportsModal.DeleteAttachment(principalID, viewID, attachID);

            JSONResult success = new JSONResult(true);
            string JSON = JSONHelper.ToJSON(success);
            context.Write(JSON);
        }
    }
}
