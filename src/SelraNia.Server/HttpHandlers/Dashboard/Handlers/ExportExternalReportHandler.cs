using System.Collections.Generic;
using System.Web;
using SelraNia.Common.Logging;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Shared.Web.Common.Helpers;
using WebModal = SelraNia.Server.Data.Dashboard.WebModal;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
	// The report from outside the views: the statistical report (cross-view report -1 of CrossViewReports.json, whose
	// data the stored procedure GetStatisticalReportData gives) as an Excel file. Without that report configured the
	// export is not supported here.
	public class ExportExternalReportHandler : HandlerBase
	{
		public override void HandleRequest(HttpContext context)
		{
			long delegateID = context.GetValue("DelegateID", -1L);
			long reportID = context.GetValue("ReportID", -1L);
			var unitsLookupIDs = JSONHelper.ToObject<List<long>>(context.GetValue("UnitsLookupIDs", "[]"));
			var field754IDs = JSONHelper.ToObject<List<long>>(context.GetValue("Field754IDs", "[]"));
			var field690IDs = JSONHelper.ToObject<List<long>>(context.GetValue("Field690IDs", "[]"));

			var report = DashboardModal.Modal.GetCrossViewReport(reportID);
			if (report == null)
			{
				throw new LogicException("ExportExternalReport: no external report " + reportID + " is configured", ServerErrorCodes.GeneralError);
			}

			var ms = WebModal.ReportsModal.GenerateStatisticalReport(report, delegateID, unitsLookupIDs, field754IDs, field690IDs);

			GetAttachmentHandler.WriteFile(context, report.Name + ".xlsx", ms.ToArray());
		}
	}
}
