/*
 * Builds a four-column Excel sheet of the monitored users' status rows and sends it as a download.
 * The first row of lines holds the column captions, and each further row holds one user's values
 * in the same column order.
 */
using System.Collections.Generic;
using System.Web;
using SelraNia.Server.Common.Resources;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Entities.Views;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
	// GetMonitoredUsersStatusData as an Excel file.
	public class ExportMonitoredUsersStatusHandler : HandlerBase
	{
		public override void HandleRequest(HttpContext context)
		{
			long delegateID = context.GetValue("DelegateID", -1L);
			var principal = PrincipalInfo.GetPrincipal();

			var items = DashboardModal.Modal.GetMonitoredUsersStatusData();

			var columns = new List<GridColumn>()
			{
				new GridColumn() { id = "PrincipalName", field = "PrincipalName", name = Strings.PrincipalName, width = 200 },
				new GridColumn() { id = "CurrentStatus", field = "CurrentStatus", name = Strings.UserStatus, width = 120 },
				new GridColumn() { id = "CurrentStatusDuration", field = "CurrentStatusDuration", name = Strings.CurrentStatusDuration, width = 150 },
				new GridColumn() { id = "PreviousStatusDuration", field = "PreviousStatusDuration", name = Strings.PreviousStatusDuration, width = 150 }
			};
			var lines = new List<List<string>>();
			// The header row is taken from the columns' captions, so renaming a column's caption
			// changes the sheet header as well.
			lines.Add(columns.ConvertAll(c => c.name));
			foreach (var item in items)
			{
				// Values must follow the order of columns. CurrentStatus is stored as a number and
				// is written as its MonitorStatusEnum name.
				lines.Add(new List<string>()
				{
					item.PrincipalName,
					((MonitorStatusEnum)item.CurrentStatus).ToString(),
					item.CurrentStatusDuration,
					item.PreviousStatusDuration
				});
			}

			var excel = new ExcelExport(delegateID);
			// The UserStatus caption serves as both the sheet title and the file name.
			var ms = excel.CreateExcel(principal, columns, lines, null, Strings.UserStatus, ExportFormat.Excel);

			GetAttachmentHandler.WriteFile(context, Strings.UserStatus + ".xlsx", ms.ToArray());
		}
	}
}
