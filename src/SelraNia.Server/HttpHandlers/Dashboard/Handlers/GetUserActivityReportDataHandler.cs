/*
 * Fetches user activity report rows for one principal over a date range and writes them as JSON.
 * Both dates are parsed with the exact JSONHelper.JSONDate format. A missing or badly formatted
 * bound falls back to a range covering today.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Globalization;
using DateTime = System.DateTime;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Reports;
using SelraNia.Shared.Web.Common.Helpers;
using nupoco = global::NPoco;
using DashboardModal = SelraNia.Server.Data.Dashboard.DashboardModal;
namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    public class GetUserActivityReportDataHandler : HandlerBase
    {
        /// <summary>
        /// Method for getting user activity report data
        /// </summary>
        /// <param name="context"></param>
        public override void HandleRequest(HttpContext context)
        {

            var principalID = context.GetValue("PrincipalID", -1L);
            var startDateString = context.GetValue("StartDate", "");
            var endDateString = context.GetValue("EndDate", "");

            //store the start date and following day
            DateTime startDate;
            // A null format provider means the current culture's formatting rules apply to the
            // exact format. On failure, the start falls back to midnight today.
            if (!DateTime.TryParseExact(startDateString, JSONHelper.JSONDate, null, DateTimeStyles.None, out startDate))
            {
                startDate = DateTime.Today;
            }

            DateTime endDate;
            if (!DateTime.TryParseExact(endDateString, JSONHelper.JSONDate, null, DateTimeStyles.None, out endDate))
            {
                // On failure, the end falls back to three milliseconds before tomorrow's midnight,
                // that is 23:59:59.997 today, so the default range covers the whole current day.
                endDate = DateTime.Today.AddDays(1).AddMilliseconds(-3);
            }

            List<UserActivityReportItem> reportItem = DashboardModal.Modal.GetUserActivityReportData(principalID, startDate, endDate);


            var str = reportItem.ToJSON();
            context.Write(str);
        }
    }
}
