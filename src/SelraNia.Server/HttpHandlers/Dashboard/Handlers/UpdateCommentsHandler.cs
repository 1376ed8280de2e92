/*
 * Applies a batch of activity edits to one document on behalf of a delegate. It returns only the
 * document's activities as JSON, not the whole item.
 */
using SelraNia.Common.Types;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using static SelraNia.Server.Data.Dashboard.WebModal;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Helpers;
using System.Collections.Generic;
using System.Web;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    public class UpdateCommentsHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            List<ActivityBatchItem> doc = JSONHelper.ToObject<List<ActivityBatchItem>>(context.GetValue("ActivityBatchItem", "[]"));
            long delegateID = context.GetValue("DelegateID", -1L);
            long docId = context.GetValue("DocId", -1L);
            PrincipalItem sourcePrincipal = PrincipalInfo.GetPrincipal();
            // Without a DelegateID, the caller acts for itself.
            if (delegateID == -1)
                delegateID = sourcePrincipal.PrincipalID;
            // Set before UpdateComments, this records both the delegate and the calling principal
            // for the call that follows.
            PrincipalInfo.SetThreadSession(delegateID, sourcePrincipal.PrincipalID);
            Item item = Modal.UpdateComments(doc, delegateID, docId);
            string result = string.Empty; // get back only the activities, without the other item's properties (#47836 point 79)
            // A null item leaves the response as an empty string rather than JSON.
            if (item != null)
                result = JSONHelper.ToJSON(item.Activities);
            context.Write(result);
        }
    }
}
