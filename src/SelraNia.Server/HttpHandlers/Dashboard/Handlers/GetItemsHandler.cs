/*
 * Reads the query parameters, sets the thread's UI culture from the language code, asks
 * Modal.GetItems for the matching items and writes them back to the response as JSON.
 */
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Threading;
using System.Web;
using System.Web.SessionState;
using static SelraNia.Server.Data.Dashboard.WebModal;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Helpers;
using fastJSON;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    public class GetItemsHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            // A missing DelegateID or EmployeeID becomes -1.
            long delegateId = context.GetValue("DelegateID", (long)-1);
            long empId = context.GetValue("EmployeeID", (long)-1);
            // DocIDs arrives as a JSON array string, so when it is absent this yields an empty
            // list.
            List<long> docs = JSONHelper.ToObject<List<long>>(context.GetValue<string>("DocIDs", "[]"));
            string lang = context.GetValue<string>("Lang", "he");
            string selected = context.GetValue("Selected", "{}");
            Selected sel = JSONHelper.ToObject<Selected>(selected);
            bool duplicate = context.GetValue<bool>("Duplicate", false);
            var culture = "en-US";
            // Only "he" selects he-IL. A missing Lang defaults to "he", and any other value falls
            // back to en-US.
            if (lang == "he")
            {
                culture = "he-IL";
            }
            // This is set before GetItems so that the call runs under the chosen UI culture.
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(culture);

            var res = Modal.GetItems(
                delegateId,
                docs,
                true,
                empId,
                duplicate,
                sel,
                null
            );

            // With InlineCircularReferences on, objects that refer back to each other are written
            // out inline.
            string jsres = JSONHelper.ToJSON(res, new JSONParameters() { InlineCircularReferences = true });

            context.Write(jsres);
        }
    }
}
