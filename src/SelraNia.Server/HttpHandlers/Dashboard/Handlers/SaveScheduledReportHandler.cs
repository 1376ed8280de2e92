/*
 * Saves a scheduled report job for a principal. It deserializes the job from ReportJob, optional
 * signatures from ReportSignatures, and a weekly or monthly recurrence from Recurrence. Job and
 * recurrence are bundled in a ReportDetails, and the ReportsModal result is returned as JSON.
 */
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using static SelraNia.Server.Data.Dashboard.WebModal;
using SelraNia.Server.Jobs;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using SelraNia.Shared.Web.Common.Helpers;
using SelraNia.Shared.JobScheduler;
using SelraNia.Shared.JobScheduler.Recurrences;
using System.Web;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    public class SaveScheduledReportHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            long delegateId = context.GetValue("DelegateID", -1);
            var report = JSONHelper.ToObject<ScheduledReportJob>(context.GetValue("ReportJob", ""));
            var reportSignatures = context.GetValue<string>("ReportSignatures", null);
            ABReportSignature abReportSignatures = null;
            // Signatures are optional. When sent, their PrecedentText is HTML-decoded before
            // saving; otherwise null is passed on.
            if (reportSignatures != null)
            {
                abReportSignatures = JSONHelper.ToObject<ABReportSignature>(reportSignatures);
                abReportSignatures.PrecedentText =  HtmlHelper.DecodeHtml(abReportSignatures.PrecedentText);
            }

            // Type chooses the recurrence class and defaults to "Weekly". Any value other than
            // "Weekly" or "Monthly" leaves the recurrence null.
            var schedualStr = context.GetValue("Type", "Weekly");
            Recurrence recurrence = null;
            if (schedualStr == "Weekly")
            {
                recurrence = JSONHelper.ToObject<WeeklyRecurrence>(context.GetValue("Recurrence", ""));
            }
            else if (schedualStr == "Monthly")
            {
                recurrence = JSONHelper.ToObject<MonthlyRecurrence>(context.GetValue("Recurrence", ""));
            }            
            // The fallback to the current principal runs first, so UserId gets the resolved ID; it
            // overwrites whatever the posted job held.
            if (delegateId == -1) { delegateId = PrincipalInfo.GetPrincipal(false).PrincipalID; }
            report.UserId = delegateId;
            var reportDetails = new ReportDetails() { ReportJob = report, Recurrence = recurrence };
            var result = ReportsModal.SaveScheduledReport(delegateId, reportDetails, abReportSignatures);

            string finalResponse = JSONHelper.ToJSON(result);            
            context.Write(finalResponse);
        }
    }
}
