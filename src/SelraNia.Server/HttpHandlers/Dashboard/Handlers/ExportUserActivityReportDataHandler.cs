/*
 * Parses an optional date range, loads the activity rows for PrincipalID within it, and sends them
 * as a nine-column Excel download whose header row comes from the column captions. Each row's
 * values follow the column order exactly, so adding or moving a column means changing both lists
 * together.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web;
using SelraNia.Server.Common.Resources;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Entities.Views;
using SelraNia.Shared.Web.Common.Helpers;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
	// GetUserActivityReportData (same parameters) as an Excel file.
	public class ExportUserActivityReportDataHandler : HandlerBase
	{
		public override void HandleRequest(HttpContext context)
		{
			long delegateID = context.GetValue("DelegateID", -1L);
			var principalID = context.GetValue("PrincipalID", -1L);
			var startDateString = context.GetValue("StartDate", "");
			var endDateString = context.GetValue("EndDate", "");

			DateTime startDate;
			// Dates must match JSONHelper.JSONDate exactly. An empty or malformed StartDate falls
			// back to midnight at the start of today.
			if (!DateTime.TryParseExact(startDateString, JSONHelper.JSONDate, null, DateTimeStyles.None, out startDate))
			{
				startDate = DateTime.Today;
			}

			DateTime endDate;
			// An empty or malformed EndDate becomes tomorrow at midnight minus 3 ms, which is
			// 23:59:59.997 today. With both dates absent, the range therefore covers just today.
			if (!DateTime.TryParseExact(endDateString, JSONHelper.JSONDate, null, DateTimeStyles.None, out endDate))
			{
				endDate = DateTime.Today.AddDays(1).AddMilliseconds(-3);
			}

			var principal = PrincipalInfo.GetPrincipal();
			var items = DashboardModal.Modal.GetUserActivityReportData(principalID, startDate, endDate);

			var columns = new List<GridColumn>()
			{
				new GridColumn() { id = "PrincipalName", field = "PrincipalName", name = Strings.PrincipalName, width = 200 },
				new GridColumn() { id = "DocID", field = "DocID", name = Strings.DocID, width = 80 },
				new GridColumn() { id = "Subject", field = "Subject", name = Strings.Subject, width = 250 },
				new GridColumn() { id = "ButtonName", field = "ButtonName", name = Strings.ButtonName, width = 150 },
				new GridColumn() { id = "StartDate", field = "StartDate", name = Strings.StartDate, width = 130 },
				new GridColumn() { id = "EndDate", field = "EndDate", name = Strings.EndDate, width = 130 },
				new GridColumn() { id = "Duration", field = "Duration", name = Strings.Duration, width = 80 },
				new GridColumn() { id = "SLA", field = "SLA", name = Strings.SLA, width = 80 },
				new GridColumn() { id = "Difference", field = "Difference", name = Strings.Difference, width = 80 }
			};
			var lines = new List<List<string>>();
			lines.Add(columns.ConvertAll(c => c.name));
			foreach (var item in items)
			{
				// StartDate and EndDate use the "g" pattern of the current culture, so their text
				// depends on the culture of the request thread.
				lines.Add(new List<string>()
				{
					item.PrincipalName,
					item.DocID.ToString(),
					item.Subject,
					item.ButtonName,
					item.StartDate.ToString("g"),
					item.EndDate.ToString("g"),
					item.Duration.ToString(),
					item.SLA.ToString(),
					item.Difference.ToString()
				});
			}

			var excel = new ExcelExport(delegateID);
			// The UserActivityReport caption serves as both the sheet title and the file name.
			var ms = excel.CreateExcel(principal, columns, lines, null, Strings.UserActivityReport, ExportFormat.Excel);

			GetAttachmentHandler.WriteFile(context, Strings.UserActivityReport + ".xlsx", ms.ToArray());
		}
	}
}
