using System;

namespace SelraNia.Common.ReportService
{
    /// <summary>Reports defined without a view (ABReports): the client versions that know their parts.</summary>
    public static class ViewlessReport
    {
        /// <summary>
        /// From this client version on, a report carries the Excel response and status columns (ResponseColumn,
        /// StatusColumn); the version of the response-on-complete support (TemplateLogic, Logic.Doc: 6.7).
        /// </summary>
        public static readonly Version VersionSupportsExcelResponse = new Version(6, 7, 0, 0);
    }
}
