/*
 * Queues sub-items to be added for a template and a set of documents, then answers at once with an
 * empty JSON string. The request fields are parsed into an AddSubItemsInfo and handed to
 * AddToQueue. The work runs later, so the response never reports whether the sub-items were
 * created. The queued entry is tagged with the principal of the current request and, separately,
 * with the delegate from the request.
 */
using System;
using System.Collections.Generic;
using SelraNia.Server.Data.Dashboard;
using static SelraNia.Server.Data.Dashboard.AddSubItemsToViewLogic;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Server.Utilities;
using SelraNia.Shared.Web.Common.Entities.Views;
using SelraNia.Shared.Web.Common.Helpers;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Templates;
using System.Globalization;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    public class AddSubItemsToViewHandler : HandlerBase
    {
        public override void HandleRequest(System.Web.HttpContext context)
        {
            long delegateID = context.GetValue("DelegateID", -1L);
            long templateID = context.GetValue("TemplateID", -1L);
            string toField = context.GetValue("TO", "");
            string ccField = context.GetValue("CC", "");
            string startDate = context.GetValue("StartDate", "");
            string dueDate = context.GetValue("DueDate", "");
            List<long> docIDs = context.GetValue("DocIDs", "[]").ToObject<List<long>>();
            List<FieldValue> fieldsValues = context.GetValue("FieldsValues", "[]").ToObject<List<FieldValue>>();
            // Both dates must match "yyyy-MM-ddTHH:mm:ss" exactly, for example year-month-day, a
            // literal T, then 24-hour time with seconds. The default of "" or any other layout
            // makes ParseExact throw a FormatException before anything is queued. The null
            // provider means the current culture is used.
            DateTime startDateTime = DateTime.ParseExact(startDate, "yyyy-MM-ddTHH:mm:ss", null, DateTimeStyles.None);
            DateTime dueDateTime = DateTime.ParseExact(dueDate, "yyyy-MM-ddTHH:mm:ss", null, DateTimeStyles.None);
            AddSubItemsInfo addSubItemsInfo = new AddSubItemsInfo { TemplateID = templateID, CCField = ccField, TOField = toField, DocIDs = docIDs, StartDate = startDateTime, DueDate = dueDateTime, FieldValues = fieldsValues };
            // The principal comes from the current request context, not from DelegateID, so the
            // queue entry records both who asked and for whom.
            var principal = PrincipalInfo.GetPrincipal(false, false);
            Modal.AddToQueue(principal.PrincipalID, delegateID, addSubItemsInfo);
            // An empty string serialized as JSON is the whole response; it only confirms that the
            // entry was queued.
            string str = "".ToJSON();
            context.Write(str);
        }
    }
}
