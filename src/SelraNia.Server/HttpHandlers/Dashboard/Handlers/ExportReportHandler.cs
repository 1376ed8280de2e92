/*
 * Builds a report file and hands it out over two requests. A call without Guid creates a view or
 * outlook report, keeps its bytes in a static dictionary under a fresh GUID, and returns that GUID
 * with the format and report name. A later call passing Guid, Format and ReportName takes the
 * stream out of the dictionary and writes it as a download. Each GUID can be downloaded only once,
 * because its entry is removed when read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using SelraNia.Server.Common;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using static SelraNia.Server.Data.Dashboard.WebModal;
using SelraNia.Server.Common.Resources;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using static SelraNia.Server.Data.Dashboard.WebModal;
using System.Data;
using System.IO;
using System.Web.UI.WebControls;
using System.Web.UI;
using SelraNia.Server.Data;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Helpers;
using SelraNia.Server.Common;
using SelraNia.Server.Common.Resources;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using static SelraNia.Server.Data.Dashboard.WebModal;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Helpers;
using SelraNia.Server.Utilities;
using System.Xml.Linq;
using SelraNia.Common.Types;
using SelraNia.Shared.Web.Common.Entities.Views;
using Newtonsoft.Json.Schema;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    public class ExportReportHandler : HandlerBase
    {
        /// <summary>
        /// The dictionary is shared by all requests and threads, so every read or write goes
        /// through lock(ReportFiles). An entry stays until its GUID is requested.
        /// </summary>
        private static Dictionary<Guid, MemoryStream> ReportFiles = new Dictionary<Guid, MemoryStream>();

        public override void HandleRequest(HttpContext context)
        {
            string sGuid = context.GetValue("Guid", "");
            string reportName = context.GetValue("ReportName", "");
            // Format defaults to Excel. The download call must send the same value, since it
            // decides the extension and content type there.
            var exportType = context.GetValue("Format", ExportFormat.Excel);

            if (!String.IsNullOrEmpty(sGuid))
            {
                SendFileToClient(context, sGuid, exportType, reportName);
                return;
            }
            else
            {
                int reportId = context.GetValue("ReportID", -1);
                int delegateId = context.GetValue("DelegateID", -1);
                var user = PrincipalInfo.GetPrincipal();

                byte[] reportFile = null;
                reportName = "";

                // A positive ReportID selects a view report. Zero or negative selects an outlook
                // report with the sign flipped, so ReportID -7 builds outlook report 7 and the
                // default -1 builds outlook report 1.
                if (reportId > 0)
                {
                   reportFile = ReportsModal.CreateViewReport(user.PrincipalID, delegateId, reportId, out reportName, exportType, true, true);
                }
                else
                {
                    reportFile = ReportsModal.CreateOutlookReport(user.PrincipalID, delegateId, -reportId, out reportName, exportType, true, true);
                }

                var ms = new MemoryStream(reportFile);
                Guid memoryGuid = Guid.NewGuid();
                lock (ReportFiles)
                {
                    ReportFiles.Add(memoryGuid, ms);
                }

                var result = new { Guid = memoryGuid.ToString(), Format = exportType.ToString(), ReportName= reportName };
                string finalResponse = JSONHelper.ToJSON(result);
                context.Write(finalResponse);
            }
        }

        public void SendFileToClient(HttpContext context, string sGuid, ExportFormat exportType, string reportName)
        {
            // new Guid throws a FormatException for text that is not a GUID.
            Guid memoryGuid = new Guid(sGuid);
            MemoryStream result = null;
            lock (ReportFiles)
            {
                // The removal happens inside the same lock as the lookup, so only one request can
                // get the stream. An unknown or already used GUID writes nothing.
                if (ReportFiles.TryGetValue(memoryGuid, out result))
                    ReportFiles.Remove(memoryGuid);
            }
            if (result != null)
            {

                if (result != null)
                {
                    // Pdf gets ".pdf" and every other format gets ".xlsx", so ReportName "Sales"
                    // with Excel gives "Sales.xlsx".
                    string fileName = reportName + ((exportType == ExportFormat.Pdf) ? ".pdf" : ".xlsx");
                    context.Response.Clear();
                    context.Response.ClearHeaders();
                    context.Response.ClearContent();
                    context.Response.AddHeader("content-disposition", "attachment; filename=" + fileName);

                    // Only Pdf and Excel set a content type here; any other format adds none.
                    switch (exportType)
                    {
                        case ExportFormat.Pdf:
                            context.Response.AddHeader("Content-Type", "application/pdf ");
                            context.Response.ContentType = "application/vnd.pdf";
                            break;
                        case ExportFormat.Excel:
                            context.Response.AddHeader("Content-Type", "application/Excel");
                            context.Response.ContentType = "application/vnd.xls";
                            break;
                    }
                    context.Response.AddHeader("Content-Length", result.Length.ToString());
                    context.Response.BinaryWrite(result.ToArray());
                }
            }
        }
    }
}
