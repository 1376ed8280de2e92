/*
 * Returns page images of either an attachment or a document's rendered preview as JSON. Request
 * parameters are read with -1 or empty defaults, and Selected and Attachment arrive as JSON
 * strings that are deserialized into objects. With no AttachID and no Attachment object, a
 * positive DocID is rendered through PrintPreviewAspose together with the Selected object.
 * Otherwise Modal.GetAttachmentImages builds the images and fills the key, and either result is
 * written as a Pair of key and AttachmentImageView.
 */
namespace SelraNia.Server.HttpHandlers.Dashboard
{
    using System.Web;
    using SelraNia.Server.Common.StaticFields;
    using SelraNia.Server.HttpHandlers.Dashboard.Handlers;
    using Utilities;
    using SelraNia.Shared.Web.Common.Entities;
    using SelraNia.Shared.Web.Common.Helpers;
    using SelraNia.Server.Data.Dashboard.BusinessLogic;
    using SelraNia.Common.Types;
    using SelraNia.Server.HttpHandlers.Dashboard;
    using static SelraNia.Server.Data.Dashboard.FilesModal;

    [HandlerEntityKey("GetAttachmentImages.handler")]
    public class GetAttachmentImagesHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            //+ AttachID
            //+ DelegateID
            //+ DocID
            //+ Selected
            //+ Attachment

            long attachID = context.GetValue("AttachID", -1L);
            long principalID = context.GetValue("DelegateID", -1L);
            long docID = context.GetValue("DocID", -1L);
            string attachment = context.GetValue("Attachment", "");
            // Defaults to an empty JSON object so the deserializer always gets valid input.
            string selected = context.GetValue("Selected", "{}");
            Selected sel = JSONHelper.ToObject<Selected>(selected);
            Attachment att = null;
            string key = "";
            if (!string.IsNullOrEmpty(attachment))
            {
                att = JSONHelper.ToObject<Attachment>(attachment);
            }
            AttachmentImageView viewFile = null;


            // The preview path runs only when AttachID is negative, including its -1 default, and
            // no Attachment JSON was sent. For example, AttachID=-1 with DocID=12 renders document
            // 12, while AttachID=5 goes to the else branch.
            if (attachID < 0 && att == null)
            {
                if (docID > 0)
                {
                    AttachmentTypeEnum attachmentType = AttachmentTypeEnum.ItemPopUp;
                    var prev = new PrintPreviewAspose(principalID, docID, attachmentType, sel);
                    viewFile = prev.GetOutput();
                }
                else
                {
                    // Without a positive DocID there is nothing to render, and no body is written.
                    return;
                }

            }
            else
            {
                int pageCount, pageNumer;
                // The page argument is 0, and of the out values only the key reaches the response.
                viewFile = Modal.GetAttachmentImages(principalID, docID, attachID, 0, out pageCount, out pageNumer, out key, att);
            }

            var response = new Pair<string, AttachmentImageView>(key, viewFile);
            context.Response.Write(SelraNia.Shared.Web.Common.Helpers.JSONHelper.ToJSON(response));

        }
    }
}
