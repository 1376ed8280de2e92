/*
 * Reads DelegateID, OldDocID and NewDocID from the request, uses the current principal's ID when
 * no delegate is given, calls Modal.CopyAttachments and writes its integer result to the response.
 */
using System.Web;
using System.Web.SessionState;
using System.Threading.Tasks;
using SelraNia.Common.Logging;
using SelraNia.Server.Data;
using static SelraNia.Server.Data.Dashboard.WebModal;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Shared.Web.Common.Entities.Base;
using SelraNia.Server.HttpHandlers.AdminConsole;
using Task = System.Threading.Tasks.Task;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    public class CopyAttachmentsHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            long delegateID = context.GetValue("DelegateID", -1L);
            long oldDocID = context.GetValue("OldDocID", -1L);
            long newDocID = context.GetValue("NewDocID", -1L);

            // Both document IDs default to -1 when absent. If either is missing, the handler
            // returns without writing any response body.
            if (oldDocID == -1 || newDocID == -1) return;

            int result;

            // A value of -1 means no delegate was supplied, so the copy runs under the caller's
            // own principal ID.
            if (delegateID == -1)
            {
                var principal = PrincipalInfo.GetPrincipal(false, false);
                delegateID = principal.PrincipalID;
            }

            result = Modal.CopyAttachments(delegateID, oldDocID, newDocID);

            context.Write(result.ToString());
        }
    }
}
