/*
 * Renders a document's print preview as HTML and returns it as JSON. It reads AttachID, DelegateID
 * and DocID from the request with -1 defaults, builds a PrintPreviewAspose for the DocID and
 * DelegateID pair, strips two fixed markup fragments from the HTML, and writes a Pair of a key and
 * that HTML.
 */
namespace SelraNia.Server.HttpHandlers.Dashboard
{
    using System.Web;
    using System;
    using SelraNia.Server.Common.StaticFields;
    using Utilities;
    using SelraNia.Common.Logging;
    using SelraNia.Shared.Web.Common.Entities;
    using SelraNia.Shared.Web.Common.Helpers;
    using SelraNia.Server.Data.Dashboard.BusinessLogic;
    using SelraNia.Common.Types;
    using SelraNia.Server.HttpHandlers.Dashboard;
    using SelraNia.Shared.Web.Resources;

    [HandlerEntityKey("GetAttachmentHtml.handler")]
    internal class GetAttachmentHtmlHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            //+ AttachID
            //+ DelegateID
            //+ DocID

            long attachID = context.GetValue("AttachID", -1L);
            long principalID = context.GetValue("DelegateID", -1L);
            long docID = context.GetValue("DocID", -1L);
            var key = "";
            var html = "";

            if (docID > 0)
            {
                var prev = new PrintPreviewAspose(principalID, docID, AttachmentTypeEnum.ItemPopUp);
                html = prev.GetOutputHtml();
                // The two replacements cut the text input markup away from around its value, so
                // <input type="text" name="TextInput" value="abc" /></p></td> becomes abc.
                html = html.Replace("<input type=\"text\" name=\"TextInput\" value=\"", "");
                html = html.Replace("\" /></p></td>", "");
            }
            else
            {
                // With no positive DocID nothing is written, so the response body stays empty
                // instead of holding JSON.
                return;
            }

            // The key stays empty on this path, and callers get it as the first item of the pair.
            var response = new Pair<string, string>(key, html);
            context.Response.Write(SelraNia.Shared.Web.Common.Helpers.JSONHelper.ToJSON(response));


        }
    }
}
