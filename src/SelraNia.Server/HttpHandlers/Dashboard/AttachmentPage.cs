/*
 * Renders one page of an attachment for the dashboard viewer. The request is bound to the thread,
 * its token is validated and the request limit is checked before any parameter is read. The page
 * content and the response headers both come from DispatcherModal.GetAttachmentPage. Errors are
 * reported only through an Error response header.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Web;
using SelraNia.Common.Logging;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using static SelraNia.Server.Data.Dashboard.WebModal;
using SelraNia.Server.Utilities;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Base;
using SelraNia.Shared.Web.Resources;

namespace SelraNia.Server.HttpHandlers.Dashboard
{
    public class AttachmentPage : IHttpHandler
    {
        public bool IsReusable => true;

        public void ProcessRequest(HttpContext context)
        {
            HttpContextUtils.SetHttpContextDataToCurrentThread(null);
            Modal.ValidateToken(context);
            Modal.CheckRequestsLimit(context);
            PrincipalItem principal = PrincipalInfo.GetPrincipal(false, false);
            // The UI culture follows the signed-in principal's language, so the localized error
            // caption below uses that language.
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(principal.Lang);
            // Missing IDs and PageNum default to -1 and rotation defaults to 0; without an
            // AttachID the handler returns an empty response.
            int value = HttpContextExtensions.GetValue(context, "AttachID", -1);
            long value2 = HttpContextExtensions.GetValue(context, "DelegateID", -1L);
            long value3 = HttpContextExtensions.GetValue(context, "DocID", -1L);
            int value4 = HttpContextExtensions.GetValue(context, "PageNum", -1);
            int value5 = HttpContextExtensions.GetValue(context, "RotationAngle", 0);
            if (value == -1)
            {
                return;
            }

            try
            {
                string content = DispatcherModal.GetAttachmentPage(value, value2, value3, value4, value5, out var headerList);
                // Clears anything already buffered, so the response holds only the returned
                // headers and content.
                context.Response.Clear();
                foreach (System.Collections.Generic.KeyValuePair<string, string> item in headerList)
                {
                    context.Response.AddHeader(item.Key, item.Value);
                }

                context.Response.Write(content);
            }
            catch (NotSupportedException ex)
            {
                Log.ServerLog.Error("Error in attachmentPage: " + context.Request.Url, ex);
                // Unsupported files get the fixed code UnsupportedFile; any other error gets the
                // localized WebCaptions text.
                context.Response.AddHeader("Error", "UnsupportedFile");
            }
            catch (Exception ex2)
            {
                Log.ServerLog.Error("Error in attachmentPage: " + context.Request.Url, ex2);
                context.Response.AddHeader("Error", WebCaptions.ErrorLoadingFile);
            }
        }
    }
}
