/*
 * Gathers dashboard display choices from the request into a SaveItem, turns it into text with its
 * ToString, stores that text in a cookie named Save that expires one month from now, and echoes
 * the same text as the response.
 */
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Helpers;
using System;
using System.Web;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    [Obsolete]
    public class SaveHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            // Absent values fall back to defaults: period 0, Task documents, delegate and template
            // IDs of -1, both dates set to the current time, and a 30-day window. ColumnsSizes is
            // parsed from JSON into a map of column name to SlickColumn.
            SaveItem save = new SaveItem()
            {
                Period = (PeriodEnum)context.GetValue("PeriodID", 0),
                DocType = context.GetValue<DocTypes>("DocType", DocTypes.Task),
                DelegateID = (long)context.GetValue("DelegateID", -1),
                TemplateID = (long)context.GetValue("TemplateID", -1),
                StartDate = context.GetValue("StartDate", DateTime.Now),
                EndDate = context.GetValue("EndDate", DateTime.Now),
                LastXDays = context.GetValue("LastXDays", 30),
                ColumnsSizes = JSONHelper.ToObject<System.Collections.Generic.Dictionary<string, SlickColumn>>(context.GetValue("ColumnsSizes", ""))
            };
            string json = save.ToString();
            System.Web.HttpCookie cookie = new System.Web.HttpCookie("Save")
            {
                Value = json,
                Expires = DateTime.Now.AddMonths(1)
            };
            context.Response.Cookies.Add(cookie);
            context.Write(json);
        }
    }
}
