namespace SelraNia.Common.Excel
{
    /// <summary>Why an Excel report was written (kept in its hidden info sheet): exported (0) or for upload (1), ...</summary>
    public enum ReportExportType
    {
        Export = 0,
        Upload = 1,
        Any,
        App,
        Screen
    }
}
