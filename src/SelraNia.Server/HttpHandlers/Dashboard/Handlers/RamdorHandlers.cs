/*
 * Returns chosen attachments of one document. It reads DelegateID, DocID and an array of
 * attachment IDs, loads each attachment through the web modal, and writes them as the Attachments
 * list of an otherwise empty Item serialized to JSON.
 */
using SelraNia.Common.Logging;
using SelraNia.Common.Types;
using SelraNia.Server;
using SelraNia.Server.Logic;
using SelraNia.Server.Utilities;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Base;
using NetSqlAzMan;
using System.Collections.Generic;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Web;
using SelraNia.Shared.Web.Common.Helpers;
using SelraNia.Server.Data.Dashboard.BusinessLogic;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    public class GetAttachmentsHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            long delegateID = context.GetValue("DelegateID", -1L);

            long docID = context.GetValue("DocID", -1L);

            // AttachmentIDs defaults to "[]", so when absent the response holds an empty
            // Attachments list; otherwise attachments follow the order of the posted IDs.
            string attachs = context.GetValue("AttachmentIDs", "[]");

            List<long> attachmentIDs = attachs.ToObject<List<long>>();

            Item item = new Item();
            item.Attachments = new List<Attachment>();

            foreach (long attachmentID in attachmentIDs)
            {
                Attachment attch = Server.Data.Dashboard.WebModal.Modal.GetAttachment(delegateID, docID, attachmentID, false);

                item.Attachments.Add(attch);
            }

            string result = item.ToJSON();

            context.Write(result);
        }
    }
}
