/*
 * Hands an update of one field, across a list of documents in a view, to AddToQueue. It replies
 * with an empty JSON string, so the reply carries no outcome of the update.
 */
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using static SelraNia.Server.Data.Dashboard.UpdateFieldInViewLogic;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Views;
using SelraNia.Shared.Web.Common.Helpers;
using System.Collections.Generic;
using System.Web;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    public class UpdateFieldInViewHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            long delegateID = context.GetValue("DelegateID", -1L);
            long fieldId = context.GetValue("fieldId", -1L);
            string fieldValue = context.GetValue("fieldValue", "");
            List<long> docIDs = JSONHelper.ToObject<List<long>>(context.GetValue("DocIDs", "[]"));
            long viewId = context.GetValue("ViewId", -1L);

            PrincipalItem principal = PrincipalInfo.GetPrincipal();

            UpdateFieldInViewInfo info = new UpdateFieldInViewInfo()
            {
                DocIDs = docIDs,
                FieldId = fieldId,
                FieldValue = fieldValue,
                ViewId = viewId
            };

            // The queue call gets the caller's principal ID and the target delegate ID separately.
            // DelegateID is not defaulted to the caller here, so -1 passes through.
            Modal.AddToQueue(principal.PrincipalID, delegateID, info);
            string result = JSONHelper.ToJSON("");
            context.Write(result);
        }
    }
}
