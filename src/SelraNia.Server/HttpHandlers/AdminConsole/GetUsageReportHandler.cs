/*
 * Serves administrators a usage report in two steps. A request without a Guid builds the report
 * from its JSON properties and stores the resulting stream in a static dictionary under a new
 * Guid. It then replies with that Guid, the format and the report name as JSON. A later request
 * that carries the Guid takes the stream out of the dictionary and writes it as a file attachment,
 * so each stored report can be downloaded once. The dictionary is shared by all requests and every
 * access locks on it.
 */
using System.Collections.Generic;
using System.IO;
using System.Web;
using SelraNia.Common.Entities.Objects;
using SelraNia.Server.AdminConsole.Security;
using AdminModal = SelraNia.Server.AdminConsole.AdminModal;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Server.HttpHandlers.Dashboard;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Helpers;
using SelraNia.Server.AdminConsole;

namespace SelraNia.Server.HttpHandlers.AdminConsole
{
    public class GetUsageReportHandler : HandlerBase
    {
        /// <summary>
        /// Static, so a report outlives the request that built it; an entry leaves the dictionary
        /// only when its Guid is downloaded.
        /// </summary>
        private static Dictionary<System.Guid, MemoryStream> UsageReportFiles = new Dictionary<System.Guid, MemoryStream>();

        public override void HandleRequest(HttpContext context)
        {
            SecurityHelper.RestrictAccessToAdministratorOnly();
            // In download mode Format and ReportName come from this request, so the client is
            // expected to send back the values from the first response.
            string sGuid = context.GetValue("Guid", "");
            string reportName = context.GetValue("ReportName", "");
            // Falls back to XLS when no Format is supplied.
            ExportFormat exportType = context.GetValue("Format", ExportFormat.XLS);

            // A non-empty Guid skips report generation entirely and only serves a previously
            // stored stream.
            if (!string.IsNullOrEmpty(sGuid))
            {
                SendFileToClient(context, sGuid, exportType, reportName);
                return;
            }

            // Missing properties parse from an empty JSON object.
            var usageReportProperties =
                JSONHelper.ToObject<UsageReportProperties>(context.GetValue("UsageReportProperties", "{}"));

            var principalItem = PrincipalInfo.GetPrincipal(false, false);

            // Any ReportName sent with a generation request is replaced by the report type's name.
            reportName = usageReportProperties.ReportType.ToString();

            MemoryStream ms = AdminModal.ReportsLogic.GetUsageReport(principalItem, usageReportProperties, exportType);

            System.Guid guid = System.Guid.NewGuid();

            // Dictionary is not safe for concurrent writes, and this static instance is shared by
            // all requests.
            lock (UsageReportFiles)
            {
                UsageReportFiles.Add(guid, ms);
            }
            var oResult = new
            {
                Guid = guid.ToString(),
                Format = exportType.ToString(),
                ReportName = reportName
            };

            string sResult = JSONHelper.ToJSON(oResult);

            context.Write(sResult);

        }

        public void SendFileToClient(HttpContext context, string sGuid, ExportFormat exportType, string reportName)
        {
            // A malformed Guid string makes this constructor throw a FormatException.
            var guid = new System.Guid(sGuid);

            MemoryStream fileTosend = null;
            bool found;
            // Lookup and removal share one lock, so two concurrent downloads of the same Guid
            // cannot both obtain the stream.
            lock (UsageReportFiles)
            {
                found = UsageReportFiles.TryGetValue(guid, out fileTosend);
                if (found)
                    UsageReportFiles.Remove(guid);
            }

            // An unknown or already downloaded Guid writes nothing to the response.
            if (found)
            {

                if (fileTosend != null)
                {
                    // Every format other than PDF gets ".xlsx"; for example, reportName "Report"
                    // with XLS gives "Report.xlsx".
                    string sFileName = reportName + (exportType == ExportFormat.PDF ? ".pdf" : ".xlsx");
                    // Clears anything already buffered so that the response holds only the headers
                    // below and the file bytes.
                    context.Response.Clear();
                    context.Response.ClearHeaders();
                    context.Response.ClearContent();
                    context.Response.AddHeader("content-disposition", "attachment; filename=" + sFileName);

                    if (exportType == ExportFormat.PDF)
                    {
                        context.Response.AddHeader("Content-Type", "application/pdf ");
                        context.Response.ContentType = "application/vnd.pdf";
                    }
                    else if (exportType == ExportFormat.XLS)
                    {
                        context.Response.AddHeader("Content-Type", "application/Excel");
                        context.Response.ContentType = "application/vnd.xls";
                    }
                    // ToArray copies the whole buffer regardless of the stream position, so the
                    // bytes written match this Length.
                    context.Response.AddHeader("Content-Length", fileTosend.Length.ToString());
                    context.Response.BinaryWrite(fileTosend.ToArray());
                }

            }
        }
    }
}
