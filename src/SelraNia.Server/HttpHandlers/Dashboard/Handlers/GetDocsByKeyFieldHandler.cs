/*
 * Finds documents whose key field matches a given value, scoped by delegate, template, group and
 * date range. The resulting KeyFieldsContainer is returned as JSON.
 */
using System.Web;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Helpers;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    public class GetDocsByKeyFieldHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            long delegateID = context.GetValue("DelegateID", -1L);
            long templateID = context.GetValue("TemplateID", -1L);
            long docID = context.GetValue("DocID", -1L);
            long fieldID = context.GetValue("FieldID", -1L);
            string fieldValue = context.GetValue("FieldValue", "");
            long groupID = context.GetValue("GroupID", -1L);
            // DateRange arrives as JSON and, unlike in GetAggregateABTableItemsHandler, no
            // RecalcDates call is made on it here.
            DateRange dateRange = JSONHelper.ToObject<DateRange>(context.GetValue("DateRange", ""));

            // docID is passed along with the field value, and groupID is the last argument, after
            // dateRange.
            KeyFieldsContainer keyFieldDocs = DashboardModal.Modal.GetDocsByKeyField(delegateID, templateID, docID, fieldID, fieldValue, dateRange, groupID);
            string result = JSONHelper.ToJSON(keyFieldDocs);

            context.Write(result);
        }
    }
}
