using System.Web;
using SelraNia.Common.Logging;
using SelraNia.Server.Common.Resources;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Helpers;
using WebModal = SelraNia.Server.Data.Dashboard.WebModal;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
	// A cross-view report takes long: it is scheduled as a one-time job (ScheduledCrossViewReportJob),
	// which mails the Excel file to the requesting user.
	public class ExportCrossViewReportHandler : HandlerBase
	{
		public override void HandleRequest(HttpContext context)
		{
			long delegateID = context.GetValue("DelegateID", -1L);
			long reportID = context.GetValue("ReportID", -1L);
			// {"<viewID>": [conditions], ...}: ScheduledCrossViewReportJob reads it as Dictionary<string, List<ConditionBase>>
			string conditionsByView = context.GetValue("Conditions", "{}");

			var report = DashboardModal.Modal.GetCrossViewReport(reportID);
			if (report == null)
			{
				throw new LogicException(Strings.GeneralError, ServerErrorCodes.GeneralError);
			}

			WebModal.ReportsModal.SaveScheduledCrossViewReport(delegateID, report, conditionsByView);

			context.Write(JSONHelper.ToJSON(new JSONResult(true)));
		}
	}
}
