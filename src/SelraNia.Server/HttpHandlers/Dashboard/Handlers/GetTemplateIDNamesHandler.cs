/*
 * Resolves template IDs to ID/name pairs and writes them as JSON, using the TemplateModal Modal
 * that is imported statically.
 */
using System;
using System.Collections.Generic;
using System.Web;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using static SelraNia.Server.Data.Dashboard.TemplateModal;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Helpers;


namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    public class GetTemplateIDNamesHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            string templateIDsString = context.GetValue("TemplateIDs", "[]");
            List<IDNameItem> templates = new List<IDNameItem>();
            // The default "[]" is not empty, so the else branch, which passes a null ID list, runs
            // only when the value read is the empty string. What null selects is left to
            // GetTemplateIDNames.
            if (!string.IsNullOrEmpty(templateIDsString))
            {
                List<long> templateIDs = templateIDsString.ToObject<List<Int64>>();
                templates = Modal.GetTemplateIDNames(templateIDs);
            }
            else
            {
                templates = Modal.GetTemplateIDNames(null);
            }


            var resStr = templates.ToJSON();
            context.Write(resStr);
        }
    }
}
