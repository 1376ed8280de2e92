/*
 * Releases an attachment lock for the signed-in principal and answers with the attachment's lock
 * state as JSON, read again afterwards.
 */
using System.Web;
using SelraNia.Common.Entities;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using static SelraNia.Server.Data.Dashboard.WebModal;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Base;
using SelraNia.Shared.Web.Common.Helpers;

namespace SelraNia.Server.HttpHandlers.Dashboard
{
    public class UnlockAttachmentHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            long value = HttpContextExtensions.GetValue(context, "LockID", -1L);
            long value2 = HttpContextExtensions.GetValue(context, "AttachID", -1L);
            long value3 = HttpContextExtensions.GetValue(context, "DelegateID", -1L);
            long value4 = HttpContextExtensions.GetValue(context, "DocID", -1L);
            PrincipalItem principal = PrincipalInfo.GetPrincipal(false, false);
            // The arguments go in a different order from the query: principal, DelegateID, LockID,
            // AttachID, then DocID.
            Modal.UnlockAttachment(principal.PrincipalID, value3, value, value2, value4);
            // Looked up by AttachID, not LockID, so the reply describes whatever lock remains on
            // the attachment.
            AttachmentLock lockAttachment = Modal.GetLockAttachment(value2);
            string json = JSONHelper.ToJSON(lockAttachment);
            context.Response.Write(json);
        }
    }
}
