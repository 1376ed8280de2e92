/*
 * Deletes one attachment from a template through TemplateModal and answers with a fixed Result of
 * true once the call returns without throwing.
 */
using System.Web;
using SelraNia.Common.Types;
using static SelraNia.Server.Data.Dashboard.TemplateModal;
using SelraNia.Shared.Web.Common.Helpers;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    public class DeleteTemplateAttachmentHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            long delegateId = context.GetValue("DelegateID", -1L);
            long templateId = context.GetValue("TemplateID", -1L);
            long attachId = context.GetValue("AttachID", -1L);
            // AttachType arrives as an integer that defaults to 1. The enum cast accepts any value
            // without checking that it is a defined member.
            var attachType = (AttachmentTypeEnum)context.GetValue("AttachType", 1);

            Modal.DeleteAttachment(delegateId, templateId, attachId, attachType);
           
            var boolResult = new { Result = true };

            string finalResponse = JSONHelper.ToJSON(boolResult);
            context.Write(finalResponse);
        }
    }
}
