/*
 * Loads every page of an attachment through DispatcherModal and returns the pages as a JSON array
 * of strings. The first call, with page -1, returns one page plus headers whose PageCount entry
 * drives a loop that fetches pages 2 onward with the same rotation angle. Headers from the last
 * call are copied onto the response before the array is written. Any failure is logged with the
 * request URL and reported only through an Error header.
 */
namespace SelraNia.Server.HttpHandlers.Dashboard
{
    using System.Web;
    using System;
    using SelraNia.Server.Common.StaticFields;
    using Utilities;
    using SelraNia.Shared.Web.Common.Helpers;
    using SelraNia.Server.HttpHandlers.Dashboard;
    using System.Collections.Generic;
    using SelraNia.Common.Logging;
    using static SelraNia.Server.Data.Dashboard.WebModal;
    using SelraNia.Shared.Web.Resources;

    [HandlerEntityKey("GetAttachmentPages.handler")]
    public class GetAttachmentPagesHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            //+ AttachID
            //+ DelegateID
            //+ DocID
            //+ RotationAngle

            int attachID = context.GetValue("AttachID", -1);
            long principalID = context.GetValue("DelegateID", -1L);
            long docID = context.GetValue("DocID", -1L);
            int rotationAngle = context.GetValue("RotationAngle", 0);
            List<string> resp = new List<string>();

            // Only the -1 default is rejected, so 0 or other negative values still go to the
            // dispatcher.
            if (attachID == -1)
            {
                return;
            }
            try
            {
                Dictionary<string, string> headers = null;
                string str = DispatcherModal.GetAttachmentPage(attachID, principalID, docID, -1, rotationAngle, out headers);

                context.Response.Clear();
                resp.Add(str);
                // PageCount must be present and numeric, or a KeyNotFoundException or
                // FormatException falls into the catch. For example, PageCount 3 adds calls for
                // pages 2 and 3, giving a three-item array.
                int pageCount = int.Parse(headers["PageCount"]);
                if (pageCount > 1)
                {
                    for (int i = 2; i <= pageCount; i++)
                    {

                        resp.Add(DispatcherModal.GetAttachmentPage(attachID, principalID, docID, i, rotationAngle, out headers));
                    }
                }
                // headers now holds what the last page call returned, because each call overwrites
                // it.
                foreach (var itm in headers)
                {
                    context.Response.AddHeader(itm.Key, itm.Value);
                }

                context.Response.Write(JSONHelper.ToJSON(resp));
            }
            catch (Exception ex)
            {
                Log.ServerLog.Error("Error in attachmentPage: " + context.Request.Url, ex);
                // No JSON body follows; the client sees the localized caption in the Error header.
                context.Response.AddHeader("Error", WebCaptions.ErrorLoadingFile);
            }

        }
    }
}
