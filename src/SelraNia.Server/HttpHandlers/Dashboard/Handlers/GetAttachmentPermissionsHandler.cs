/*
 * Reads a document ID, a delegate ID, an attachment ID (each -1 when absent) and a JSON list of
 * attachment permissions from the request. It passes them to Modal.UpdateAttachmentPermission and
 * writes back the list that call returns, as JSON.
 */
using System.Collections.Generic;
using System.Web;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using static SelraNia.Server.Data.Dashboard.WebModal;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Helpers;

using SelraNia.Server.Data.Dashboard;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    public class SaveAttachmentPermissionsHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
                        
            var docID = context.GetValue("DocID", -1L);
            var delegateID = context.GetValue("DelegateID", -1L);
            var attachID = context.GetValue("AttachID", -1L);
            var attchPermissionsData = context.GetValue("AttachmentPermissions", "");
            List<Shared.Web.Common.Entities.TopSql.ABAttachentPermission> attachPermissions;

                attachPermissions = attchPermissionsData.ToObject<List<Shared.Web.Common.Entities.TopSql.ABAttachentPermission>>();
                // The list deserialized from the request is replaced by the modal's result, so the
                // response shows what the update returned rather than what the client sent.
                attachPermissions = Modal.UpdateAttachmentPermission(delegateID, docID, attachID, attachPermissions);
            
            var str = attachPermissions.ToJSON();
            context.Write(str);
        }
    }
}
